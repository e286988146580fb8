/*
 * Downloads server files either as text or streamed to disk, trying each URL from the mirror
 * configuration in order and moving on after a logged failure. Both public methods go through
 * TryEachUrl, which throws only once every URL has failed. File downloads report speed, percent
 * and progress to the constructor's callbacks, throttled to about ten updates a second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GameLauncher.Handlers.Download
{
    public class DownloadHandler
    {
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly MirrorConfig _mirrorConfig = new MirrorConfig();
        private readonly Action<string> _log;
        private readonly Action<string> _updateSpeed;
        private readonly Action<string> _updatePercent;
        private readonly Action<double> _updateProgress;

        // The status line is set by the window itself; the handler reports speed, percent and progress.
        public DownloadHandler(Action<string> log, Action<string> updateStatus, Action<string> updateSpeed,
            Action<string> updatePercent, Action<double> updateProgress)
        {
            _log = log;
            _updateSpeed = updateSpeed;
            _updatePercent = updatePercent;
            _updateProgress = updateProgress;
        }

        public async Task<string> DownloadTextFile(string fileName)
        {
            string content = null;
            // The lambda stores the body in the captured local, because TryEachUrl returns no
            // value.
            await TryEachUrl(fileName, async url => content = await HttpClient.GetStringAsync(url));
            return content;
        }

        /// <summary>
        /// totalSize and downloadedSize describe a larger batch: progress is downloadedSize plus
        /// this file's bytes, measured against totalSize.
        /// </summary>
        public Task DownloadFile(string fileName, string localFilePath, long totalSize, long downloadedSize)
        {
            return TryEachUrl(fileName, url => DownloadToFile(url, localFilePath, totalSize, downloadedSize));
        }

        private async Task TryEachUrl(string fileName, Func<string, Task> download)
        {
            foreach (var url in await _mirrorConfig.GetMirrorUrls(fileName))
            {
                try
                {
                    await download(url);
                    return;
                }
                catch (Exception ex)
                {
                    _log($"Failed to download {fileName} from {url}: {ex.Message}");
                }
            }
            // Also reached when the URL list is empty.
            throw new Exception($"Could not download {fileName} from any server");
        }

        private async Task DownloadToFile(string url, string localFilePath, long totalSize, long downloadedSize)
        {
            // ResponseHeadersRead lets the body be streamed in chunks instead of buffered whole.
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // A non-positive totalSize falls back to Content-Length, or 0 when that header is
            // absent, which turns off percent reporting.
            long total = totalSize > 0 ? totalSize : response.Content.Headers.ContentLength ?? 0;

            using var source = await response.Content.ReadAsStreamAsync();
            // File.Create truncates, so a retry on the next URL starts the file over.
            using var target = File.Create(localFilePath);
            var buffer = new byte[81920];
            var stopwatch = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            long bytesRead = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                bytesRead += read;
                // Speed is the average since the start, e.g. 5 MB after 2 s gives 2.5 MB/s;
                // dividing by lastReport is safe here because it is at least 100 ms.
                if (stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100))
                {
                    lastReport = stopwatch.Elapsed;
                    ReportProgress(downloadedSize + bytesRead, total, bytesRead / lastReport.TotalSeconds);
                }
            }
            // The final report puts the bar at this file's last byte; the 1 ms floor avoids
            // dividing by zero.
            ReportProgress(downloadedSize + bytesRead, total, bytesRead / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
        }

        private void ReportProgress(long done, long total, double bytesPerSecond)
        {
            // 1,572,864 B/s reaches the 1 MB/s threshold and shows as "1.5 MB/s"; slower rates use
            // KB/s.
            _updateSpeed(bytesPerSecond >= 1024 * 1024
                ? $"{bytesPerSecond / (1024 * 1024):0.0} MB/s"
                : $"{bytesPerSecond / 1024:0.0} KB/s");
            if (total > 0)
            {
                var fraction = (double)done / total;
                // The percentage is truncated, so 0.999 shows as 99%.
                _updatePercent($"{(int)(fraction * 100)}%");
                _updateProgress(fraction);
            }
        }
    }
}
