using System;
using System.Collections.Generic;

namespace EvtaTec.Transcription.Audio
{
    // One stretch of speech, in samples at 16 kHz, padding included. EndSample is exclusive.
    public sealed class SpeechPiece
    {
        public int StartSample { get; internal set; }
        public int EndSample { get; internal set; }

        public double StartSeconds { get { return StartSample / (double)SplitAudio.SampleRate; } }
        public double EndSeconds { get { return EndSample / (double)SplitAudio.SampleRate; } }
        public double DurationSeconds { get { return EndSeconds - StartSeconds; } }
        public int Length { get { return EndSample - StartSample; } }

        /// <summary>
        /// Copies the piece out. Throws when channel is shorter than EndSample.
        /// </summary>
        public float[] Slice(float[] channel)
        {
            var result = new float[Length];
            Array.Copy(channel, StartSample, result, 0, Length);
            return result;
        }
    }

    public sealed class SpeechPieceOptions
    {
        // Silences shorter than this are bridged, so one utterance is not cut at every breath.
        public double MinSilenceSec { get; set; } = 0.3;

        // Regions of speech shorter than this are dropped.
        public double MinSpeechSec { get; set; } = 0.25;

        // No region is longer than this; longer ones split at their weakest point past
        // CutSearchFromSec.
        public double MaxPieceSec { get; set; } = 20.0;
        public double CutSearchFromSec { get; set; } = 10.0;

        // Cushion left around each piece on the sides that were not cut: it is the only
        // context the recognizer gets.
        public double PadSec { get; set; } = 0.2;
    }

    // Cuts a channel's speech into the pieces recognition works on.
    //
    // Pass 1, gap finding: the audio is binned into 20 ms windows scored by energy; speech
    // stretches separated by less than MinSilenceSec of silence are stitched into one region,
    // and regions shorter than MinSpeechSec are dropped.
    //
    // Pass 2, splitting: whatever is longer than MaxPieceSec is cut at its quietest window
    // between CutSearchFromSec and MaxPieceSec from the piece's start.
    //
    // Every piece is padded by up to PadSec on each side that was not cut. Padding never
    // reaches past the midpoint of the gap to the neighbouring piece, so nothing is decoded twice.
    public static class SpeechPieceSplitter
    {
        /// <summary>
        /// Pieces come back in time order, without overlap. Audio under one window gives an empty
        /// list.
        /// </summary>
        public static List<SpeechPiece> Split(float[] samples, SpeechPieceOptions options = null)
        {
            if (samples == null || samples.Length < EnergyProfile.WindowSamples)
                return new List<SpeechPiece>();
            return Split(samples.Length, EnergyProfile.Of(samples), options);
        }

        internal static List<SpeechPiece> Split(int sampleCount, EnergyProfile profile, SpeechPieceOptions options = null)
        {
            options = options ?? new SpeechPieceOptions();
            double minSilenceSec = options.MinSilenceSec;
            double minSpeechSec = options.MinSpeechSec;
            double maxPieceSec = options.MaxPieceSec;
            double cutSearchFromSec = options.CutSearchFromSec;
            double padSec = options.PadSec;

            var pieces = new List<SpeechPiece>();
            if (profile == null || profile.Windows == 0)
                return pieces;

            // Seconds become whole 20 ms windows with a floor of 1 window. A max piece of at least
            // 2 windows leaves room for a cut.
            int minSilenceWindows = Math.Max(1, (int)Math.Round(minSilenceSec / EnergyProfile.WindowSec));
            int minSpeechWindows = Math.Max(1, (int)Math.Round(minSpeechSec / EnergyProfile.WindowSec));
            int maxPieceWindows = Math.Max(2, (int)Math.Round(maxPieceSec / EnergyProfile.WindowSec));
            // Example with the defaults: a 10 s cut search is 500 windows, inside the range 1 to
            // 999 when the max piece is 1000 windows.
            int cutSearchFrom = EnergyProfile.Clamp((int)Math.Round(cutSearchFromSec / EnergyProfile.WindowSec), 1, maxPieceWindows - 1);
            int pad = (int)Math.Round(padSec * SplitAudio.SampleRate);

            // Pass 1: regions as window intervals, silences shorter than the minimum bridged.
            var regions = new List<int[]>();
            int window = 0;
            while (window < profile.Windows)
            {
                if (!profile.IsSpeech(window))
                {
                    window++;
                    continue;
                }

                int start = window;
                int end = window + 1;
                int gap = 0;
                for (int w = window + 1; w < profile.Windows; w++)
                {
                    if (profile.IsSpeech(w))
                    {
                        end = w + 1;
                        gap = 0;
                        continue;
                    }

                    // A region ends at the first run of minSilenceWindows silent windows. Shorter
                    // silences inside it count toward the region.
                    if (++gap >= minSilenceWindows)
                        break;
                }

                regions.Add(new[] { start, end });
                // Scanning resumes at the region's end, so trailing silence is scanned again and
                // skipped.
                window = end;
            }

            // Each candidate is { start window, end window, cut before, cut after }.
            var candidates = new List<int[]>();
            foreach (int[] span in regions)
            {
                if (span[1] - span[0] < minSpeechWindows)
                    continue;

                // Over the pass cap: cuts go at the window with the least energy past the
                // cut-search minimum.
                int begin = span[0];
                bool hadCut = false;
                // Each cut lands between cutSearchFrom and maxPieceWindows - 1 windows after
                // begin, so the loop always advances and leaves the pieces contiguous.
                while (span[1] - begin > maxPieceWindows)
                {
                    int cut = begin + cutSearchFrom;
                    for (int i = begin + cutSearchFrom; i < begin + maxPieceWindows; i++)
                        if (profile.Rms[i] < profile.Rms[cut])
                            cut = i;

                    candidates.Add(new[] { begin, cut, hadCut ? 1 : 0, 1 });
                    begin = cut;
                    hadCut = true;
                }

                candidates.Add(new[] { begin, span[1], hadCut ? 1 : 0, 0 });
            }

            // Pad to the share of each gap not already taken: adjacent pieces meet at most
            // at the gap's midpoint, never overlapping. Cut sides are not padded.
            for (int ki = 0; ki < candidates.Count; ki++)
            {
                int begin = candidates[ki][0] * EnergyProfile.WindowSamples;
                // The end can pass the sample count by less than one window, so it is clamped.
                int end = Math.Min(sampleCount, candidates[ki][1] * EnergyProfile.WindowSamples);
                if (candidates[ki][2] == 0)
                    begin = Math.Max(ki > 0 ? (candidates[ki - 1][1] * EnergyProfile.WindowSamples + begin) / 2 : 0, begin - pad);
                if (candidates[ki][3] == 0)
                    end = Math.Min(ki + 1 < candidates.Count ? (end + candidates[ki + 1][0] * EnergyProfile.WindowSamples) / 2 : sampleCount, end + pad);

                pieces.Add(new SpeechPiece { StartSample = begin, EndSample = end });
            }

            return pieces;
        }
    }
}
