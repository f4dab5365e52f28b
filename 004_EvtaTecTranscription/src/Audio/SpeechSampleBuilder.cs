using System;
using System.Collections.Generic;

namespace EvtaTec.Transcription.Audio
{
    // Builds a sample of up to 30 seconds of a channel's speech, made of whole speech pieces
    // found by SpeechPieceSplitter and taken in the order they occur.
    internal static class SpeechSampleBuilder
    {
        public const double MaxSeconds = 30.0;
        public const double MinSpeechSeconds = 2.0;

        // Pieces of at least 0.3 s, stitched across silences under 0.3 s, with 0.1 s of padding.
        // A piece is only cut past 15 s when it runs over 30 s, so the sample is several
        // distinct utterances rather than fragments of one.
        private static readonly SpeechPieceOptions SampleOptions = new SpeechPieceOptions
        {
            MinSilenceSec = 0.30,
            MinSpeechSec = 0.30,
            PadSec = 0.10,
            MaxPieceSec = MaxSeconds,
            CutSearchFromSec = 15.0
        };

        public static float[] Build(float[] samples)
        {
            if (samples == null || samples.Length < EnergyProfile.WindowSamples)
                return null;
            return Build(samples, EnergyProfile.Of(samples));
        }

        /// <summary>
        /// samples must be the audio the profile was built from. Returns null when there is under
        /// two seconds of speech, otherwise at most 30 s.
        /// </summary>
        public static float[] Build(float[] samples, EnergyProfile profile)
        {
            // Splitting by sample count reuses the given profile, so the energy is not computed
            // twice.
            List<SpeechPiece> pieces = SpeechPieceSplitter.Split(samples.Length, profile, SampleOptions);

            long collected = 0;
            foreach (SpeechPiece piece in pieces)
                collected += piece.Length;

            // Less than two seconds of speech gives no sample at all.
            if (collected < MinSpeechSeconds * SplitAudio.SampleRate)
                return null;

            // Pieces are taken in order until full, so the last one may be cut short.
            int cap = (int)Math.Min(MaxSeconds * SplitAudio.SampleRate, collected);
            var built = new float[cap];
            int written = 0;

            foreach (SpeechPiece piece in pieces)
            {
                int room = cap - written;
                if (room <= 0)
                    break;

                int length = Math.Min(piece.Length, room);
                Array.Copy(samples, piece.StartSample, built, written, length);
                written += length;
            }

            return built;
        }
    }
}
