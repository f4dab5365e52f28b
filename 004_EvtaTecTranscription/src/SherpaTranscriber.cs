using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvtaTec.Transcription.Audio;
using EvtaTec.Transcription.Models;
using SherpaOnnx;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Offline transcription with a sherpa-onnx model (Parakeet, SenseVoice). Like the Whisper
    /// service it transcribes each channel of a stereo call on its own, so the channel names the
    /// speaker; each channel is cut into speech pieces, and each piece's tokens become lines.
    /// </summary>
    public sealed class SherpaTranscriber : ITranscriptionService
    {
        private readonly TranscriptionOptions _options;
        private readonly Action<string> _log;
        private readonly Action<string> _diag;
        /// <summary>
        /// Guards lazy creation of the recognizer, so concurrent first calls load the model only
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        private OfflineRecognizer _recognizer;
        private bool _disposed;

        public SherpaTranscriber(TranscriptionOptions options = null, Action<string> log = null, Action<string> diagnostic = null)
        {
            _options = options ?? new TranscriptionOptions();
            _log = log ?? (_ => { });
            _diag = diagnostic ?? _log;
        }

        public async Task<TranscriptResult> TranscribeAsync(string audioPath, string meLabel, string contactLabel,
            IProgress<int> progress = null, CancellationToken cancellationToken = default, int? maxAudioSeconds = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SherpaTranscriber));
            await EnsureRecognizerAsync(cancellationToken).ConfigureAwait(false);

            _log($"Transcribing '{Path.GetFileName(audioPath)}' ...");
            var audio = new AudioChannelSplitter().Split(audioPath, maxAudioSeconds);
            var wasLimited = WhisperTranscriptionService.TrimToLimit(audio, maxAudioSeconds, _log);

            // In stereo, channel 0 is the own side and channel 1 the contact; mono lines get no
            // speaker.
            var speakers = audio.IsStereo
                ? new[] { meLabel ?? ContactLabels.DefaultOwnLabel, contactLabel ?? ContactLabels.DefaultContactLabel }
                : new[] { (string)null };
            var segments = new List<TranscriptSegment>();
            for (int c = 0; c < audio.Channels.Length; c++)
            {
                var pieces = SpeechPieceSplitter.Split(audio.Channels[c]);
                _diag($"Channel {c + 1}: {pieces.Count} speech piece(s).");
                for (int p = 0; p < pieces.Count; p++)
                {
                    // Checked between pieces, so a piece already being decoded finishes first.
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var stream = _recognizer.CreateStream())
                    {
                        // Each piece gets a fresh stream. Its start offset is passed to the line
                        // builder so that line times count from the start of the file.
                        stream.AcceptWaveform(SplitAudio.SampleRate, pieces[p].Slice(audio.Channels[c]));
                        _recognizer.Decode(stream);
                        var result = stream.Result;
                        foreach (var line in SherpaLineBuilder.Build(pieces[p].StartSeconds, result.Text,
                                     result.Tokens, result.Timestamps, result.Durations))
                        {
                            line.Speaker = speakers[c];
                            segments.Add(line);
                        }
                    }
                    // Integer percent across all channels. Example: 2 channels, second channel,
                    // piece 2 of 4: (100 + 50) / 2 = 75. A channel with no pieces never reaches
                    // this line.
                    progress?.Report((c * 100 + (p + 1) * 100 / pieces.Count) / audio.Channels.Length);
                }
            }
            progress?.Report(100);

            // Lines were added one channel after another; sorting by start interleaves the two
            // speakers.
            segments.Sort((a, b) => a.Start.CompareTo(b.Start));
            _log($"Transcription done: {segments.Count} segment(s).");
            return new TranscriptResult
            {
                Segments = segments,
                IsStereo = audio.IsStereo,
                Language = _options.Language,
                WasLimited = wasLimited,
            };
        }

        private async Task EnsureRecognizerAsync(CancellationToken cancellationToken)
        {
            if (_recognizer != null) return;
            // WaitAsync is outside the try, so Release runs only when the lock was taken.
            await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Another caller may have built the recognizer while this one waited.
                if (_recognizer != null) return;

                var model = WhisperModels.Get(_options.ModelType);
                // An unsupported model fails before any download is attempted.
                if (model.UnsupportedReason != null) throw new ModelNotSupportedException(model.UnsupportedReason);

                // ModelPath, when set, is the unpacked model folder.
                var folder = _options.ModelPath;
                if (string.IsNullOrEmpty(folder))
                {
                    folder = await WhisperModelProvider.EnsureModelAsync(_options.ModelType, _options.ModelDirectory, _log,
                        cancellationToken, DownloadOrigin.OnDemand).ConfigureAwait(false);
                }
                var files = model.SherpaKind == SherpaModelKind.SenseVoice
                    ? SherpaModelFiles.SenseVoice(folder)
                    : SherpaModelFiles.NemoTransducer(folder);
                var missing = files.FirstMissing();
                if (missing != null) throw new FileNotFoundException("The model file is missing: '" + missing + "'.", missing);

                SherpaNativeLoader.EnsureLoaded(_log);

                var config = new OfflineRecognizerConfig();
                config.ModelConfig.Tokens = files.Tokens;
                // 0 means automatic: every logical processor, at most 8.
                config.ModelConfig.NumThreads = _options.ThreadCount > 0 ? _options.ThreadCount : Math.Min(Environment.ProcessorCount, 8);
                if (files.Kind == SherpaModelKind.SenseVoice)
                {
                    config.ModelConfig.SenseVoice.Model = files.Model;
                    config.ModelConfig.SenseVoice.Language = "auto";
                    config.ModelConfig.SenseVoice.UseInverseTextNormalization = 1;
                }
                else
                {
                    config.ModelConfig.ModelType = "nemo_transducer";
                    config.ModelConfig.Transducer.Encoder = files.Encoder;
                    config.ModelConfig.Transducer.Decoder = files.Decoder;
                    config.ModelConfig.Transducer.Joiner = files.Joiner;
                }
                _log($"Loading {model.Id} model: {folder}");
                _diag($"Threads: {config.ModelConfig.NumThreads}");
                // Assigned last, so a failure anywhere above leaves it null and the next call
                // tries again.
                _recognizer = new OfflineRecognizer(config);
            }
            finally
            {
                _initLock.Release();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Null when no transcription ever ran.
            _recognizer?.Dispose();
            _initLock.Dispose();
        }
    }
}
