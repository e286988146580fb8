/*
 * Tests DownloadHandler against a local HttpListener that serves the files in a fresh temp folder,
 * with ELBETRA_SERVER_URL pointed at it. xUnit builds a new instance for each test, so each test
 * gets its own folder, port and listener, and Dispose tears them down again. The background Serve
 * loop answers each request with the file's bytes or with a 404. The handler's percent and
 * progress callbacks append to lists that the tests inspect afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GameLauncher.Handlers.Download;
using Xunit;

namespace ElbeTra.Tests
{
    // Serves a temporary folder on 127.0.0.1, with ELBETRA_SERVER_URL pointing at it.
    public class DownloadHandlerTests : IDisposable
    {
        private readonly string _servedPath = Directory.CreateTempSubdirectory("elbetra-served").FullName;
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _percents = new List<string>();
        private readonly List<double> _progress = new List<double>();
        private readonly DownloadHandler _downloadHandler;

        public DownloadHandlerTests()
        {
            var serverUrl = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(serverUrl);
            _listener.Start();
            // Serve runs on the thread pool for the life of the instance; its task is discarded
            // and never awaited.
            _ = Task.Run(Serve);
            Environment.SetEnvironmentVariable("ELBETRA_SERVER_URL", serverUrl);
            // Only the fourth and fifth callbacks are recorded, into _percents and _progress; the
            // other three do nothing.
            _downloadHandler = new DownloadHandler(_ => { }, _ => { }, _ => { }, _percents.Add, _progress.Add);
        }

        [Fact]
        public async Task DownloadTextFileReturnsTheServedText()
        {
            File.WriteAllText(Path.Combine(_servedPath, "version.json"), "{\"launcherVersion\": \"0.0.2\"}");

            Assert.Equal("{\"launcherVersion\": \"0.0.2\"}", await _downloadHandler.DownloadTextFile("version.json"));
        }

        [Fact]
        public async Task DownloadFileWritesTheBytesAndCountsProgressFromWhatCameBefore()
        {
            // The bytes follow i mod 256, so a dropped or misplaced chunk changes the content
            // compared below.
            var bytes = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(_servedPath, "data.zip"), bytes);
            var localFilePath = Path.Combine(_servedPath, "downloaded.zip");

            // The total is 400000 and 100000 came before, so the first fraction should be
            // 100000/400000 = 0.25 and the last (100000 + 300000)/400000 = 1.0, matching the
            // asserted range.
            await _downloadHandler.DownloadFile("data.zip", localFilePath, 400000, 100000);

            Assert.Equal(bytes, File.ReadAllBytes(localFilePath));
            Assert.All(_progress, fraction => Assert.InRange(fraction, 0.25, 1.0));
            Assert.Equal(1.0, _progress.Last());
            Assert.Equal("100%", _percents.Last());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DownloadsThrowWhenTheServerCannotServeTheFile(bool serverRunning)
        {
            if (!serverRunning)
            {
                // With serverRunning false, the URL points at a port that was just freed and has
                // no listener, so the request fails to connect instead of getting a 404.
                Environment.SetEnvironmentVariable("ELBETRA_SERVER_URL", $"http://127.0.0.1:{FreePort()}");
            }

            await Assert.ThrowsAnyAsync<Exception>(() => _downloadHandler.DownloadTextFile("missing.json"));
            await Assert.ThrowsAnyAsync<Exception>(() =>
                _downloadHandler.DownloadFile("missing.zip", Path.Combine(_servedPath, "missing.zip"), 0, 0));
        }

        public void Dispose()
        {
            // Environment variables are process-wide, so the URL is cleared to keep it out of
            // later tests.
            Environment.SetEnvironmentVariable("ELBETRA_SERVER_URL", null);
            _listener.Close();
            Directory.Delete(_servedPath, true);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port; the probe is then stopped so that
        /// port can be reused.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // The request path maps straight onto the temp folder, so "/version.json" reads
                // version.json from _servedPath.
                var filePath = Path.Combine(_servedPath, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(filePath))
                {
                    var body = File.ReadAllBytes(filePath);
                    // Setting ContentLength64 sends a Content-Length header instead of a chunked
                    // body.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
