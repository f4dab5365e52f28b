namespace EvtaTec.Transcription.Audio
{
    internal static class LinearResampler
    {
        // Linear, dependency-free, and good enough for 48/44.1 kHz down to 16 kHz.
        public static float[] Resample(float[] input, int inputRate, int outputRate)
        {
            if (input == null || input.Length == 0 || inputRate == outputRate)
                return input ?? new float[0];

            double ratio = (double)outputRate / inputRate;
            int outLength = (int)(input.Length * ratio);

            if (outLength <= 0)
                return new float[0];

            var output = new float[outLength];
            int last = input.Length - 1;

            for (int i = 0; i < outLength; i++)
            {
                double src = i / ratio;
                int i0 = (int)src;
                double frac = src - i0;

                // output rate > input rate: the final output samples reference the input's
                // last sample, so clamp both neighbours rather than reading one past the end.
                float a = input[i0 < last ? i0 : last];
                float b = input[i0 + 1 < last ? i0 + 1 : last];

                output[i] = (float)(a + (b - a) * frac);
            }

            return output;
        }
    }
}
