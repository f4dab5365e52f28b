using System;
using System.Collections.Generic;
using System.Linq;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Human-readable names for language codes: Whisper's own list plus a few languages it does not
    /// name itself.
    /// </summary>
    public static class CallLanguageCatalogue
    {
        /// <summary>
        /// Codes Whisper's own list does not name. If a code also appears there, building Names
        /// below throws a duplicate-key error at type initialisation.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Added =
        {
            new KeyValuePair<string, string>("yue", "Cantonese"),
            new KeyValuePair<string, string>("hr", "Croatian"),
            new KeyValuePair<string, string>("mt", "Maltese"),
        };

        /// <summary>
        /// Sorted by display name with an ordinal comparison, so the order is by character code
        /// rather than by culture.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> All =
            WhisperLanguages.All.Concat(Added).OrderBy(p => p.Value, StringComparer.Ordinal).ToArray();

        private static readonly Dictionary<string, string> Names =
            All.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

        public static bool Contains(string code)
        {
            return code != null && Names.ContainsKey(code);
        }

        /// <summary>The name to show for a code, falling back to the code itself for anything unknown.</summary>
        public static string NameOf(string code)
        {
            // Null and unknown codes come back unchanged, so a null code gives null.
            return code != null && Names.TryGetValue(code, out var name) ? name : code;
        }

        /// <summary>Codes in alphabetical order of their names, with anything this catalogue doesn't know about dropped.</summary>
        public static IReadOnlyList<string> Normalize(IEnumerable<string> codes)
        {
            // A null sequence is treated as empty. Duplicates and differences in case collapse
            // into one entry.
            var wanted = new HashSet<string>(codes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Output keys take the catalogue's own casing and order, whatever the caller passed
            // in.
            return All.Where(p => wanted.Contains(p.Key)).Select(p => p.Key).ToArray();
        }
    }
}
