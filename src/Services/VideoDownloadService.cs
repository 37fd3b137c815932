using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SyveRio.Helpers;

namespace SyveRio.Services
{
    /// <summary>
    /// One lesson's download; saved in the task list, so its state survives a restart.
    /// </summary>
    public class VideoDownloadTask
    {
        public string Id { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// "downloading", "paused", "completed" or "failed".
        /// </summary>
        public string Status { get; set; } = "downloading";
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// The file the player opens: the encrypted video.mp4, or the local index.m3u8 of an HLS
        /// lesson.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Downloads lessons for offline viewing into the app's folder, where LocalHttpServer serves
    /// them back to the player. MP4 files are encrypted chunk by chunk as they arrive.
    /// </summary>
    public class VideoDownloadService
    {
        private static VideoDownloadService? _instance;
        public static VideoDownloadService Instance => _instance ??= new VideoDownloadService();

        private const string TasksFileName = "tasks.json";
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly object _lock = new object();
        private readonly Dictionary<string, VideoDownloadTask> _tasks;
        private readonly Dictionary<string, (CancellationTokenSource Cts, Task Run)> _running = new();

        /// <summary>
        /// Raised off the UI thread: (taskId, progress from 0 to 1, downloadedBytes, totalBytes).
        /// </summary>
        public event Action<string, double, long, long>? DownloadProgressChanged;
        /// <summary>
        /// Raised off the UI thread: (taskId, status), "deleted" once a download is removed.
        /// </summary>
        public event Action<string, string>? DownloadStatusChanged;

        public string DownloadBaseDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveRio", "Downloads");

        // Beside DownloadBaseDir, not in it: LocalHttpServer serves that folder to any page.
        private string TasksPath => Path.Combine(Path.GetDirectoryName(DownloadBaseDir)!, TasksFileName);

        private VideoDownloadService()
        {
            Directory.CreateDirectory(DownloadBaseDir);
            _tasks = LoadTasks();
        }

        public VideoDownloadTask? GetTask(string courseId)
        {
            lock (_lock)
            {
                return courseId != null && _tasks.TryGetValue(courseId, out var task) ? task : null;
            }
        }

        /// <summary>
        /// Starts a new download or resumes a paused or failed one, and returns when it completes,
        /// is paused or deleted, or fails.
        /// </summary>
        public async Task StartDownload(string courseId, string url)
        {
            if (string.IsNullOrEmpty(courseId) || string.IsNullOrEmpty(url)) return;

            VideoDownloadTask task;
            var cts = new CancellationTokenSource();
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                if (_running.ContainsKey(courseId)) return;
                if (!_tasks.TryGetValue(courseId, out task!) || task.Url != url)
                {
                    // A new link starts over, since the parts on disk belong to another file.
                    if (task != null) TryDeleteFolder(courseId);
                    task = new VideoDownloadTask { Id = courseId, Url = url };
                    _tasks[courseId] = task;
                }
                else if (task.Status == "completed" && File.Exists(task.FilePath))
                {
                    return;
                }
                _running[courseId] = (cts, done.Task);
            }

            try
            {
                SetStatus(task, "downloading");
                string folder = Path.Combine(DownloadBaseDir, courseId);
                Directory.CreateDirectory(folder);

                if (IsHls(url))
                    await DownloadHls(task, folder, cts.Token);
                else
                    await DownloadMp4(task, folder, cts.Token);

                SetStatus(task, "completed");
            }
            catch (Exception) when (cts.IsCancellationRequested)
            {
                // Paused or deleted: whoever cancelled has set the state.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Download] {courseId} failed: {ex.Message}");
                SetStatus(task, "failed");
            }
            finally
            {
                lock (_lock)
                {
                    _running.Remove(courseId);
                }
                done.SetResult();
            }
        }

        public void PauseDownload(string courseId)
        {
            VideoDownloadTask? task;
            lock (_lock)
            {
                if (!_running.TryGetValue(courseId, out var run)) return;
                run.Cts.Cancel();
                _tasks.TryGetValue(courseId, out task);
            }
            if (task != null) SetStatus(task, "paused");
        }

        /// <summary>
        /// Stops the download if it runs, then removes its files and its task.
        /// </summary>
        public async Task DeleteDownload(string courseId)
        {
            Task? running = null;
            lock (_lock)
            {
                if (_running.TryGetValue(courseId, out var run))
                {
                    run.Cts.Cancel();
                    running = run.Run;
                }
            }
            if (running != null) await running;

            lock (_lock)
            {
                _tasks.Remove(courseId);
                SaveTasks();
            }
            TryDeleteFolder(courseId);
            DownloadStatusChanged?.Invoke(courseId, "deleted");
        }

        private async Task DownloadMp4(VideoDownloadTask task, string folder, CancellationToken token)
        {
            task.FilePath = Path.Combine(folder, "video.mp4");
            long existing = File.Exists(task.FilePath) ? new FileInfo(task.FilePath).Length : 0;
            // A file paused on its last chunk, or closed before "completed" was saved, is whole.
            if (existing > 0 && existing == task.TotalBytes)
            {
                task.DownloadedBytes = existing;
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, task.Url);
            if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Servers answer 416 to a range that starts at the end: nothing is left to fetch.
            if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                task.TotalBytes = task.DownloadedBytes = existing;
                return;
            }
            response.EnsureSuccessStatusCode();

            // A server that ignores the range sends the whole file again, so it is written anew.
            if (response.StatusCode != HttpStatusCode.PartialContent) existing = 0;
            long? length = response.Content.Headers.ContentLength;
            task.TotalBytes = length.HasValue ? existing + length.Value : 0;
            task.DownloadedBytes = existing;
            // Saved now, so a restart mid-download still knows the file and its progress.
            lock (_lock) SaveTasks();

            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using var file = new FileStream(task.FilePath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                FileCryptoHelper.EncryptDecrypt(buffer, read, task.DownloadedBytes);
                await file.WriteAsync(buffer, 0, read, CancellationToken.None);
                task.DownloadedBytes += read;
                ReportProgress(task, task.TotalBytes > 0 ? (double)task.DownloadedBytes / task.TotalBytes : 0);
            }
            if (task.TotalBytes == 0) task.TotalBytes = task.DownloadedBytes;
        }

