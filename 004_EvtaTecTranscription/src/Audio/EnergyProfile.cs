using System;

namespace EvtaTec.Transcription.Audio
{
    // Per-20 ms-window energy of one channel's 16 kHz audio, plus the speech/level picture
    // derived from it.
    //
    // The audio is cut into 320-sample windows. A window is speech when its RMS reaches the
    // threshold: 0.06 of the 99th percentile RMS, but never below three times the 20th
    // percentile RMS, that noise floor itself held between 0.0005 and 0.0035.
    //
    // One instance per channel, so trimming, gap searching and boundary clamping all read
    // the same numbers.
    internal sealed class EnergyProfile
    {
        public const int WindowSamples = 320;
        /// <summary>
        /// 0.02 s at 16 kHz. Callers must pass 16 kHz audio for the seconds figures to hold.
        /// </summary>
        public const double WindowSec = WindowSamples / (double)SplitAudio.SampleRate;

        // Reference level: the 99th percentile, so a few loud outliers cannot set it.
        private const double ReferencePercentile = 0.99;
        private const float RelativeThreshold = 0.06f;
        private const float MaxFloor = 0.0035f;
        private const float MinFloor = 0.0005f;

        // Noise level: the 20th percentile. A clean recording is mostly silence by duration,
        // so the bottom fifth of the level range is the room, not quiet speech.
        private const double NoisePercentile = 0.2;

        // How far above the noise level the noise floor sits, before the caps apply.
        private const float NoiseRatio = 3f;

        private EnergyProfile(float[] rms, float reference, float noise)
        {
            Rms = rms;
            Reference = reference;
            NoiseLevel = noise;
            // The clamp keeps even an all-silence recording at a sane, non-zero level.
            float noiseFloor = Math.Min(MaxFloor, Math.Max(MinFloor, noise * NoiseRatio));
            // Example: a reference of 0.2 gives 0.012. With noise at 0.0001 the floor is held at
            // 0.0005, so the threshold stays 0.012.
            Threshold = Math.Max(reference * RelativeThreshold, noiseFloor);
        }

        // rms holds one entry per full WindowSamples block only: a trailing partial
        // window is dropped.
        public float[] Rms { get; }

        public float Reference { get; }

        public float Threshold { get; }

        // 20th percentile of the window RMS, with no floor applied. How quiet the room
        // actually is.
        public float NoiseLevel { get; }

        public int Windows { get { return Rms.Length; } }

        public bool IsSpeech(int window)
        {
            return Rms[window] >= Threshold;
        }

        public int WindowAt(double seconds)
        {
            // Negative or past-the-end times snap to the first or last window. With no windows
            // this returns 0, which IsSpeech cannot index.
            return Clamp((int)(seconds / WindowSec), 0, Math.Max(0, Windows - 1));
        }

        // Shared by the gap and run searches, which are index arithmetic over the same grid.
        internal static int Clamp(int value, int min, int max)
        {
            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }

        public static EnergyProfile Of(float[] samples)
        {
            // Null or under 320 samples gives no windows, and reference and noise are then both 0.
            int windows = samples == null ? 0 : samples.Length / WindowSamples;

            var rms = new float[windows];
            for (int w = 0; w < windows; w++)
            {
                double sum = 0;
                int off = w * WindowSamples;
                for (int i = 0; i < WindowSamples; i++)
                {
                    float s = samples[off + i];
                    sum += s * s;
                }
                rms[w] = (float)Math.Sqrt(sum / WindowSamples);
            }

            float reference = 0f;
            float noise = 0f;
            if (windows > 0)
            {
                var sorted = (float[])rms.Clone();
                Array.Sort(sorted);
                // Example: 1000 windows give index 990 for the reference and 200 for the noise.
                // The Min stops a single window from indexing past the end.
                reference = sorted[Math.Min(windows - 1, (int)(windows * ReferencePercentile))];
                noise = sorted[Math.Min(windows - 1, (int)(windows * NoisePercentile))];
            }

            return new EnergyProfile(rms, reference, noise);
        }
    }
}
