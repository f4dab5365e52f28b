using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace EvtaTec.Transcription.Srt
{
    // Parses the SRT file the transcription engine writes.
    //
    // SRT is a simple format, but it still needs more than `line.Contains(query)`:
    // `-->` is a cue's time range, the number line is noise, and a multi-line cue
    // has to be treated as one piece of text (its words span line breaks).
    public static class SrtParser
    {
        // "00:01:23,456 --> 00:01:27,890"  (also accepts "." as the millisecond separator).
        private static readonly Regex TimeLine = new Regex(
            @"^\s*(\d{2}):(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(\d{2}):(\d{2}):(\d{2})[,.](\d{3})\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns cues in file order. A line that is not a time range after an optional number
        /// line is skipped. Missing files throw, as File.ReadAllLines does.
        /// </summary>
        public static List<SrtCue> Parse(string path)
        {
            var cues = new List<SrtCue>();
            var lines = File.ReadAllLines(path);
            int i = 0;

            while (i < lines.Length)
            {
                // Blank lines separate cues. A cue is: [number] / time range / text lines.
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    i++;
                    continue;
                }

                // The number line is optional in practice (some exports omit it) and meaningless anyway.
                if (i < lines.Length && int.TryParse(lines[i].Trim(), out _))
                {
                    i++;
                }

                // A trailing number line with nothing after it ends the file without a cue.
                if (i >= lines.Length)
                    break;

                var timeMatch = TimeLine.Match(lines[i]);
                if (!timeMatch.Success)
                {
                    // Not a cue at all (a stray line) - skip it rather than invent a range.
                    i++;
                    continue;
                }
                i++;

                TimeSpan start = ToTimeSpan(timeMatch, 1);
                TimeSpan end = ToTimeSpan(timeMatch, 5);

                var textLines = new List<string>();
                // Text runs to the next blank line, so a cue with no text gets an empty string.
                while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
                {
                    textLines.Add(lines[i].Trim());
                    i++;
                }

                // A cue can be two or more lines long; they are one utterance, joined with a space.
                string joined = string.Join(" ", textLines);

                // Optional speaker prefix ("Name: text"). Plain files simply have none and
                // the speaker stays null.
                string speaker = null;
                int colon = joined.IndexOf(':');
                // The colon must not be first and must sit within the first 40 characters, so a
                // colon late in a sentence is not read as a speaker prefix.
                if (colon > 0 && colon <= 40)
                {
                    string candidate = joined.Substring(0, colon).Trim();
                    // Avoid mistaking "10:30 we start" style text for a prefix: need a letter in it.
                    bool hasLetter = false;
                    foreach (char c in candidate)
                        if (char.IsLetter(c)) { hasLetter = true; break; }
                    if (hasLetter && candidate.Split(' ').Length <= 3)
                    {
                        speaker = candidate;
                        joined = joined.Substring(colon + 1).Trim();
                    }
                }

                cues.Add(new SrtCue
                {
                    Start = start,
                    End = end,
                    Speaker = speaker,
                    Text = joined
                });
            }

            return cues;
        }

        /// <summary>
        /// group is the first of four consecutive capture groups: 1 for the start time, 5 for the
        /// end time.
        /// </summary>
        private static TimeSpan ToTimeSpan(Match m, int group)
        {
            int h = int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
            int min = int.Parse(m.Groups[group + 1].Value, CultureInfo.InvariantCulture);
            int s = int.Parse(m.Groups[group + 2].Value, CultureInfo.InvariantCulture);
            int ms = int.Parse(m.Groups[group + 3].Value, CultureInfo.InvariantCulture);
            // Two-digit hours cap a cue at 99:59:59.999.
            return new TimeSpan(0, h, min, s, ms);
        }
    }
}