        private async Task DownloadHls(VideoDownloadTask task, string folder, CancellationToken token)
        {
            Uri playlistUri = new Uri(task.Url);
            string playlist = await Http.GetStringAsync(playlistUri, token);

            // A master playlist lists variants; its first one is downloaded.
            if (playlist.Contains("#EXT-X-STREAM-INF"))
            {
                string variant = playlist.Split('\n').Select(l => l.Trim())
                    .SkipWhile(l => !l.StartsWith("#EXT-X-STREAM-INF")).Skip(1)
                    .First(l => l.Length > 0 && !l.StartsWith("#"));
                playlistUri = new Uri(playlistUri, variant);
                playlist = await Http.GetStringAsync(playlistUri, token);
            }

            string[] lines = playlist.Replace("\r", "").Split('\n');
            var files = new List<(Uri Source, string LocalName)>();
            var output = new StringBuilder();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length > 0 && !line.StartsWith("#"))
                {
                    output.AppendLine(AddFile(files, new Uri(playlistUri, line)));
                }
                else if (line.StartsWith("#EXT-X-KEY") || line.StartsWith("#EXT-X-MAP"))
                {
                    // Keys and init sections are fetched too, and their URI attribute points at
                    // the local copy.
                    output.AppendLine(Regex.Replace(line, "URI=\"([^\"]+)\"",
                        m => $"URI=\"{AddFile(files, new Uri(playlistUri, m.Groups[1].Value))}\""));
                }
                else
                {
                    output.AppendLine(raw.TrimEnd());
                }
            }

            int done = 0;
            task.DownloadedBytes = 0;
            foreach (var (source, localName) in files)
            {
                string path = Path.Combine(folder, localName);
                if (!File.Exists(path))
                {
                    byte[] data = await Http.GetByteArrayAsync(source, token);
                    // LocalHttpServer decrypts every .mp4 it serves, so such parts are stored
                    // encrypted as well.
                    if (localName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                        FileCryptoHelper.EncryptDecrypt(data, data.Length, 0);
                    await File.WriteAllBytesAsync(path + ".part", data, CancellationToken.None);
                    File.Move(path + ".part", path, true);
                }
                task.DownloadedBytes += new FileInfo(path).Length;
                done++;
                task.TotalBytes = task.DownloadedBytes * files.Count / done;
                ReportProgress(task, (double)done / files.Count);
            }

            task.FilePath = Path.Combine(folder, "index.m3u8");
            await File.WriteAllTextAsync(task.FilePath, output.ToString(), CancellationToken.None);
        }

        private static string AddFile(List<(Uri Source, string LocalName)> files, Uri source)
        {
            var known = files.FirstOrDefault(f => f.Source == source);
            if (known.LocalName != null) return known.LocalName;

            string ext = Path.GetExtension(source.AbsolutePath);
            if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".bin";
            string localName = $"part{files.Count:D5}{ext}";
            files.Add((source, localName));
            return localName;
        }

        private static bool IsHls(string url)
        {
            string path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
            return path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
        }

        private void ReportProgress(VideoDownloadTask task, double progress)
        {
            DownloadProgressChanged?.Invoke(task.Id, Math.Min(progress, 1.0), task.DownloadedBytes, task.TotalBytes);
        }

        private void SetStatus(VideoDownloadTask task, string status)
        {
            lock (_lock)
            {
                task.Status = status;
                SaveTasks();
            }
            DownloadStatusChanged?.Invoke(task.Id, status);
        }

        private void TryDeleteFolder(string courseId)
        {
            try
            {
                string folder = Path.Combine(DownloadBaseDir, courseId);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Download] Could not delete files of {courseId}: {ex.Message}");
            }
        }

        private Dictionary<string, VideoDownloadTask> LoadTasks()
        {
            try
            {
                string path = TasksPath;
                if (File.Exists(path))
                {
                    var list = JsonConvert.DeserializeObject<List<VideoDownloadTask>>(File.ReadAllText(path)) ?? new();
                    // Nothing runs after a restart, so an interrupted download waits to be resumed.
                    // Progress is saved as the download starts; the file on disk tells how far it got.
                    foreach (var t in list.Where(t => t.Status == "downloading"))
                    {
                        t.Status = "paused";
                        if (File.Exists(t.FilePath)) t.DownloadedBytes = new FileInfo(t.FilePath).Length;
                    }
                    return list.ToDictionary(t => t.Id);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Download] Could not read the task list: {ex.Message}");
            }
            return new Dictionary<string, VideoDownloadTask>();
        }

        // Called under _lock.
        private void SaveTasks()
        {
            try
            {
                Directory.CreateDirectory(DownloadBaseDir);
                string path = TasksPath;
                File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(_tasks.Values.ToList(), Formatting.Indented));
                File.Move(path + ".tmp", path, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Download] Could not save the task list: {ex.Message}");
            }
        }
    }
}
