/*
 * Decodes a whole MP3 with NLayer into one peak array per channel. Build reads interleaved float
 * samples and places each sample frame in a bucket by its share of the estimated total frame
 * count. It keeps the largest absolute value per bucket, then Normalize divides both arrays by one
 * shared maximum. Mono input fills the right array with the left values, and cancellation yields
 * null rather than partial peaks.
 */
using System;
using System.Threading;
using NLayer;

namespace EvtaTec.RecorderPlayer.Models
{
    // -----------------------------------------------------------------------
    //  Peak waveform of a finished MP3 for the player's whole-call overview
    //  (decoded with NLayer). Overview resolution is time-proportional
    //  buckets, not pixels.
    // -----------------------------------------------------------------------
    public sealed class WaveformData
    {
        public float[] LeftPeaks { get; set; }

        public float[] RightPeaks { get; set; }

        public double DurationSec { get; set; }

        /// <summary>
        /// Zero when LeftPeaks is null.
        /// </summary>
        public int Buckets => LeftPeaks?.Length ?? 0;
    }

    public static class WaveformBuilder
    {
        public static WaveformData Build(string mp3Path, int buckets = 2000, CancellationToken ct = default)
        {
            using (var mpeg = new MpegFile(mp3Path))
            {
                int channels = Math.Max(1, mpeg.Channels);
                int sampleRate = mpeg.SampleRate;
                double durationSec = mpeg.Duration.TotalSeconds;
                // At least 1 so the bucket division below never divides by zero; e.g. 60 s at
                // 44100 Hz gives 2,646,000.
                long totalFrames = Math.Max(1L, (long)(durationSec * sampleRate));

                var left = new float[buckets];
                var right = new float[buckets];
                // Rounded down to a whole number of frames: 16384 for stereo, 16383 for three
                // channels.
                float[] buffer = new float[16384 - 16384 % channels];

                long frame = 0;
                int read;
                while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    if (ct.IsCancellationRequested)
                        return null;

                    int i = 0;
                    // A trailing partial frame in a read is skipped.
                    while (i + channels <= read)
                    {
                        // Computed in long; e.g. frame 1,323,000 of 2,646,000 with 2000 buckets
                        // lands in bucket 1000.
                        int bucket = (int)(frame * buckets / totalFrames);
                        // Clamps frames decoded past the duration estimate into the last bucket.
                        if (bucket >= buckets) bucket = buckets - 1;

                        float l = Math.Abs(buffer[i]);
                        if (l > left[bucket]) left[bucket] = l;
                        float r = channels > 1 ? Math.Abs(buffer[i + 1]) : l;
                        if (r > right[bucket]) right[bucket] = r;

                        i += channels;
                        frame++;
                    }
                }

                Normalize(left, right);
                return new WaveformData { LeftPeaks = left, RightPeaks = right, DurationSec = durationSec };
            }
        }

        // Scale both channels by one global max so the drawn stereo pair
        // keeps their relative loudness.
        private static void Normalize(float[] left, float[] right)
        {
            // The 0.05 floor keeps quiet files from being scaled to full height (a 0.02 peak draws
            // as 0.4) and avoids dividing by zero on silence.
            float max = 0.05f;
            foreach (float v in left) if (v > max) max = v;
            foreach (float v in right) if (v > max) max = v;
            for (int i = 0; i < left.Length; i++) left[i] /= max;
            for (int i = 0; i < right.Length; i++) right[i] /= max;
        }
    }
}
