using System;
using System.IO;
using System.Text.RegularExpressions;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// Names for a recording file once a title for the call is known.
    /// </summary>
    public static class RecordingFileNames
    {
        /// <summary>The fixed-width timestamp prefix: <c>"2026_07_10 13-48-08"</c>.</summary>
        private static readonly Regex DateTimePrefix = new Regex(
            @"^\d{4}_\d{2}_\d{2} \d{2}-\d{2}-\d{2}", RegexOptions.Compiled);

        /// <summary>
        /// The path the recording moves to under the new title. Keeps the file's timestamp prefix where
        /// there is one and uses the moment of the call where there is not, and never clobbers another file.
        /// </summary>
        public static string BuildRenamedPath(string currentPath, string newTitle, DateTime dateTimeOfCall)
        {
            // GetDirectoryName returns null for a root path, so "." is used instead.
            var dir = Path.GetDirectoryName(currentPath) ?? ".";
            var oldName = Path.GetFileNameWithoutExtension(currentPath);
            var ext = Path.GetExtension(currentPath);

            var match = DateTimePrefix.Match(oldName);
            // The fallback prefix has the same format as the regex above, so a renamed file keeps
            // matching it later.
            var prefix = match.Success ? match.Value : dateTimeOfCall.ToString("yyyy_MM_dd HH-mm-ss");

            // An empty title yields just the prefix, because the outer Trim drops the trailing
            // space.
            var newName = (prefix + " " + Sanitize((newTitle ?? "").Trim())).Trim();
            // The name is unchanged apart from case, so there is no move and no suffix.
            if (string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase)) return currentPath;

            var candidate = Path.Combine(dir, newName + ext);
            // Numbering starts at 2, giving "name (2).ext". A candidate equal to the current path
            // is accepted, because moving onto itself is no clash.
            for (var n = 2; File.Exists(candidate) &&
                            !string.Equals(candidate, currentPath, StringComparison.OrdinalIgnoreCase); n++)
                candidate = Path.Combine(dir, string.Format("{0} ({1}){2}", newName, n, ext));

            return candidate;
        }

        /// <summary>Only the title can contain characters a file name may not — the prefix never does.</summary>
        public static string Sanitize(string name)
        {
            // Each invalid character becomes "_". Example: "A/B" becomes "A_B".
            foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad.ToString(), "_");
            return name;
        }
    }
}
