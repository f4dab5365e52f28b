using NAudio.Wave;

namespace EvtaTec.RecorderPlayer.Services
{
    /// <summary>
    /// Mixes the channels of a stereo source down to mono while Enabled, writing the mix to every
    /// channel so the format never changes and the switch can be made during playback.
    /// </summary>
    internal sealed class MonoMixSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;

        public MonoMixSampleProvider(ISampleProvider source)
        {
            _source = source;
        }

        public bool Enabled { get; set; }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            int channels = WaveFormat.Channels;
            if (!Enabled || channels < 2) return read;

            for (int frame = offset; frame + channels <= offset + read; frame += channels)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += buffer[frame + c];
                for (int c = 0; c < channels; c++) buffer[frame + c] = sum / channels;
            }
            return read;
        }
    }
}
