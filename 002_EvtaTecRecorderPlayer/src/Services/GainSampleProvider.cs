using NAudio.Wave;

namespace EvtaTec.RecorderPlayer.Services
{
    /// <summary>The digital volume at the end of the chain; a Gain above 1 boosts quiet calls.</summary>
    internal sealed class GainSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;

        public GainSampleProvider(ISampleProvider source)
        {
            _source = source;
        }

        public double Gain { get; set; } = 1.0;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            float gain = (float)Gain;
            if (gain != 1f)
                for (int i = offset; i < offset + read; i++) buffer[i] *= gain;
            return read;
        }
    }
}
