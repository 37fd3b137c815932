/*
 * Serves a seeded random byte array, small HLS playlists, a key and segments over HttpListener on
 * a free loopback port. The constructor fills Video, picks the port, starts listening and launches
 * Loop. Loop hands each request to Serve on its own task, and Serve chooses a response by path and
 * always closes it. Tests can compare downloads against Video, BaseUrl and Segment. Dispose stops
 * the listener, which ends Loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SyveRio.Tests
{
    /// <summary>
    /// A loopback source of lesson files: a generated MP4 with Range support (416 past its end),
    /// sent slowly enough to be paused, and an HLS master playlist with one variant, a key and
    /// three segments.
    /// </summary>
    public sealed class TestMediaServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public byte[] Video { get; } = new byte[1_500_000];
        public string BaseUrl { get; }

        /// <summary>
        /// The result is "segment-i-" followed by 5000 copies of the letter i places after 'a'; for
        /// example, i=2 gives "segment-2-ccccc…", which is 5010 bytes.
        /// </summary>
        public static byte[] Segment(int i) => Encoding.ASCII.GetBytes($"segment-{i}-" + new string((char)('a' + i), 5000));

        public TestMediaServer()
        {
            // The fixed seed 7 yields identical bytes on every run.
            new Random(7).NextBytes(Video);
            // Port 0 makes the OS choose a free port, and the probe is stopped before HttpListener
            // claims that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws after Stop, so the loop exits quietly.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                switch (ctx.Request.Url!.AbsolutePath)
                {
                    case "/video.mp4":
                        long start = 0;
                        string? range = ctx.Request.Headers["Range"];
                        if (range != null)
                        {
                            // Only the "bytes=N-" form is parsed, so "bytes=1000-" gives start
                            // 1000.
                            start = long.Parse(range.Replace("bytes=", "").TrimEnd('-'));
                            if (start >= Video.Length)
                            {
                                // As real servers answer a range past the end.
                                res.StatusCode = 416;
                                res.AddHeader("Content-Range", $"bytes */{Video.Length}");
                                break;
                            }
                            res.StatusCode = 206;
                            res.AddHeader("Content-Range", $"bytes {start}-{Video.Length - 1}/{Video.Length}");
                        }
                        // With start 1000, the length sent is 1,499,000.
                        res.ContentLength64 = Video.Length - start;
                        // At 32768 bytes per chunk, the full video takes 46 chunks, with a 4 ms
                        // pause after each one.
                        for (long pos = start; pos < Video.Length; pos += 32768)
                        {
                            int n = (int)Math.Min(32768, Video.Length - pos);
                            await res.OutputStream.WriteAsync(Video, (int)pos, n);
                            await Task.Delay(4);
                        }
                        break;
                    case "/hls/master.m3u8":
                        await Write(res, "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000\nlow/index.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=1600000\nhigh/index.m3u8\n");
                        break;
                    case "/hls/low/index.m3u8":
                        // The key URI and seg2 are absolute while seg0 and seg1 are relative, so a
                        // client must resolve both forms.
                        await Write(res, "#EXTM3U\n#EXT-X-TARGETDURATION:4\n#EXT-X-KEY:METHOD=AES-128,URI=\"" + BaseUrl + "hls/key.bin\"\n"
                            + "#EXTINF:4.0,\nseg0.ts\n#EXTINF:4.0,\nseg1.ts\n#EXTINF:4.0,\n" + BaseUrl + "hls/low/seg2.ts\n#EXT-X-ENDLIST\n");
                        break;
                    case "/hls/key.bin":
                        await Write(res, "0123456789abcdef");
                        break;
                    case var p when p.StartsWith("/hls/low/seg"):
                        // p[12] is the character right after "/hls/low/seg", so "seg1.ts" maps to
                        // Segment(1).
                        byte[] seg = Segment(p[12] - '0');
                        await res.OutputStream.WriteAsync(seg);
                        break;
                    default:
                        res.StatusCode = 404;
                        break;
                }
            }
            catch { }
            finally
            {
                // Errors such as a client disconnecting mid-stream are swallowed, and the response
                // is still closed to release the connection.
                try { res.Close(); } catch { }
            }
        }

        private static Task Write(HttpListenerResponse res, string text) => res.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

        public void Dispose() => _listener.Stop();
    }
}
