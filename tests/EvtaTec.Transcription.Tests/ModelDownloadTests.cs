using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EvtaTec.Transcription.Tests
{
    public class ModelDownloadTests
    {
        /// <summary>A model server on 127.0.0.1 that answers every request with one status and body;
        /// with <c>missing</c> bytes it announces more than it sends and then stalls.</summary>
        private sealed class ModelServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public int Requests;
            public string Url { get; }

            public ModelServer(int status, byte[] body, int missing = 0)
            {
                // Binding to port 0 makes the OS pick a free port, which is released at once for
                // HttpListener to take.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context;
                        try { context = await _listener.GetContextAsync(); }
                        catch (Exception) { return; }
                        // The request is counted before the delay, so a second request would be
                        // seen while the first is still being answered.
                        Interlocked.Increment(ref Requests);
                        // Slow enough that the second caller arrives while the first download runs.
                        await Task.Delay(300);
                        context.Response.StatusCode = status;
                        // With missing > 0 the length header promises more bytes than are written,
                        // and the response is never closed, so the client waits for a body that
                        // never ends.
                        context.Response.ContentLength64 = body.Length + missing;
                        await context.Response.OutputStream.WriteAsync(body);
                        if (missing == 0) context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        private static Task<string> Ensure(string folder, string url) =>
            WhisperModelProvider.EnsureModelCoreAsync(GgmlModelType.Base, folder, null,
                CancellationToken.None, DownloadOrigin.Manual, url, null);

        [Fact]
        public async Task TwoCallersShareOneDownloadThatLandsInTheModelFolder()
        {
            string folder = TestAudio.NewFolder();
            // A 2 MB body from a fixed seed lets the test compare the saved file byte for byte.
            var body = new byte[2 * 1024 * 1024];
            new Random(1).NextBytes(body);
            var seen = new List<string>();
            // The events are static, so the handlers ignore downloads from other tests by checking
            // the folder.
            EventHandler<ModelDownloadEventArgs> started = (s, e) => { if (e.ModelPath.StartsWith(folder)) lock (seen) seen.Add("started"); };
            EventHandler<ModelDownloadEventArgs> progress = (s, e) => { if (e.ModelPath.StartsWith(folder)) lock (seen) seen.Add("progress " + e.Percent); };
            EventHandler<ModelDownloadEventArgs> completed = (s, e) => { if (e.ModelPath.StartsWith(folder)) lock (seen) seen.Add("completed"); };
            WhisperModelProvider.DownloadStarted += started;
            WhisperModelProvider.DownloadProgress += progress;
            WhisperModelProvider.DownloadCompleted += completed;
            try
            {
                using var server = new ModelServer(200, body);
                // The setting points the downloads at the server, as a run points them at stubs/ModelServer.
                Environment.SetEnvironmentVariable("DRAVEVEL_MODELS_URL", server.Url.TrimEnd('/'));
                var first = WhisperModelProvider.EnsureModelAsync(GgmlModelType.Base, folder, origin: DownloadOrigin.Manual);
                // The second call is made before the first finishes, while the server is still
                // holding its one reply.
                var second = WhisperModelProvider.EnsureModelAsync(GgmlModelType.Base, folder);
                string[] paths = await Task.WhenAll(first, second);

                // One request for two callers shows that they shared a single download.
                Assert.Equal(1, server.Requests);
                Assert.Equal(paths[0], paths[1]);
                Assert.Equal(Path.Combine(folder, "ggml-base.bin"), paths[0]);
                Assert.Equal(body, File.ReadAllBytes(paths[0]));
                Assert.True(WhisperModels.Get(GgmlModelType.Base).IsDownloaded(folder));
                Assert.Equal("started", seen[0]);
                // The last progress report is 100 percent, and it comes just before completed.
                Assert.Equal("progress 100", seen[^2]);
                Assert.Equal("completed", seen[^1]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DRAVEVEL_MODELS_URL", null);
                WhisperModelProvider.DownloadStarted -= started;
                WhisperModelProvider.DownloadProgress -= progress;
                WhisperModelProvider.DownloadCompleted -= completed;
            }
        }

        [Fact]
        public async Task ABodyThatStallsFailsTheDownloadAndFreesIt()
        {
            string folder = TestAudio.NewFolder();
            TimeSpan timeout = WhisperModelProvider.DownloadTimeout;
            // The timeout is static; 2 seconds makes the stalled body fail fast, and the old value
            // is restored afterwards.
            WhisperModelProvider.DownloadTimeout = TimeSpan.FromSeconds(2);
            try
            {
                using var server = new ModelServer(200, new byte[1000], missing: 1000);
                // WaitAsync makes a hang end in a TimeoutException, which fails this assertion
                // instead of blocking the run.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(
                    () => Ensure(folder, server.Url).WaitAsync(TimeSpan.FromSeconds(30)));
                // After the failure, no download is recorded as still running for this model and
                // folder.
                Assert.False(WhisperModelProvider.IsDownloading(GgmlModelType.Base, folder));
            }
            finally
            {
                WhisperModelProvider.DownloadTimeout = timeout;
            }
        }

        [Fact]
        public async Task AFailingServerRaisesDownloadFailed()
        {
            string folder = TestAudio.NewFolder();
            ModelDownloadEventArgs failed = null;
            EventHandler<ModelDownloadEventArgs> onFailed = (s, e) => { if (e.ModelPath.StartsWith(folder)) failed = e; };
            WhisperModelProvider.DownloadFailed += onFailed;
            try
            {
                // A 500 answer with an empty body must fail before anything is saved.
                using var server = new ModelServer(500, new byte[0]);
                await Assert.ThrowsAsync<HttpRequestException>(() => Ensure(folder, server.Url));
                Assert.NotNull(failed);
                Assert.IsType<HttpRequestException>(failed.Error);
                // A failed download must not leave a file that counts as a downloaded model.
                Assert.False(WhisperModels.Get(GgmlModelType.Base).IsDownloaded(folder));
            }
            finally
            {
                WhisperModelProvider.DownloadFailed -= onFailed;
            }
        }
    }
}
