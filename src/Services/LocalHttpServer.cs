/*
 * Serves files from the video download directory over HTTP on the loopback interface so a local
 * player can stream them. Start binds port 8765, falling back to a free port chosen by the OS, and
 * runs ListenLoop in the background. ListenLoop hands each request to HandleRequest on the thread
 * pool. HandleRequest maps the URL path onto a file under the download directory, refuses paths
 * that resolve outside it, and passes .mp4 bytes through FileCryptoHelper before sending.
 * ToLocalUrl builds URLs from the current port, so it should be called after Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SyveRio.Helpers;

namespace SyveRio.Services
{
    public class LocalHttpServer
    {
        private static LocalHttpServer? _instance;
        private HttpListener? _listener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Guards Start against binding twice; only Stop clears it.
        /// </summary>
        private bool _isRunning;

        public static LocalHttpServer Instance
        {
            get
            {
                _instance ??= new LocalHttpServer();
                return _instance;
            }
        }

        /// <summary>
        /// Read on every request and URL conversion, so it follows the download service's current
        /// base directory.
        /// </summary>
        private string DownloadDir => VideoDownloadService.Instance.DownloadBaseDir;
        /// <summary>
        /// Default port; Start overwrites it if binding fails, and ToLocalUrl always uses the
        /// current value.
        /// </summary>
        private int _port = 8765;

        private LocalHttpServer() { }

        public void Start()
        {
            if (_isRunning) return;

            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            // Both loopback names are registered so URLs using either host reach this listener;
            // nothing is bound to external interfaces.
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Prefixes.Add($"http://localhost:{_port}/");

            try
            {
                _listener.Start();
                _isRunning = true;
                Console.WriteLine($"[LocalServer] Started on http://127.0.0.1:{_port}");

                // Fire-and-forget: Start returns at once and the loop runs until the token is
                // cancelled or the listener stops.
                _ = Task.Run(() => ListenLoop(_cts.Token));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LocalServer] Port {_port} failed: {ex.Message}. Trying dynamic port...");
                // Try random available port
                try
                {
                    _listener = new HttpListener();
                    // The port comes from GetFreePort, which releases it before HttpListener binds
                    // it.
                    _port = GetFreePort();
                    _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                    _listener.Prefixes.Add($"http://localhost:{_port}/");
                    _listener.Start();
                    _isRunning = true;
                    Console.WriteLine($"[LocalServer] Started on dynamic port http://127.0.0.1:{_port}");
                    _ = Task.Run(() => ListenLoop(_cts.Token));
                }
                catch (Exception inner)
                {
                    // After both attempts fail, _isRunning stays false and no exception reaches
                    // the caller, so a later Start can try again.
                    Console.WriteLine($"[LocalServer] Failed completely to start: {inner.Message}");
                }
            }
        }

        private async Task ListenLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                try
                {
                    // GetContextAsync does not observe the token. Stop ends it by stopping the
                    // listener: HttpListenerException breaks the loop, and after any other
                    // exception the IsListening check ends it.
                    var context = await _listener.GetContextAsync();
                    // The token only keeps the handler from starting if cancellation has already
                    // happened; a running handler is not interrupted.
                    _ = Task.Run(() => HandleRequest(context), token);
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[LocalServer] Error in listen loop: {ex.Message}");
                }
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                string urlPath = request.Url?.LocalPath ?? "";
                string relativePath = urlPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                string filePath = Path.Combine(DownloadDir, relativePath);
                // The trailing separator keeps a sibling such as "Videos2" from passing as inside
                // "Videos". For example, base "C:\Videos" becomes "C:\Videos\", and a request for
                // "/../x" resolves to "C:\x" and gets a 404.
                string baseDirFull = Path.GetFullPath(DownloadDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                if (Path.GetFullPath(filePath).StartsWith(baseDirFull, StringComparison.OrdinalIgnoreCase) && File.Exists(filePath))
                {
                    // The whole file is read into memory, so ContentLength64 is exact and the body
                    // goes out in one write.
                    byte[] fileData = await File.ReadAllBytesAsync(filePath);

                    // DECRYPT ON THE FLY
                    if (filePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only .mp4 files pass through the helper; .m3u8, .ts and other files are
                        // sent as stored. The same buffer is sent afterwards, so its contents
                        // after this call are what the client receives.
                        FileCryptoHelper.EncryptDecrypt(fileData, fileData.Length, 0);
                    }

                    response.ContentType = GetMimeType(filePath);
                    response.ContentLength64 = fileData.Length;

                    await response.OutputStream.WriteAsync(fileData, 0, fileData.Length);
                }
                else
                {
                    // The 404 is sent with an empty body when the finally block closes the stream.
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LocalServer] Error handling request: {ex.Message}");
                // Once the body has started (e.g. the player dropped the connection), the status
                // can no longer be set.
                try { response.StatusCode = (int)HttpStatusCode.InternalServerError; } catch (InvalidOperationException) { }
            }
            finally
            {
                // Closing the output stream completes the response; errors are ignored because the
                // client may already have gone.
                try { response.OutputStream.Close(); } catch { }
            }
        }

        public string ToLocalUrl(string localPath)
        {
            string normalized = Path.GetFullPath(localPath).Replace('\\', '/');
            string basePathNorm = Path.GetFullPath(DownloadDir).Replace('\\', '/');

            if (normalized.StartsWith(basePathNorm, StringComparison.OrdinalIgnoreCase))
            {
                string relative = normalized.Substring(basePathNorm.Length).TrimStart('/');
                return $"http://127.0.0.1:{_port}/{string.Join("/", relative.Split('/').Select(Uri.EscapeDataString))}";
            }

            // A path outside the download directory comes back as a slash-normalized file path,
            // not as a URL.
            return normalized;
        }

        public void Stop()
        {
            // Cancelling first means the loop sees the token as cancelled once GetContextAsync is
            // released by stopping the listener.
            _cts?.Cancel();
            try
            {
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            _isRunning = false;
        }

        private int GetFreePort()
        {
            // Port 0 asks the OS to pick an unused loopback port, which is read back and then
            // released.
            var tcpListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            tcpListener.Start();
            int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }

        private string GetMimeType(string filePath)
        {
            // Lowercased so that ".MP4" and ".mp4" map to the same type; unknown extensions fall
            // back to octet-stream.
            string ext = Path.GetExtension(filePath).ToLower();
            return ext switch
            {
                ".m3u8" => "application/x-mpegURL",
                ".ts" => "video/MP2T",
                ".mp4" => "video/mp4",
                ".m4s" => "video/iso.segment",
                ".key" => "application/octet-stream",
                _ => "application/octet-stream"
            };
        }
    }
}
