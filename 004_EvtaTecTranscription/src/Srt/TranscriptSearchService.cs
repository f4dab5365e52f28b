using System;
using System.Collections.Generic;
using System.IO;

namespace EvtaTec.Transcription.Srt
{
    // One occurrence of the query within a cue's text. Positions and lengths are in UTF-16
    // code units, the same unit a WinForms TextBox uses for SelectionStart/SelectionLength,
    // so they can be applied without any conversion.
    public readonly struct TextMatchRange
    {
        public TextMatchRange(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
    }

    // One cue that contains at least one occurrence of the query.
    public sealed class TranscriptCueMatch
    {
        public TranscriptCueMatch(int cueIndex, SrtCue cue, IReadOnlyList<TextMatchRange> ranges)
        {
            CueIndex = cueIndex;
            Cue = cue;
            Ranges = ranges;
        }

        public int CueIndex { get; }
        public SrtCue Cue { get; }
        public IReadOnlyList<TextMatchRange> Ranges { get; }
    }

    /// <summary>
    /// Caches parsed cues per path, keyed case-insensitively as Windows paths are. All cache access
    /// goes through _gate. Parsing runs outside the lock, so two callers may parse the same file at
    /// once and the later write wins.
    /// </summary>
    public sealed class TranscriptSearchService
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, CacheEntry> _cache =
            new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        // Returns the cues of an SRT file, or null when there is no usable transcript.
        // An empty transcript returns an empty list.
        public IReadOnlyList<SrtCue> GetCues(string srtPath)
        {
            if (string.IsNullOrEmpty(srtPath))
                return null;

            var info = new FileInfo(srtPath);
            if (!info.Exists)
            {
                // Drop a now-missing transcript's stale cache entry instead of keeping it forever.
                lock (_gate)
                    _cache.Remove(srtPath);
                return null;
            }

            DateTime modified = info.LastWriteTimeUtc;
            long length = info.Length;

            lock (_gate)
            {
                // A hit needs both the write time and the size unchanged. A rewrite that keeps
                // both within the clock resolution would serve stale cues.
                if (_cache.TryGetValue(srtPath, out CacheEntry cached)
                    && cached.LastWriteUtc == modified
                    && cached.Length == length)
                {
                    // The cached list is shared between callers, so it must not be modified.
                    return cached.Cues;
                }
            }

            IReadOnlyList<SrtCue> cues;
            try
            {
                cues = SrtParser.Parse(srtPath);
            }
            catch (IOException)
            {
                // Deleted, renamed or locked by another process between the Exists check
                // and here. No transcript is not an error.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            lock (_gate)
            {
                // Stamps are the ones read before parsing, so a write during the parse makes the
                // next call reparse rather than keep old cues.
                _cache[srtPath] = new CacheEntry { LastWriteUtc = modified, Length = length, Cues = cues };
            }

            return cues;
        }

        // Finds occurrences of query across the whole transcript.
        public List<TranscriptCueMatch> Search(string srtPath, string query)
        {
            var matches = new List<TranscriptCueMatch>();

            if (string.IsNullOrWhiteSpace(query))
                return matches;

            IReadOnlyList<SrtCue> cues = GetCues(srtPath);
            if (cues == null)
                return matches;

            for (int i = 0; i < cues.Count; i++)
            {
                List<TextMatchRange> ranges = FindRanges(cues[i].Text, query);
                if (ranges.Count > 0)
                    matches.Add(new TranscriptCueMatch(i, cues[i], ranges));
            }

            return matches;
        }

        // Matches never overlap: the next scan starts after the end of the previous match.
        public static List<TextMatchRange> FindRanges(string text, string query)
        {
            var ranges = new List<TextMatchRange>();

            // A whitespace-only query would match everywhere, so it is refused like an empty one.
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(query))
                return ranges;

            int from = 0;
            // The loop stops once the query cannot fit in the remaining text. Example: "aaaa" with
            // "aa" gives ranges at 0 and 2, not 0, 1 and 2.
            while (from <= text.Length - query.Length)
            {
                int at = text.IndexOf(query, from, StringComparison.OrdinalIgnoreCase);
                if (at < 0)
                    break;
                ranges.Add(new TextMatchRange(at, query.Length));
                // Assumes a case-insensitive match spans exactly query.Length code units.
                from = at + query.Length;
            }

            return ranges;
        }

        private sealed class CacheEntry
        {
            public DateTime LastWriteUtc;
            public long Length;
            public IReadOnlyList<SrtCue> Cues;
        }
    }
}
