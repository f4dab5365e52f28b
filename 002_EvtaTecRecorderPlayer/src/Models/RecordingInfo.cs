using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvtaTec.RecorderPlayer.Models
{
    // -----------------------------------------------------------------------
    //  One recordings row: merges back2.db metadata (RecorderDatabase.cs
    //  header for schema facts), file-level data and the optional .srt
    //  lying next to the audio file.
    // -----------------------------------------------------------------------
    public sealed class RecordingInfo
    {
        public string Path { get; set; }

        // db value if present, otherwise the file name without extension
        public string Title { get; set; }

        public string App { get; set; }

        public DateTime DateTimeOfCall { get; set; }

        public TimeSpan Length { get; set; }

        public string Comment { get; set; }

        public string SrtPath { get; set; }
    }

    // -----------------------------------------------------------------------
    //  Builds the view list: every db row whose file exists plus MP3 files
    //  that the db missed, each enriched with duration/metadata and SRT
    //  existence.
    // -----------------------------------------------------------------------
    public static class RecordingScanner
    {
        public static List<RecordingInfo> Scan(string currentFolder)
        {
            var list = new List<RecordingInfo>();
            // Case-insensitive so database paths and folder paths that differ only in letter case
            // count as one file.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var db in RecorderDatabase.LoadRecordings())
            {
                // Database rows come first, so when a file appears in both sources its database
                // metadata wins over its MP3 tags; rows whose file is gone are dropped.
                if (!File.Exists(db.Path) || !seen.Add(db.Path))
                    continue;

                list.Add(new RecordingInfo
                {
                    Path = db.Path,
                    Title = string.IsNullOrWhiteSpace(db.Title) ? System.IO.Path.GetFileNameWithoutExtension(db.Path) : db.Title,
                    App = db.App,
                    DateTimeOfCall = db.DateTimeOfCall ?? File.GetCreationTime(db.Path),
                    Length = db.Length ?? TimeSpan.Zero,
                    Comment = db.Comment,
                    SrtPath = FindSrt(db.Path)
                });
            }

            if (!string.IsNullOrWhiteSpace(currentFolder) && Directory.Exists(currentFolder))
            {
                // Only the top level of the folder is listed, and only .mp3 files in any letter
                // case.
                foreach (var file in new DirectoryInfo(currentFolder).GetFiles()
                    .Where(f => string.Equals(f.Extension, ".mp3", StringComparison.OrdinalIgnoreCase)))
                {
                    // Compares FileInfo.FullName against the stored database path, so a database
                    // path written in a different but equivalent form is not recognised and yields
                    // a second entry.
                    if (!seen.Add(file.FullName))
                        continue;

                    list.Add(FromFile(file));
                }
            }

            // Newest call first; entries sharing a time keep no guaranteed order beyond what
            // OrderByDescending's stable sort preserves from insertion.
            return list.OrderByDescending(r => r.DateTimeOfCall).ToList();
        }

        private static RecordingInfo FromFile(FileInfo file)
        {
            var info = new RecordingInfo { Path = file.FullName };

            try
            {
                using (var f = TagLib.File.Create(file.FullName))
                {
                    info.Title = f.Tag.Title;
                    info.App = f.Tag.Album;
                    info.Length = f.Properties?.Duration ?? TimeSpan.Zero;
                    // A non-null tag date wins; only a null DateTagged falls back to creation time.
                    info.DateTimeOfCall = f.Tag.DateTagged ?? file.CreationTime;
                }
            }
            catch
            {
                // An unreadable tag still yields an entry, with zero length and the file name as
                // title.
                info.DateTimeOfCall = file.CreationTime;
            }

            if (string.IsNullOrWhiteSpace(info.Title))
                info.Title = System.IO.Path.GetFileNameWithoutExtension(file.Name);

            info.SrtPath = FindSrt(file.FullName);
            return info;
        }

        private static string FindSrt(string audioPath)
        {
            // Looks only for "same name.srt" beside the audio, e.g. call.mp3 -> call.srt.
            var srt = System.IO.Path.ChangeExtension(audioPath, ".srt");
            return File.Exists(srt) ? srt : null;
        }
    }
}
