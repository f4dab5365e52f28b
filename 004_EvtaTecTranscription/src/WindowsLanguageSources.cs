using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Reads the languages a Windows user has set up, so the per-channel detection has
    /// somewhere better to start than nothing.
    /// </summary>
    public static class WindowsLanguageSources
    {
        [DllImport("user32.dll", EntryPoint = "GetKeyboardLayoutList")]
        private static extern int GetKeyboardLayoutList(int count, [Out] IntPtr[] layouts);

        /// <summary>
        /// Reduces a Windows language tag to its two-letter language code, or null when the
        /// call language catalogue does not know it.
        /// </summary>
        public static string MapTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return null;

            // Only the language part of the tag is kept; both Norwegian forms go under one code.
            var code = tag.Trim().Split('-', '_')[0].ToLowerInvariant();
            if (code == "nb" || code == "nn") code = "no";
            return CallLanguageCatalogue.Contains(code) ? code : null;
        }

        /// <summary>
        /// Combines the mapped Windows tags with the carried-over language codes, in that order.
        /// </summary>
        public static IReadOnlyList<string> Merge(IEnumerable<string> tags, IEnumerable<string> carriedOver = null) =>
            CallLanguageCatalogue.Normalize(
                (tags ?? Enumerable.Empty<string>()).Select(MapTag).Where(c => c != null)
                .Concat(carriedOver ?? Enumerable.Empty<string>()));

        /// <summary>All of the user's languages, from every source there is.</summary>
        public static IReadOnlyList<string> Detect(IEnumerable<string> carriedOver = null) =>
            Merge(ReadWindowsTags(), carriedOver);

        /// <summary>The language tags read from Windows itself.</summary>
        public static IReadOnlyList<string> ReadWindowsTags()
        {
            var tags = new List<string>();
            tags.AddRange(KeyboardLayoutTags());
            tags.AddRange(PreferredLanguageTags());
            // Any failure here only leaves this tag out, as do the other sources.
            try { tags.Add(CultureInfo.CurrentUICulture.Name); } catch { }
            return tags;
        }

        /// <summary>
        /// Every keyboard layout the session has, as a culture tag.
        /// </summary>
        public static IReadOnlyList<string> KeyboardLayoutTags()
        {
            var tags = new List<string>();
            try
            {
                // Called with a count of 0 it reports how many layouts there are; the second call
                // fills the array and may return fewer.
                var count = GetKeyboardLayoutList(0, null);
                if (count <= 0) return tags;

                var layouts = new IntPtr[count];
                count = GetKeyboardLayoutList(count, layouts);

                for (int i = 0; i < count; i++)
                {
                    // The low word of the input language identifier is the language, and the
                    // high word is the script and which layout it is.
                    var language = unchecked((int)(layouts[i].ToInt64() & 0xFFFF));
                    try { tags.Add(CultureInfo.GetCultureInfo(language).Name); } catch { }
                }
            }
            catch { }
            return tags;
        }

        /// <summary>
        /// The user's preferred language list, as the registry holds it.
        /// </summary>
        public static IReadOnlyList<string> PreferredLanguageTags()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile"))
                {
                    // A missing key or a value that is not a string list gives an empty list.
                    if (key?.GetValue("Languages") is string[] languages) return languages;
                }
            }
            catch { }
            return new string[0];
        }
    }
}
