using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvtaTec.Transcription.Audio;
using EvtaTec.Transcription.Models;
using Whisper.net;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Offline transcription service built on Whisper.net (whisper.cpp). It decodes the audio,
    /// splitting stereo into its two channels, and transcribes each channel separately so the
    /// speaker can be derived from the channel rather than from voice diarisation.
    /// </summary>
    public sealed class WhisperTranscriptionService : ITranscriptionService, IDisposable
    {
        private readonly TranscriptionOptions _options;
        private readonly AudioChannelSplitter _splitter;
        private readonly Action<string> _log;
        private readonly Action<string> _diag;
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        private WhisperFactory _factory;
        private bool _disposed;

        // Speech pieces are packed into chunks of at most this length before they are transcribed.
        private const double ChunkSeconds = 28;

        // Silence put between two speech pieces inside one chunk.
        private const double ChunkGapSeconds = 0.4;

        // Speech pieces at least this far apart start a new line.
        internal const double LineGapSeconds = 3;

        public WhisperTranscriptionService(TranscriptionOptions options = null,
            Action<string> log = null, Action<string> diagnostic = null)
        {
            _options = options ?? new TranscriptionOptions();
            _splitter = new AudioChannelSplitter();
            _log = log ?? (_ => { });

            _diag = diagnostic ?? _log;
        }

        /// <inheritdoc />
        public async Task<TranscriptResult> TranscribeAsync(string audioPath, string meLabel, string contactLabel, IProgress<int> progress = null,
            CancellationToken cancellationToken = default, int? maxAudioSeconds = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WhisperTranscriptionService));

            // The model is made available here, on first use.
            await EnsureFactoryAsync(cancellationToken).ConfigureAwait(false);

            _log($"Transcribing '{Path.GetFileName(audioPath)}' ...");

            var audio = _splitter.Split(audioPath, maxAudioSeconds);
            cancellationToken.ThrowIfCancellationRequested();

            // When a limit is set, only the start of the recording is used by everything below.
            var wasLimited = TrimToLimit(audio, maxAudioSeconds, _log);

            _diag($"Audio decoded: {(audio.IsStereo ? "stereo" : "mono")}, " +
                  $"{audio.Channels[0].Length / (double)AudioChannelSplitter.TargetSampleRate:0} s.");

            // Only stereo audio has a known speaker per channel; mono gets a single null speaker.
            var speakers = audio.IsStereo ? new[] { meLabel ?? ContactLabels.DefaultOwnLabel, contactLabel ?? ContactLabels.DefaultContactLabel } : new[] { (string)null };

            // Each side gets its own language, unless the legacy behaviour is chosen in the settings.
            ChannelLanguage[] languages;
            if (_options.LegacyLanguageDetection)
            {
                languages = LegacyLanguages(audio.Channels.Length, speakers);
            }
            else
            {
                // Detection runs on the thread pool; the token only stops it from starting.
                languages = await Task.Run(() =>
                    new ChannelLanguagePlanner(Detect).Plan(audio.Channels, speakers, _options.CallLanguages),
                    cancellationToken).ConfigureAwait(false);
            }
            var modelName = WhisperModels.IdOf(_options.ModelType);
            for (int i = 0; i < languages.Length; i++)
            {
                _diag($"Channel {i + 1}{(speakers[i] != null ? " (" + speakers[i] + ")" : "")}: " +
                      $"model {modelName}, language {languages[i].Describe()}.");
            }
            cancellationToken.ThrowIfCancellationRequested();

            var segments = new List<TranscriptSegment>();
            // The contact's own name, when one is known, can be given to the model as a prompt.
            var promptName = contactLabel != null && contactLabel != ContactLabels.DefaultContactLabel ? contactLabel : null;

            if (audio.IsStereo)
            {
                _log("Transcribing your side (channel 1 of 2) ...");
                segments.AddRange(await TranscribeChannelAsync(audio.Channels[0], speakers[0],
                    languages[0].Language, promptName, ChannelProgress(progress, 0, 2), cancellationToken).ConfigureAwait(false));
                cancellationToken.ThrowIfCancellationRequested();

                _log("Transcribing the contact's side (channel 2 of 2) ...");
                segments.AddRange(await TranscribeChannelAsync(audio.Channels[1], speakers[1],
                    languages[1].Language, promptName, ChannelProgress(progress, 1, 2), cancellationToken).ConfigureAwait(false));
            }
            else
            {
                _log("Transcribing (single channel) ...");
                segments.AddRange(await TranscribeChannelAsync(audio.Channels[0], null,
                    languages[0].Language, promptName, ChannelProgress(progress, 0, 1), cancellationToken).ConfigureAwait(false));
            }

            progress?.Report(100);

            // Keep everything in chronological order across both channels.
            segments.Sort((a, b) => a.Start.CompareTo(b.Start));

            _log($"Transcription done: {segments.Count} segment(s).");

            return new TranscriptResult
            {
                Segments = segments,
                IsStereo = audio.IsStereo,
                Language = languages.Select(l => l.Language).FirstOrDefault(l => l != null) ?? _options.Language,
                ChannelLanguages = languages,
                WasLimited = wasLimited
            };
        }

        /// <summary>
        /// Cuts every channel to the free version's limit, when one is set; true when audio was cut
        /// off. Both engines transcribe only what this leaves.
        /// </summary>
        internal static bool TrimToLimit(SplitAudio audio, int? maxAudioSeconds, Action<string> log)
        {
            var wasLimited = audio.WasCapped;
            for (int i = 0; i < audio.Channels.Length; i++)
            {
                var trimmed = TrimToMaxSeconds(audio.Channels[i], maxAudioSeconds);
                // A channel shorter than the one before it can still have been trimmed, so each
                // channel's result is folded in.
                wasLimited |= trimmed.Length < audio.Channels[i].Length;
                audio.Channels[i] = trimmed;
            }
            if (wasLimited)
            {
                log($"Free-version limit: transcribing only the first {maxAudioSeconds} s.");
            }
            return wasLimited;
        }

        /// <summary>The start of a recording when it is limited to that length; otherwise the whole thing.</summary>
        internal static float[] TrimToMaxSeconds(float[] samples, int? maxSeconds)
        {
            // A missing, zero or negative limit keeps the whole recording; null samples become an
            // empty array.
            if (samples == null || !maxSeconds.HasValue || maxSeconds.Value <= 0) return samples ?? Array.Empty<float>();
            // The limit is counted in samples at the target rate; long keeps the product from
            // overflowing.
            var limit = (long)maxSeconds.Value * AudioChannelSplitter.TargetSampleRate;
            if (samples.Length <= limit) return samples;
            var trimmed = new float[limit];
            Array.Copy(samples, trimmed, (int)limit);
            return trimmed;
        }

        /// <summary>Progress reports for one side of the call, as a share of the whole.</summary>
        internal static Action<int> ChannelProgress(IProgress<int> progress, int channelIndex, int channelCount)
        {
            if (progress == null) return null;

            // Only a changed value is reported.
            int last = -1;
            return p =>
            {
                // Each channel fills its own share of the whole: with two channels, 40% through
                // channel 2 reports (100 + 40) / 2 = 70. Values outside 0..100 are clamped first.
                var total = (channelIndex * 100 + Math.Max(0, Math.Min(100, p))) / channelCount;
                if (total == last) return;
                last = total;
                progress.Report(total);
            };
        }

        /// <summary>The old behaviour: one configured language for every channel, otherwise left to the model.</summary>
        private ChannelLanguage[] LegacyLanguages(int channels, string[] speakers)
        {
            var configured = ChannelLanguagePlanner.ForWhisper(_options.CallLanguages);

            // A single configured language is applied to every channel; none or several leave it
            // to the model.
            return Enumerable.Range(0, channels).Select(i => configured.Length != 1
                ? new ChannelLanguage
                {
                    Channel = i,
                    Speaker = speakers[i],
                    Choice = LanguageChoice.LeftToModel
                }
                : new ChannelLanguage
                {
                    Channel = i,
                    Speaker = speakers[i],
                    Language = configured[0],
                    Choice = LanguageChoice.SetByUser,
                    Probability = 1
                }).ToArray();
        }

        /// <summary>Works out the channel's own language from a snippet of its audio.</summary>
        private (string Language, float Probability) Detect(float[] sample, string[] candidates)
        {
            // Built on the factory loaded by EnsureFactoryAsync, so this runs only after that has
            // finished.
            using (var processor = _factory.CreateBuilder().WithLanguageDetection().Build())
            {
                return processor.DetectLanguageWithProbability(
                    sample,
                    candidates == null ? ReadOnlySpan<string>.Empty : new ReadOnlySpan<string>(candidates));
            }
        }

        /// <summary>Transcribes one mono PCM channel and returns the resulting segments.</summary>
        private async Task<List<TranscriptSegment>> TranscribeChannelAsync(float[] samples, string speaker,
            string language, string promptName, Action<int> reportProgress, CancellationToken cancellationToken)
        {
            var result = new List<TranscriptSegment>();
            if (samples == null || samples.Length == 0)
            {
                reportProgress?.Invoke(100);
                return result;
            }

            if (_options.WhisperPieces)
            {
                return await TranscribePiecesAsync(samples, speaker, language, promptName, reportProgress, cancellationToken).ConfigureAwait(false);
            }

            var processorBuilder = Builder(language);
            if (reportProgress != null)
                processorBuilder = processorBuilder.WithProgressHandler(p => reportProgress(p));
            var processor = processorBuilder.Build();

            await using (processor.ConfigureAwait(false))
            {
                // whisper.net wants a WAV stream rather than raw PCM, so the channel is wrapped as
                // a standard 16 kHz mono WAV in memory.
                using (var wav = WavCodec.CreateMono16kWavStream(samples))
                {
                    await foreach (var segment in processor.ProcessAsync(wav, cancellationToken).ConfigureAwait(false))
                    {
                        var text = (segment.Text ?? string.Empty).Trim();
                        if (text.Length == 0) continue;

                        result.Add(new TranscriptSegment
                        {
                            Start = segment.Start,
                            End = segment.End,
                            Speaker = speaker,
                            Text = text
                        });
                    }
                }
            }

            // Snap the segment timings to the speech actually heard in the channel.
            if (_options.SnapSegmentsToSpeech)
                result = SpeechBoundarySnapper.Snap(result, samples);
            return result;
        }

        private WhisperProcessorBuilder Builder(string language)
        {
            // Detection is only used when no language is known for the channel.
            var builder = string.IsNullOrEmpty(language)
                ? _factory.CreateBuilder().WithLanguageDetection()
                : _factory.CreateBuilder().WithLanguage(language);

            // 0 leaves whisper.net's own thread count in place.
            if (_options.ThreadCount > 0) builder = builder.WithThreads(_options.ThreadCount);
            if (_options.Translate) builder = builder.WithTranslate();
            return builder;
        }

        #region Whisper pieces

        // Used only with the WhisperPieces setting: the speech pieces are transcribed in chunks of
        // up to ChunkSeconds and the transcribed text is mapped back onto the recording.

        /// <summary>Packs speech pieces into chunks of at most <see cref="ChunkSeconds"/>.</summary>
        internal static List<List<SpeechPiece>> PackRuns(List<SpeechPiece> runs)
        {
            var chunks = new List<List<SpeechPiece>>();
            var current = new List<SpeechPiece>();
            double currentSeconds = 0;

            foreach (var run in runs)
            {
                // The gap is counted only between pieces, so a single piece longer than
                // ChunkSeconds still gets a chunk of its own rather than being split or dropped.
                var added = run.DurationSeconds + (current.Count > 0 ? ChunkGapSeconds : 0);
                if (current.Count > 0 && currentSeconds + added > ChunkSeconds)
                {
                    chunks.Add(current);
                    current = new List<SpeechPiece>();
                    currentSeconds = 0;
                    // The piece opens a fresh chunk, so no leading gap is charged for it.
                    added = run.DurationSeconds;
                }
                current.Add(run);
                currentSeconds += added;
            }
            if (current.Count > 0) chunks.Add(current);

            return chunks;
        }

        /// <summary>
        /// Transcribes a channel chunk by chunk and maps the timings back onto the recording.
        /// </summary>
        private async Task<List<TranscriptSegment>> TranscribePiecesAsync(float[] samples, string speaker,
            string language, string promptName, Action<int> reportProgress, CancellationToken cancellationToken)
        {
            var result = new List<TranscriptSegment>();

            var profile = EnergyProfile.Of(samples);
            var runs = SpeechPieceSplitter.Split(samples.Length, profile);
            var chunks = PackRuns(runs);

            _diag($"{runs.Count} speech piece(s) packed into {chunks.Count} chunk(s)" +
                  (runs.Count == 0 ? "." : ": " + string.Join(" ",
                  runs.Take(12).Select(r => $"{r.StartSeconds:0.0}-{r.EndSeconds:0.0}")) +
                  (runs.Count > 12 ? " ..." : "")));

            if (chunks.Count == 0)
            {
                reportProgress?.Invoke(100);
                return result;
            }

            // What was said in earlier chunks can be given to the model as its prompt; a chunk
            // that came out the same as the one before it is not carried on.
            var carried = string.Empty;
            string previousText = null;

            // Silence placed between the speech pieces of a chunk.
            int gapSamples = (int)(ChunkGapSeconds * AudioChannelSplitter.TargetSampleRate);

            for (int ci = 0; ci < chunks.Count; ci++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = chunks[ci];

                // Build a short mono buffer from the speech pieces, tracking where each one went
                // in it so the transcriber's timings can be put back onto the call afterwards.
                var total = chunk.Sum(r => r.Length) + gapSamples * (chunk.Count - 1);
                var buffer = new float[total];
                var map = new List<(double BufStart, double BufEnd, double RecordingStart)>();

                int offset = 0;
                foreach (var run in chunk)
                {
                    Array.Copy(samples, run.StartSample, buffer, offset, run.Length);
                    map.Add((offset / (double)AudioChannelSplitter.TargetSampleRate, (offset + run.Length) / (double)AudioChannelSplitter.TargetSampleRate, run.StartSeconds));
                    // The gap is added after every piece, but nothing is written into it, so the
                    // buffer keeps zeros there and the last gap falls past its end.
                    offset += run.Length + gapSamples;
                }

                var chunkSeconds = total / (double)AudioChannelSplitter.TargetSampleRate;

                // Token timestamps are needed so the text can be split back onto the speech pieces
                // it came from.
                var builder = Builder(language).WithTokenTimestamps();
                if (_options.WhisperCarryPrompt)
                {
                    // The known name goes in first, before what was carried over.
                    var prompt = ((promptName != null ? promptName + ". " : string.Empty) + carried);
                    if (prompt.Trim().Length > 0) builder = builder.WithPrompt(prompt.Trim());
                }

                var chunkText = new List<string>();
                var processor = builder.Build();
                await using (processor.ConfigureAwait(false))
                using (var wav = WavCodec.CreateMono16kWavStream(buffer))
                {
                    await foreach (var segment in processor.ProcessAsync(wav, cancellationToken).ConfigureAwait(false))
                    {
                        var text = (segment.Text ?? string.Empty).Trim();
                        if (text.Length == 0) continue;

                        chunkText.Add(text);
                        foreach (var piece in SplitSegmentByRun(segment, map, chunkSeconds, text))
                        {
                            piece.Speaker = speaker;
                            result.Add(piece);
                        }
                    }
                }

                // A chunk that repeats the one before it is not passed on to the next chunk.
                var chunkOutput = string.Join(" ", chunkText);
                // An empty or repeated chunk clears the carried text entirely, not just this
                // chunk's share.
                if (chunkOutput.Length == 0 || chunkOutput == previousText)
                {
                    carried = string.Empty;
                }
                else
                {
                    carried = (carried + " " + chunkOutput).Trim();
                }
                // Only the last 200 characters are kept for the prompt.
                if (carried.Length > 200) carried = carried.Substring(carried.Length - 200);
                previousText = chunkOutput;

                reportProgress?.Invoke((ci + 1) * 100 / chunks.Count);
            }

            if (_options.SnapSegmentsToSpeech)
                result = SpeechBoundarySnapper.Snap(result, profile);
            return result;
        }

        /// <summary>
        /// Breaks a whisper.cpp segment up by its token timings; without usable tokens the
        /// segment's own timing is used.
        /// </summary>
        private static List<TranscriptSegment> SplitSegmentByRun(SegmentData segment,
            List<(double BufStart, double BufEnd, double RecordingStart)> map, double chunkSeconds, string fallbackText) =>
            SplitLines(segment.Tokens?
                    .Where(t => !string.IsNullOrEmpty(t.Text) && !t.Text.StartsWith("[_", StringComparison.Ordinal) && !t.Text.StartsWith("<|", StringComparison.Ordinal))
                    .Select(t => (t.Text, Start: t.Start / 100.0, End: t.End / 100.0))
                    .ToList(),
                map, chunkSeconds, segment.Start.TotalSeconds, segment.End.TotalSeconds, fallbackText);

        /// <summary>
        /// Splits the tokens into lines wherever two speech pieces are at least
        /// <see cref="LineGapSeconds"/> apart, keeping closing punctuation with the line it ends.
        /// </summary>
        internal static List<TranscriptSegment> SplitLines(IReadOnlyList<(string Text, double Start, double End)> tokens,
            List<(double BufStart, double BufEnd, double RecordingStart)> map, double chunkSeconds,
            double segmentStart, double segmentEnd, string fallbackText)
        {
            var pieces = new List<TranscriptSegment>();

            if (tokens == null || tokens.Count == 0)
            {
                // Segment times are clamped to the buffer, and the end is kept no earlier than the
                // start.
                var start = Math.Min(segmentStart, chunkSeconds);
                var end = Math.Min(segmentEnd, chunkSeconds);
                pieces.Add(new TranscriptSegment
                {
                    Start = TimeSpan.FromSeconds(MapBack(map, start)),
                    End = TimeSpan.FromSeconds(MapBack(map, Math.Max(start, end))),
                    Text = fallbackText
                });
                return pieces;
            }

            int lastRun = -1;
            var text = new StringBuilder();
            double pieceStart = 0, pieceEnd = 0;

            foreach (var token in tokens)
            {
                // Token times past the end of the buffer are clamped to it, and an end before its
                // start is raised to the start.
                var local = Math.Min(token.Start, chunkSeconds);
                var localEnd = Math.Min(Math.Max(token.End, local), chunkSeconds);
                var run = RunAt(map, local);

                bool isClosingPunctuation = token.Text.Trim().Length > 0 && token.Text.Trim().All(ch => char.IsPunctuation(ch));

                // A new line starts only when the token falls in a different speech piece and the
                // silence between the two pieces in the recording is at least LineGapSeconds; the
                // gap inserted into the buffer does not count.
                if (run != lastRun && text.Length > 0 && GapBetween(map, lastRun, run) >= LineGapSeconds)
                {
                    // Punctuation that opens a new piece still ends the previous line, so it is
                    // appended there and does not start the next one.
                    if (isClosingPunctuation)
                    {
                        text.Append(token.Text);
                        continue;
                    }
                    pieces.Add(new TranscriptSegment
                    {
                        Start = TimeSpan.FromSeconds(MapBack(map, pieceStart)),
                        End = TimeSpan.FromSeconds(MapBack(map, pieceEnd)),
                        Text = text.ToString().Trim()
                    });
                    text.Clear();
                }
                if (text.Length == 0) pieceStart = local;
                lastRun = run;

                pieceEnd = localEnd;
                text.Append(token.Text);
            }

            if (text.ToString().Trim().Length > 0)
            {
                pieces.Add(new TranscriptSegment
                {
                    Start = TimeSpan.FromSeconds(MapBack(map, pieceStart)),
                    End = TimeSpan.FromSeconds(MapBack(map, pieceEnd)),
                    Text = text.ToString().Trim()
                });
            }
            return pieces;
        }

        /// <summary>The silence in the recording between the end of one speech piece and the start of a later one.</summary>
        private static double GapBetween(List<(double BufStart, double BufEnd, double RecordingStart)> map, int from, int to)
        {
            if (from < 0 || to <= from) return 0;
            var before = map[from];
            // The piece's end in the recording is its start plus its length in the buffer, since
            // pieces are copied unchanged.
            double beforeEnd = before.RecordingStart + (before.BufEnd - before.BufStart);
            return Math.Max(0, map[to].RecordingStart - beforeEnd);
        }

        /// <summary>The index of the speech piece a position in the chunk buffer falls in.</summary>
        private static int RunAt(List<(double BufStart, double BufEnd, double RecordingStart)> map, double local)
        {
            int index = 0;
            for (int i = 0; i < map.Count; i++)
            {
                if (local < map[i].BufStart) break;
                index = i;
            }
            return index;
        }

        /// <summary>Maps a position in the chunk buffer back to its position in the recording.</summary>
        internal static double MapBack(List<(double BufStart, double BufEnd, double RecordingStart)> map, double local)
        {
            var current = map[0];
            foreach (var run in map)
            {
                if (local < run.BufStart) break;
                current = run;
            }
            // A position that falls in the silence after a piece is held at that piece's end, and
            // one before the first piece is held at its start, so mapped times never land inside
            // the inserted gaps.
            var within = Math.Min(Math.Max(0, local - current.BufStart), current.BufEnd - current.BufStart);
            return current.RecordingStart + within;
        }

        #endregion

        #region Model setup

        private async Task EnsureFactoryAsync(CancellationToken cancellationToken)
        {
            // Checked again under the lock so that two concurrent first calls load the model only
            // once.
            if (_factory != null) return;

            await _initLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_factory != null) return;

                // A model that cannot be used is refused here, even when a setting names it.
                var unsupported = WhisperModels.Get(_options.ModelType)?.UnsupportedReason;
                // The check runs before any download, so an unusable model is never fetched.
                if (unsupported != null) throw new ModelNotSupportedException(unsupported);

                var modelPath = _options.ModelPath;
                if (string.IsNullOrEmpty(modelPath))
                {
                    modelPath = await WhisperModelProvider
                        .EnsureModelAsync(_options.ModelType, _options.ModelDirectory, _log, cancellationToken, DownloadOrigin.OnDemand).ConfigureAwait(false);
                }

                _log($"Loading Whisper model: {modelPath}");

                _diag($"Threads: {_options.ThreadCount}");

                _factory = WhisperFactory.FromPath(modelPath);
            }
            finally
            {
                _initLock.Release();
            }
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            // A second call does nothing, so the semaphore is not disposed twice.
            if (_disposed) return;
            _disposed = true;
            _factory?.Dispose();
            _initLock.Dispose();
        }

        #endregion
    }
}
