using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Downloads Whisper ggml models on demand into a user-writable directory and loads them.
    /// </summary>
    public static class WhisperModelProvider
    {
        /// <summary>
        /// Progress events are raised at most once per this interval while bytes arrive, plus once
        /// when the copy ends, so a fast link does not flood subscribers.
        /// </summary>
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>The whole transfer, body included, must end within this; a seam for tests.</summary>
        internal static TimeSpan DownloadTimeout = TimeSpan.FromMinutes(60);
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by full model path, ignoring case as Windows paths do, so two spellings of one
        /// file share a single download.
        /// </summary>
        private static readonly Dictionary<string, InFlight> Downloads =
            new Dictionary<string, InFlight>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The model server; the DRAVEVEL_MODELS_URL setting points the downloads at another one.</summary>
        private static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("DRAVEVEL_MODELS_URL");
                if (string.IsNullOrWhiteSpace(url))
                {
                    return "https://download.example/transcribe/";
                }
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        public static event EventHandler<ModelDownloadEventArgs> DownloadStarted;
        public static event EventHandler<ModelDownloadEventArgs> DownloadProgress;
        public static event EventHandler<ModelDownloadEventArgs> DownloadCompleted;
        public static event EventHandler<ModelDownloadEventArgs> DownloadFailed;

        /// <summary>
        /// Falls back to a fixed name for types no longer in the manifest; any unknown type maps to
        /// the base file name.
        /// </summary>
        public static string GetModelFileName(GgmlModelType type)
        {
            WhisperModels.ModelInfo model = WhisperModels.Get(type);
            if (model != null)
            {
                return model.FileName;
            }

            switch (type)
            {
                case GgmlModelType.Tiny:
                    return "ggml-tiny.bin";
                case GgmlModelType.Medium:
                    return "ggml-medium.bin";
                case GgmlModelType.LargeV3:
                    return "ggml-large-v3.bin";
                default:
                    return "ggml-base.bin";
            }
        }

        public static string GetModelPath(GgmlModelType type, string directory)
        {
            // Full path so it matches the keys of the in-flight table, which are built from a full
            // directory.
            return Path.GetFullPath(Path.Combine(directory, GetModelFileName(type)));
        }

        /// <summary>True while a download of this model into this directory is running.</summary>
        public static bool IsDownloading(GgmlModelType type, string directory)
        {
            return GetInFlight(type, directory) != null;
        }

        /// <summary>The live task for a model that is being downloaded, so a second job can attach
        /// to it rather than start another one. Null when nothing is downloading it.</summary>
        public static Task<string> GetInFlight(GgmlModelType type, string directory)
        {
            // The lock is taken after the path is built, so the file-system call stays outside the
            // critical section.
            string path = GetModelPath(type, directory);
            lock (Gate)
            {
                InFlight active;
                return Downloads.TryGetValue(path, out active) ? active.Task : null;
            }
        }

        /// <summary>How far a running download has got; false when nothing is downloading.</summary>
        public static bool TryGetProgress(GgmlModelType type, string directory,
            out long bytesRead, out long? totalBytes)
        {
            string path = GetModelPath(type, directory);
            lock (Gate)
            {
                InFlight active;
                if (Downloads.TryGetValue(path, out active))
                {
                    // BytesRead is written by the copy loop on another thread; Interlocked.Read
                    // keeps the 64-bit value from tearing in a 32-bit process.
                    bytesRead = Interlocked.Read(ref active.BytesRead);
                    totalBytes = active.TotalBytes;
                    return true;
                }
            }

            bytesRead = 0;
            totalBytes = null;
            return false;
        }

        /// <summary>
        /// Make sure the model exists locally, downloading it if needed, and return its file path.
        ///
        /// Safe to call more than once for the same model: a second call waits on the first download
        /// instead of starting another one.
        ///
        /// Progress is reported through the <c>DownloadStarted</c>, <c>DownloadProgress</c>,
        /// <c>DownloadCompleted</c> and <c>DownloadFailed</c> events above, which are raised even when
        /// <paramref name="log"/> is null. Cancelling the wait does not stop the download: the file is
        /// shared, and <paramref name="origin"/> is only a report of who started it.
        /// </summary>
        public static Task<string> EnsureModelAsync(GgmlModelType type, string directory, Action<string> log = null,
            CancellationToken cancellationToken = default(CancellationToken),
            DownloadOrigin origin = DownloadOrigin.OnDemand)
        {
            return EnsureModelCoreAsync(type, directory, log, cancellationToken, origin, BaseUrl, null);
        }

        /// <summary>Seams for tests; production passes the real server and a real HTTP connection.</summary>
        internal static Task<string> EnsureModelCoreAsync(GgmlModelType type, string directory, Action<string> log,
            CancellationToken cancellationToken, DownloadOrigin origin, string baseUrl, HttpMessageHandler handler)
        {
            WhisperModels.ModelInfo model = WhisperModels.Get(type);
            if (model == null)
            {
                throw new ArgumentException(
                    string.Format("The model '{0}' is not offered any more.", type), "type");
            }
            return EnsureModelCoreAsync(model, directory, log, cancellationToken, origin, baseUrl, handler);
        }

        /// <summary>
        /// Returns the local path at once when the model is complete; otherwise joins or starts the
        /// one download for this path.
        /// </summary>
        internal static async Task<string> EnsureModelCoreAsync(WhisperModels.ModelInfo model, string directory,
            Action<string> log, CancellationToken cancellationToken, DownloadOrigin origin,
            string baseUrl, HttpMessageHandler handler)
        {
            log = log ?? delegate { };
            // Normalised so the key matches GetModelPath and two relative spellings of one
            // directory do not start two downloads.
            directory = Path.GetFullPath(directory);
            // The key is the download file name, even for a model found under an older local name
            // or unpacked into a folder.
            string path = Path.Combine(directory, model.FileName);
            string local = model.LocalPath(directory);
            if (local != null)
            {
                return local;
            }


            Task<string> downloading;
            lock (Gate)
            {
                InFlight existing;
                if (Downloads.TryGetValue(path, out existing))
                {
                    // A file has one owner: a second writer to the same file would corrupt it.
                    log("Model '" + model.FileName + "' is already downloading; waiting for it ...");
                    downloading = existing.Task;
                }
                else
                {
                    // The check above and this block are a race: the file may have been completed in
                    // between, and a second attempt to start it recovers nothing but time.
                    string done = model.LocalPath(directory);
                    if (done != null)
                    {
                        return done;
                    }

                    InFlight created = new InFlight { Model = model, Path = path, Directory = directory, Origin = origin };
                    // Registered before the task starts, inside the lock, so a caller arriving
                    // next always finds it and waits instead of starting a second writer.
                    Downloads[path] = created;
                    // Task.Run keeps the download from running synchronously inside the lock, and
                    // keeps it off the caller's context.
                    downloading = created.Task = Task.Run(
                        async () => await DownloadAsync(created, baseUrl, handler, log).ConfigureAwait(false));
                }
            }

            // Only the wait observes the caller's token; the download itself has none and runs to
            // the end.
            return await WaitAsync(downloading, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Wait for a shared download without owning it: cancelling abandons the wait, not the file
        /// (the other waiters still need it).
        /// </summary>
        private static async Task<string> WaitAsync(Task<string> task, CancellationToken cancellationToken)
        {
            // With a token that can never fire, waiting on the task directly skips the
            // registration.
            if (!cancellationToken.CanBeCanceled)
            {
                return await task.ConfigureAwait(false);
            }

            // Asynchronous continuations keep the waiter from resuming inline on the thread that
            // cancels the token.
            TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                // If both finish at once, WhenAny may pick either; the download result is used
                // only when its task wins.
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            // Awaiting again rethrows the download's own exception rather than an
            // AggregateException.
            return await task.ConfigureAwait(false);
        }

        private static async Task<string> DownloadAsync(InFlight f, string baseUrl, HttpMessageHandler handler,
            Action<string> log)
        {
            WhisperModels.ModelInfo model = f.Model;
            string url = baseUrl + model.FileName;
            // The partial file lives beside the target under another name, so LocalPath never sees
            // it as a model.
            string tmp = f.Path + ".download";

            Raise(DownloadStarted, f, null);
            try
            {
                FileStep(() => Directory.CreateDirectory(Path.GetDirectoryName(f.Path)));

                // Only archives are reused: a plain model file that is present was already
                // accepted by LocalPath before the download started.
                bool zipAlreadyHere = model.IsZip && ZipIsPresent(model, f.Path);
                if (zipAlreadyHere)
                {
                    // A previous run downloaded the archive but did not finish unpacking it. The archive
                    // is complete - proven by its size - so the bytes need not cross the network again.
                    log("Model archive '" + model.FileName + "' is already on disk; unpacking it ...");
                    f.TotalBytes = new FileInfo(f.Path).Length;
                    Interlocked.Exchange(ref f.BytesRead, f.TotalBytes.Value);
                    Raise(DownloadProgress, f, null);
                }
                else
                {
                    log("Downloading transcription model '" + model.FileName + "' from " + url + " ...");

                    // Enabling TLS 1.2 is best effort; never fail the download over it.
                    try
                    {
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    }
                    catch
                    {
                    }

                    // The injected handler is not disposed with the client, so a test can reuse
                    // it.
                    using (HttpClient http = handler == null ? new HttpClient() : new HttpClient(handler, false))
                    {
                        http.Timeout = DownloadTimeout; // headers only, since the body read streams after them
                        // The whole transfer: a body that stalls fails the download instead of hanging it.
                        using (CancellationTokenSource whole = new CancellationTokenSource(DownloadTimeout))
                        using (HttpResponseMessage response = await http
                            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                            .ConfigureAwait(false))
                        {
                            response.EnsureSuccessStatusCode();
                            // Null when the server sends no Content-Length; then the event percent
                            // stays null and only the manifest size can check the length.
                            f.TotalBytes = response.Content.Headers.ContentLength;

                            using (Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (FileStream dst = FileStep(() => new FileStream(
                                tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                                bufferSize: 1024 * 1024, useAsync: true)))
                            {
                                await CopyWithProgressAsync(f, src, dst, whole.Token).ConfigureAwait(false);
                            }
                        }
                    }

                    // Write-then-rename so a killed process never leaves a truncated model behind.
                    FileStep(() =>
                    {
                        // File.Move on this framework fails when the target exists, so an old or
                        // partial file is removed first.
                        if (File.Exists(f.Path))
                        {
                            File.Delete(f.Path);
                        }
                        File.Move(tmp, f.Path);
                    });
                }

                // The task is removed from the table before the events, so a handler that calls
                // IsDownloading already sees it finished.
                string result = model.IsZip ? Unpack(f, log) : f.Path;
                Finish(f);
                log("Model ready: " + result);
                Raise(DownloadCompleted, f, null);
                return result;
            }
            catch (Exception ex)
            {
                // Removed on failure too, so the next call starts a fresh download rather than
                // waiting on a faulted task.
                Finish(f);
                Raise(DownloadFailed, f, ex);
                throw;
            }
        }

        /// <summary>True when the archive on disk is the whole archive, not the start of it.
        /// Without a recorded size, "not too small" is the only proof available.</summary>
        private static bool ZipIsPresent(WhisperModels.ModelInfo model, string zipPath)
        {
            if (!File.Exists(zipPath))
            {
                return false;
            }
            long length = new FileInfo(zipPath).Length;
            // Example: the Parakeet archive counts only at exactly 478123854 bytes; without a
            // recorded size, anything over 1 MiB (1048576 bytes) counts.
            return model.DownloadBytes > 0 ? length == model.DownloadBytes : length > 1048576;
        }

        /// <summary>
        /// Unpack the archive. A model folder is never trusted because it exists: it might be what is left
        /// of a crashed unpack. Every expected file must be there at its exact size, or the archive is
        /// deleted so the next attempt downloads it again.
        /// </summary>
        private static string Unpack(InFlight f, Action<string> log)
        {
                WhisperModels.ModelInfo model = f.Model;
                string folder = Path.Combine(f.Directory, model.Folder);

                log("Unpacking '" + model.FileName + "' ...");
                try
                {
                    FileStep(() =>
                    {
                        // Leftover files from an older model would be picked up by the recognizer;
                        // start from an empty directory.
                        if (Directory.Exists(folder))
                        {
                            // Runs before any entry is written, so a failed unpack always leaves a
                            // folder that FirstIncompleteFile rejects.
                            Directory.Delete(folder, recursive: true);
                        }
                        Directory.CreateDirectory(folder);

                        // Every file goes to the top level of the folder, whatever its path in the archive.
                        using (ZipArchive archive = ZipFile.OpenRead(f.Path))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Directory entries have no name; only the file name is used, so no entry
                                // can be written outside the folder.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    continue;
                                }
                                // Two entries with the same name in different archive folders land
                                // on one file; the later one wins.
                                entry.ExtractToFile(Path.Combine(folder, entry.Name), overwrite: true);
                            }
                        }
                    });
                }
                catch (InvalidDataException ex)
                {
                    // The downloaded archive cannot be read: throw it away so the next attempt downloads again.
                    DeleteQuietly(f.Path);
                    throw new ModelFileException(
                        "The downloaded model archive is damaged and will be downloaded again.", ex);
                }

                // Checked against the manifest sizes, not the archive, so an archive that lacks a
                // file or holds a wrong build is caught.
                string missing = model.FirstIncompleteFile(f.Directory);
                if (missing != null)
                {
                    // The archive did not yield the expected files; drop it so it is downloaded again.
                    DeleteQuietly(f.Path);
                    throw new ModelFileException(
                        "The model archive did not unpack as expected: '" + Path.GetFileName(missing) + "' is missing or has the wrong size.",
                        new IOException(missing));
                }

                // Once the folder is proven whole there is nothing left to learn from the archive.
                if (!DeleteQuietly(f.Path))
                {
                    log("Could not delete the archive " + f.Path + "; the model is complete.");
                }

                return folder;
        }

        /// <summary>
        /// Returns false instead of throwing, so a cleanup failure never hides the error being
        /// reported.
        /// </summary>
        private static bool DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static async Task CopyWithProgressAsync(InFlight f, Stream src, Stream dst, CancellationToken timeout)
        {
            byte[] buffer = new byte[64 * 1024];
            Stopwatch sinceReport = Stopwatch.StartNew();
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, 0, buffer.Length, timeout).ConfigureAwait(false)) > 0)
            {
                // Write failures become ModelFileException; read failures from the network pass
                // through as they are.
                await FileStepAsync(() => dst.WriteAsync(buffer, 0, n)).ConfigureAwait(false);
                read += n;
                Interlocked.Exchange(ref f.BytesRead, read);
                if (sinceReport.Elapsed >= ProgressInterval)
                {
                    sinceReport.Restart();
                    Raise(DownloadProgress, f, null);
                }
            }

            // Catches a connection that closes cleanly before the announced length.
            if (f.TotalBytes.HasValue && read != f.TotalBytes.Value)
            {
                throw new IOException(string.Format("The download ended early ({0} of {1} bytes received).",
                    read, f.TotalBytes.Value));
            }

            // The manifest size catches servers that do not send Content-Length.
            if (f.Model.DownloadBytes > 0 && read != f.Model.DownloadBytes)
            {
                throw new IOException(string.Format("The server sent {0} bytes for '{1}' but the model is {2} bytes.",
                    read, f.Model.FileName, f.Model.DownloadBytes));
            }

            // Flushed before the rename, so the renamed file holds every byte counted.
            await FileStepAsync(() => dst.FlushAsync()).ConfigureAwait(false);
            Raise(DownloadProgress, f, null);
        }

        private static void Finish(InFlight f)
        {
            lock (Gate)
            {
                InFlight current;
                // Removes the entry only if it is still this download's own, never a later
                // download registered under the same path.
                if (Downloads.TryGetValue(f.Path, out current) && ReferenceEquals(current, f))
                {
                    Downloads.Remove(f.Path);
                }
            }
        }

        /// <summary>Errors that mean "the file could not be used" (rather than a bug): disk full,
        /// access denied, or a path the file system cannot take.</summary>
        private static bool IsFileError(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException;
        }

        private static string SaveFailedMessage(Exception ex)
        {
            return "Could not save the model file: " + ex.Message;
        }

        /// <summary>Run a filesystem step, mapping its failures to the single "could not save the model
        /// file" message. Cancellation and bugs pass through unmapped.</summary>
        private static void FileStep(Action step)
        {
            FileStep(() =>
            {
                step();
                return 0;
            });
        }

        private static T FileStep<T>(Func<T> step)
        {
            try
            {
                return step();
            }
            catch (Exception ex) when (IsFileError(ex) && !(ex is ModelFileException))
            {
                throw new ModelFileException(SaveFailedMessage(ex), ex);
            }
        }

        private static async Task FileStepAsync(Func<Task> step)
        {
            try
            {
                await step().ConfigureAwait(false);
            }
            catch (Exception ex) when (IsFileError(ex) && !(ex is ModelFileException))
            {
                throw new ModelFileException(SaveFailedMessage(ex), ex);
            }
        }

        private static void Raise(EventHandler<ModelDownloadEventArgs> handler, InFlight f, Exception error)
        {
            if (handler == null)
            {
                return;
            }

            ModelDownloadEventArgs args = new ModelDownloadEventArgs
            {
                ModelType = f.Model.Type,
                ModelFileName = f.Model.FileName,
                ModelPath = f.Path,
                Origin = f.Origin,
                BytesRead = Interlocked.Read(ref f.BytesRead),
                TotalBytes = f.TotalBytes,
                Error = error,
            };

            // Each subscriber separately, so one that throws does not keep the event from the others.
            foreach (EventHandler<ModelDownloadEventArgs> subscriber in handler.GetInvocationList())
            {
                try
                {
                    // Sender is null because the events are static.
                    subscriber(null, args);
                }
                catch
                {
                    // A faulting subscriber must not abort the download or the other subscribers.
                }
            }
        }

        /// <summary>
        /// Mutable state for one download, shared between the copy loop, progress queries and event
        /// raising.
        /// </summary>
        private sealed class InFlight
        {
            public WhisperModels.ModelInfo Model;
            public string Path;
            public string Directory;
            public DownloadOrigin Origin;
            public long BytesRead;
            public long? TotalBytes;
            public Task<string> Task;
        }
    }
}
