/*
 * Moves segment times in to the speech an EnergyProfile finds. The sample overload builds a
 * profile and hands off to the profile overload. That overload scans each segment's windows,
 * rewrites its Start and End, and returns a new list without the segments that hold no speech.
 */
using System;
using System.Collections.Generic;
using EvtaTec.Transcription.Models;

namespace EvtaTec.Transcription.Audio
{
    // Pulls each segment's start and end in to the speech it actually contains, with a
    // little padding, and drops segments that hold no speech at all.
    internal static class SpeechBoundarySnapper
    {
        private const double PadSec = 0.12;
        private const double MinSegmentSec = 0.15;

        public static List<TranscriptSegment> Snap(List<TranscriptSegment> segments, float[] samples)
        {
            // Null, empty or too-short input returns the same list object untouched, not a copy.
            if (segments == null || segments.Count == 0 || samples == null || samples.Length < EnergyProfile.WindowSamples)
                return segments;

            return Snap(segments, EnergyProfile.Of(samples));
        }

        public static List<TranscriptSegment> Snap(List<TranscriptSegment> segments, EnergyProfile profile)
        {
            if (segments == null || segments.Count == 0 || profile == null || profile.Windows == 0)
                return segments;

            int windows = profile.Windows;
            var snapped = new List<TranscriptSegment>(segments.Count);

            foreach (TranscriptSegment segment in segments)
            {
                int first = EnergyProfile.Clamp((int)(segment.Start.TotalSeconds / EnergyProfile.WindowSec), 0, windows - 1);
                // Start rounds down and end rounds up, so a partly covered window still counts.
                // The lower bound first + 1 makes every segment scan at least one window, even a
                // zero-length one.
                int last = EnergyProfile.Clamp((int)Math.Ceiling(segment.End.TotalSeconds / EnergyProfile.WindowSec), first + 1, windows);

                int speechStart = -1;
                int speechEnd = -1;
                for (int w = first; w < last; w++)
                {
                    if (!profile.IsSpeech(w))
                        continue;

                    if (speechStart < 0)
                        speechStart = w;
                    speechEnd = w;
                }

                // No speech inside the segment: it is dropped.
                if (speechStart < 0)
                    continue;

                // Padding can only shrink a segment, never widen it. For example, speech in
                // windows 25 to 30 gives about 0.38 s to 0.74 s, which is then held inside the
                // segment's own bounds.
                double start = Math.Max(segment.Start.TotalSeconds, speechStart * EnergyProfile.WindowSec - PadSec);
                double end = Math.Min(segment.End.TotalSeconds, (speechEnd + 1) * EnergyProfile.WindowSec + PadSec);
                // The 0.15 s minimum is itself capped by the segment's end, so a segment that
                // starts near its end can stay shorter.
                if (end - start < MinSegmentSec)
                    end = Math.Min(segment.End.TotalSeconds, start + MinSegmentSec);

                // Segments are changed in place, so the caller's objects change too. Dropped
                // segments keep their old times.
                segment.Start = TimeSpan.FromSeconds(start);
                segment.End = TimeSpan.FromSeconds(end);
                snapped.Add(segment);
            }

            return snapped;
        }
    }
}
