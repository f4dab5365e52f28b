using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvtaTec.Transcription.Models;
using EvtaTec.Transcription.Srt;

namespace EvtaTec.Transcription
{
    /// <summary>Gives a renamed contact's lines in a transcript the new name.</summary>
    public static class TranscriptRelabeler
    {
        /// <summary>Rewrites the .srt and .txt beside the recording; does nothing without an .srt.</summary>
        public static void Relabel(string audioPath, string oldContact, string newContact, string myName)
        {
            string srt = Path.ChangeExtension(audioPath, ".srt");
            if (!File.Exists(srt)) return;

            var result = new TranscriptResult
            {
                Segments = SrtParser.Parse(srt).Select(c => new TranscriptSegment
                {
                    Start = c.Start, End = c.End, Speaker = c.Speaker, Text = c.Text,
                }).ToList(),
            };
            if (Relabel(result.Segments, oldContact, newContact, myName))
                new TranscriptWriter().WriteAll(audioPath, result);
        }

        /// <summary>
        /// The user's own lines keep their label, so a contact labelled like the user is left alone.
        /// True when a label changed.
        /// </summary>
        internal static bool Relabel(IEnumerable<TranscriptSegment> segments, string oldContact, string newContact, string myName)
        {
            if (string.IsNullOrEmpty(newContact) || string.Equals(oldContact, newContact, StringComparison.Ordinal)
                || string.Equals(oldContact, myName, StringComparison.Ordinal))
                return false;

            bool changed = false;
            foreach (var segment in segments.Where(s => string.Equals(s.Speaker, oldContact, StringComparison.Ordinal)))
            {
                segment.Speaker = newContact;
                changed = true;
            }
            return changed;
        }
    }
}
