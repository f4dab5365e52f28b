using System;
using System.Collections.Generic;
using System.Text;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Turns sherpa-onnx's token-level timestamps into subtitle lines. Pure string/time work, kept apart
    /// from <see cref="SherpaTranscriber"/> so it can be tested without loading a model.
    ///
    /// A piece up to <see cref="SplitAboveSec"/> long becomes one line. Longer pieces are broken after
    /// tokens that end a sentence, and where there are none, at the widest silences.
    /// </summary>
    internal static class SherpaLineBuilder
    {
        /// <summary>
        /// Includes full-width Chinese and Japanese punctuation, since SenseVoice emits it.
        /// </summary>
        private static readonly char[] SentenceEnds = { '.', '?', '!', '。', '？', '！' };

        /// <summary>A spoken segment up to this long becomes one line as a whole; longer ones are broken up.</summary>
        internal const double SplitAboveSec = 8.0;

        /// <summary>
        /// A segment without sentence ends is only cut at its widest silences above this length.
        /// </summary>
        internal const double GapSplitAboveSec = 15.0;

        /// <summary>Lines are not cut shorter than this, so every line has a usable stamp for seeking.</summary>
        private const double MinLineSec = 1.0;

        /// <summary>The span given to a token when there is nothing else to go by.</summary>
        private const double DefaultTokenSec = 0.2;

        /// <summary>
        /// Longest span a token is assumed to take when the model supplies no duration and the next token
        /// starts later.
        /// </summary>
        private const double MaxGuessedTokenSec = 0.5;

        /// <summary>
        /// Lines for one piece of transcription.
        ///
        /// <paramref name="pieceStartSec"/> is the piece's offset within the channel; token times are
        /// relative to it.
        /// </summary>
        public static List<TranscriptSegment> Build(
            double pieceStartSec, string text, string[] tokens, float[] timestamps, float[] durations)
        {
            var lines = new List<TranscriptSegment>();
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return lines;

            // Only tokens that have a timestamp are used. Mismatched arrays are truncated to the
            // shorter one.
            var n = Math.Min(tokens != null ? tokens.Length : 0, timestamps != null ? timestamps.Length : 0);
            if (n == 0)
            {
                // Without timestamps the whole text becomes one line starting at the piece's
                // offset.
                lines.Add(Line(pieceStartSec, pieceStartSec + DefaultTokenSec, text));
                return lines;
            }

            var ends = new double[n];
            for (var i = 0; i < n; i++)
            {
                // Without a model duration, a token lasts until the next token starts, clamped to
                // 0.05–0.5 s. Example: a 1.3 s gap gives 0.5 s. The last token gets 0.2 s.
                var d = durations != null && i < durations.Length && durations[i] > 0f
                            ? durations[i]
                            : i + 1 < n ? Math.Min(MaxGuessedTokenSec, Math.Max(0.05, timestamps[i + 1] - timestamps[i])) : DefaultTokenSec;
                ends[i] = timestamps[i] + d;
            }

            var span = ends[n - 1] - timestamps[0];
            // Example: tokens from 0.4 s to 7.9 s span 7.5 s, which makes one line.
            if (span <= SplitAboveSec)
            {
                lines.Add(Line(pieceStartSec + timestamps[0], pieceStartSec + ends[n - 1], text));
                return lines;
            }

            var chunks = SplitAtSentenceEnds(tokens, timestamps, ends, n);
            // Gap splitting happens only when sentence ends produced no cut and the span is over
            // 15 s. A piece of 8–15 s with no sentence end stays one line.
            if (chunks.Count == 1 && span > GapSplitAboveSec) chunks = SplitAtWidestGaps(timestamps, ends, 0, n);

            foreach (var chunk in chunks)
            {
                // A single chunk keeps the original text rather than rejoined tokens, so the
                // model's own spacing survives.
                var chunkText = chunks.Count == 1 ? text : JoinTokens(tokens, chunk[0], chunk[1]);
                // A chunk made only of control tokens joins to empty and is skipped.
                if (chunkText.Length == 0) continue;
                lines.Add(Line(pieceStartSec + timestamps[chunk[0]], pieceStartSec + ends[chunk[1] - 1], chunkText));
            }
            return lines;
        }

        /// <summary>Chunks of token indices, breaking after every token that ends a sentence.</summary>
        private static List<int[]> SplitAtSentenceEnds(string[] tokens, float[] ts, double[] ends, int n)
        {
            var chunks = new List<int[]>();
            var start = 0;
            // The last token is never a cut point, because the final chunk is always added after
            // the loop.
            for (var j = 0; j < n - 1; j++)
            {
                var tok = tokens[j] ?? string.Empty;
                if (tok.Length == 0 || Array.IndexOf(SentenceEnds, tok[tok.Length - 1]) < 0) continue;

                // A cut must not leave a chunk shorter than a usable line, on either side.
                if (ends[j] - ts[start] < MinLineSec || ends[n - 1] - ts[j + 1] < MinLineSec) continue;

                chunks.Add(new[] { start, j + 1 });
                start = j + 1;
            }
            chunks.Add(new[] { start, n });
            return chunks;
        }

        /// <summary>
        /// Recursively keeps cutting the span at the largest silence while it stays longer than
        /// <see cref="GapSplitAboveSec"/>.
        /// </summary>
        private static List<int[]> SplitAtWidestGaps(float[] ts, double[] ends, int from, int to)
        {
            var chunks = new List<int[]>();
            // Fewer than two tokens cannot be cut.
            if (to - from < 2 || ends[to - 1] - ts[from] <= GapSplitAboveSec) { chunks.Add(new[] { from, to }); return chunks; }

            var cut = -1; var gap = -1.0;
            for (var j = from; j < to - 1; j++)
            {
                // A negative gap is possible when tokens overlap. It is still chosen if nothing
                // wider qualifies.
                var g = ts[j + 1] - ends[j];

                // Both halves must keep a usable length, so the cut itself can never strand a sub-second
                // line whose stamp is the one thing the transcript pane uses to seek the audio.
                if (g <= gap || ends[j] - ts[from] < MinLineSec || ends[to - 1] - ts[j + 1] < MinLineSec) continue;
                gap = g; cut = j + 1;
            }
            // No cut keeps both sides at least 1 s long, so the span stays whole even though it is
            // over 15 s.
            if (cut < 0) { chunks.Add(new[] { from, to }); return chunks; }

            chunks.AddRange(SplitAtWidestGaps(ts, ends, from, cut));
            chunks.AddRange(SplitAtWidestGaps(ts, ends, cut, to));
            return chunks;
        }

        /// <summary>
        /// Joins tokens back into text: SentencePiece pieces that start with "▁" begin a new word,
        /// model control tokens like "&lt;|en|&gt;" are dropped.
        /// </summary>
        internal static string JoinTokens(string[] tokens, int from, int to)
        {
            var sb = new StringBuilder();
            for (var j = from; j < to; j++)
            {
                var tok = tokens[j];
                if (string.IsNullOrEmpty(tok)) continue;
                if (tok.StartsWith("<|", StringComparison.Ordinal) && tok.EndsWith("|>", StringComparison.Ordinal))
                    continue;
                // U+2581 marks the start of a word, so it is replaced with a space, except at the
                // very start of the text.
                if (tok[0] == '\u2581')
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(tok, 1, tok.Length - 1);
                }
                else
                {
                    sb.Append(tok);
                }
            }
            return sb.ToString().Trim();
        }

        private static TranscriptSegment Line(double start, double end, string text)
        {
            return new TranscriptSegment
            {
                Start = TimeSpan.FromSeconds(start),
                End = TimeSpan.FromSeconds(Math.Max(end, start + MinLineSec / 20)),
                Text = text
            };
        }
    }
}
