/*
 * Turns a transcript result into two files beside its recording: a plain-text listing with a
 * timestamp and optional speaker per segment, and an SRT subtitle file with numbered cues.
 * WriteAll derives both paths from the audio path and fills them using the two static builders,
 * which can also be called alone to get the text without touching the disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription
{
    /// <summary>Writes a transcript next to its recording, as plain text and as SRT subtitles.</summary>
    public sealed class TranscriptWriter
    {
        /// <summary>
        /// The encoding writes no byte-order mark, so each file begins directly with its text; for
        /// the SRT file, that is the first cue number.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        public TranscriptOutputFiles WriteAll(string audioPath, TranscriptResult result)
        {
            // For a bare name such as "talk.wav" the directory is empty, and the files land in the
            // current directory; a null result falls back to ".".
            string directory = Path.GetDirectoryName(audioPath) ?? ".";
            string baseName = Path.GetFileNameWithoutExtension(audioPath);
            TranscriptOutputFiles files = new TranscriptOutputFiles
            {
                Txt = Path.Combine(directory, baseName + ".txt"),
                Srt = Path.Combine(directory, baseName + ".srt"),
            };
            // Files of the same names are overwritten. If this first write throws, the SRT file is
            // not written.
            File.WriteAllText(files.Txt, BuildPlainText(result), Utf8NoBom);
            File.WriteAllText(files.Srt, BuildSrt(result), Utf8NoBom);
            return files;
        }

        public static string BuildPlainText(TranscriptResult result)
        {
            StringBuilder text = new StringBuilder();
            foreach (TranscriptSegment segment in result.Segments)
            {
                // Fractions of a second are dropped: a start of 1 h 2 min 3.5 s prints as
                // "[01:02:03]".
                string time = segment.Start.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(segment.Speaker))
                {
                    text.AppendLine("[" + time + "] " + segment.Speaker + ": " + segment.Text);
                }
                else
                {
                    text.AppendLine("[" + time + "] " + segment.Text);
                }
            }
            return text.ToString();
        }

        public static string BuildSrt(TranscriptResult result)
        {
            StringBuilder text = new StringBuilder();
            int index = 1;
            foreach (TranscriptSegment segment in result.Segments)
            {
                text.AppendLine(index.ToString(CultureInfo.InvariantCulture));
                text.AppendLine(FormatSrtTime(segment.Start) + " --> " + FormatSrtTime(segment.End));
                text.AppendLine(string.IsNullOrEmpty(segment.Speaker)
                    ? segment.Text
                    : segment.Speaker + ": " + segment.Text);
                // The blank line ends the cue and separates it from the next one.
                text.AppendLine();
                index++;
            }
            return text.ToString();
        }

        private static string FormatSrtTime(TimeSpan time)
        {
            // A negative time would print with minus signs in its fields, so it is clamped to
            // zero.
            if (time < TimeSpan.Zero)
            {
                time = TimeSpan.Zero;
            }
            // TotalHours keeps counting past a day: 25 h 1 min 2.345 s gives "25:01:02,345".
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00},{3:000}",
                (int)time.TotalHours, time.Minutes, time.Seconds, time.Milliseconds);
        }
    }
}
