/*
 * Tests VideoDownloadService end to end: each download comes from a TestMediaServer made for that
 * test, is stored on disk, and is read back through LocalHttpServer the way the player reads it.
 * Results are checked on the singleton's task records and through its progress and status events.
 * Those events carry a task id, so each handler filters on its own task. Task ids are random
 * because the service and its task list are shared by every test in the collection. The last test
 * checks that AudioProtectionService spots a screen-recording process by name on Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SyveRio.Services;
using Xunit;

namespace SyveRio.Tests
{
    [Collection("App")]
    public class DownloadTests : IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own media server, closed
        /// in Dispose.
        /// </summary>
        private readonly TestMediaServer _source = new TestMediaServer();
        private static VideoDownloadService Downloads => VideoDownloadService.Instance;

        public DownloadTests()
        {
            // As App.OnStartup does.
            LocalHttpServer.Instance.Start();
        }

        public void Dispose() => _source.Dispose();

        /// <summary>
        /// Reads the task's file through the loopback server, so the bytes are what the player
        /// would get rather than what is on disk.
        /// </summary>
        private static Task<byte[]> Served(string courseId) =>
            Http.GetByteArrayAsync(LocalHttpServer.Instance.ToLocalUrl(Downloads.GetTask(courseId)!.FilePath));

        [Fact]
        public async Task Mp4_IsStoredEncryptedAndServedDecrypted()
        {
            string id = "mp4_" + Guid.NewGuid().ToString("N");
            double lastProgress = 0;
            Action<string, double, long, long> onProgress = (t, p, d, total) => { if (t == id) lastProgress = p; };
            Downloads.DownloadProgressChanged += onProgress;
            // The awaited StartDownload ends only when the download has, so the status can be
            // checked right after.
            await Downloads.StartDownload(id, _source.BaseUrl + "video.mp4");
            Downloads.DownloadProgressChanged -= onProgress;

            var task = Downloads.GetTask(id)!;
            Assert.Equal("completed", task.Status);
            Assert.Equal(1.0, lastProgress);
            Assert.Equal(_source.Video.Length, task.TotalBytes);
            // Same length as the source but different bytes: the file is stored transformed
            // without changing its size, and Served below must give the original back.
            byte[] onDisk = File.ReadAllBytes(task.FilePath);
            Assert.Equal(_source.Video.Length, onDisk.Length);
            Assert.NotEqual(_source.Video, onDisk);
            Assert.Equal(_source.Video, await Served(id));
            // Only the player reads the loopback server; web pages get no cross-origin access.
            using var response = await Http.GetAsync(LocalHttpServer.Instance.ToLocalUrl(task.FilePath));
            Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task PauseResumeAndDelete()
        {
            string id = "resume_" + Guid.NewGuid().ToString("N");
            var started = new TaskCompletionSource();
            // Fires once more than 100,000 bytes have arrived; TrySetResult is needed because
            // later progress events would make a second SetResult throw.
            Action<string, double, long, long> onProgress = (t, p, d, total) => { if (t == id && d > 100_000) started.TrySetResult(); };
            Downloads.DownloadProgressChanged += onProgress;
            Task run = Downloads.StartDownload(id, _source.BaseUrl + "video.mp4");
            await started.Task;
            // Pausing makes the running StartDownload return and leaves a partial file.
            Downloads.PauseDownload(id);
            await run;
            Downloads.DownloadProgressChanged -= onProgress;

            var task = Downloads.GetTask(id)!;
            Assert.Equal("paused", task.Status);
            long partial = new FileInfo(task.FilePath).Length;
            // The partial file is neither empty nor whole, so the second StartDownload really has
            // to resume.
            Assert.InRange(partial, 1, _source.Video.Length - 1);

            // Starting again with the same id picks up from the partial file; the served bytes
            // must equal the source, so the two parts must join exactly.
            await Downloads.StartDownload(id, _source.BaseUrl + "video.mp4");
            Assert.Equal("completed", Downloads.GetTask(id)!.Status);
            Assert.Equal(_source.Video, await Served(id));

            string? deleted = null;
            Action<string, string> onStatus = (t, s) => { if (t == id) deleted = s; };
            Downloads.DownloadStatusChanged += onStatus;
            await Downloads.DeleteDownload(id);
            Downloads.DownloadStatusChanged -= onStatus;
            Assert.Equal("deleted", deleted);
            Assert.Null(Downloads.GetTask(id));
            // Each task keeps its files in a folder named after its id under DownloadBaseDir, and
            // deleting removes that folder.
            Assert.False(Directory.Exists(Path.Combine(Downloads.DownloadBaseDir, id)));
            // The task list is kept out of the folder LocalHttpServer serves.
            Assert.False(File.Exists(Path.Combine(Downloads.DownloadBaseDir, "tasks.json")));
            // The task list sits one level above the served folder and no longer names the deleted
            // task.
            Assert.DoesNotContain(id, File.ReadAllText(Path.Combine(Path.GetDirectoryName(Downloads.DownloadBaseDir)!, "tasks.json")));
        }

        [Fact]
        public async Task ResumeOfWholeFile_EndsCompleted()
        {
            string id = "whole_" + Guid.NewGuid().ToString("N");
            await Downloads.StartDownload(id, _source.BaseUrl + "video.mp4");
            var task = Downloads.GetTask(id)!;

            // Paused just as the last chunk arrived.
            task.Status = "paused";
            // With the whole file already present, resuming must end completed rather than stay
            // paused or fail.
            await Downloads.StartDownload(id, _source.BaseUrl + "video.mp4");
            Assert.Equal("completed", task.Status);

            // The whole file on disk with no saved length: the source answers 416 for the rest.
            string copy = "whole_" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Downloads.DownloadBaseDir, copy));
            // The copy takes the name video.mp4 so the new task treats it as its own partial file;
            // serving it correctly also shows that the stored form does not depend on the task id.
            File.Copy(task.FilePath, Path.Combine(Downloads.DownloadBaseDir, copy, "video.mp4"));
            await Downloads.StartDownload(copy, _source.BaseUrl + "video.mp4");
            Assert.Equal("completed", Downloads.GetTask(copy)!.Status);
            Assert.Equal(_source.Video, await Served(copy));
        }

        [Fact]
        public async Task Hls_PlaylistNamesLocalFilesAndIsServed()
        {
            string id = "hls_" + Guid.NewGuid().ToString("N");
            await Downloads.StartDownload(id, _source.BaseUrl + "hls/master.m3u8");
            var task = Downloads.GetTask(id)!;
            Assert.Equal("completed", task.Status);

            string playlist = System.Text.Encoding.ASCII.GetString(await Served(id));
            // Lines that don't start with # are the segment URIs, and the test source has three
            // segments.
            var uris = playlist.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
            Assert.Equal(3, uris.Count);
            // No http anywhere means every link, the AES-128 key included, points to a local name.
            Assert.DoesNotContain("http", playlist);
            Assert.Contains("#EXT-X-KEY:METHOD=AES-128,URI=\"", playlist);

            string baseUrl = LocalHttpServer.Instance.ToLocalUrl(task.FilePath);
            for (int i = 0; i < 3; i++)
            {
                // Each relative URI is resolved against the playlist's local URL, as a player
                // would, and must give back the source segment unchanged.
                Assert.Equal(TestMediaServer.Segment(i), await Http.GetByteArrayAsync(new Uri(new Uri(baseUrl), uris[i])));
            }
        }

        [Fact]
        public async Task MissingSource_LeavesTaskFailed()
        {
            string id = "missing_" + Guid.NewGuid().ToString("N");
            // A source with nothing behind it leaves the task failed instead of making
            // StartDownload throw.
            await Downloads.StartDownload(id, _source.BaseUrl + "nothing.mp4");
            Assert.Equal("failed", Downloads.GetTask(id)!.Status);
        }

        [Fact]
        public void RecordingTool_IsReportedWhileItRuns()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Runs a copy of sleep under the chosen file name for 30 seconds, so the process list
            // shows a process with that name; this needs Linux and /usr/bin/sleep.
            Process Run(string name)
            {
                File.Copy("/usr/bin/sleep", Path.Combine(dir, name));
                File.SetUnixFileMode(Path.Combine(dir, name), UnixFileMode.UserRead | UnixFileMode.UserExecute);
                return Process.Start(Path.Combine(dir, name), "30");
            }
            // A name that merely contains a listed word ("action") is not a recorder.
            using var unrelated = Run("transaction");
            // obs64 is a name the check should flag, and its message is expected to name it.
            using var recorder = Run("obs64");
            try
            {
                var (blocked, message) = AudioProtectionService.Instance.CheckCurrentStatus();
                Assert.True(blocked);
                Assert.Contains("obs64", message);
                // Once the recorder has exited the next check clears, so the status is worked out
                // from the processes running at each call.
                recorder.Kill();
                recorder.WaitForExit();
                Assert.False(AudioProtectionService.Instance.CheckCurrentStatus().IsBlocked);
            }
            finally
            {
                // Kills whichever copies are still running, even after a failed assertion, so no
                // sleep process outlives the test.
                foreach (var p in new[] { unrelated, recorder }) { if (!p.HasExited) p.Kill(); p.WaitForExit(); }
            }
        }
    }
}
