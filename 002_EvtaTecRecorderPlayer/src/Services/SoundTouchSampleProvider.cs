using System;
using NAudio.Wave;
using SoundTouch;

namespace EvtaTec.RecorderPlayer.Services
{
    /// <summary>
    /// ISampleProvider wrapping SoundTouchProcessor (pitch-preserving tempo change).
    /// SoundTouch works on float samples of a fixed channel count, so the chain is:
    /// AudioFileReader (IEEE float, 1-2 channels) -> mono mix -> SoundTouch (passthrough at Tempo=1) -> gain -> WaveOutEvent.
    /// </summary>
    internal sealed class SoundTouchSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly SoundTouchProcessor _processor;
        private readonly float[] _sourceBuffer;
        /// <summary>
        /// Every SoundTouch call works in frames of this many interleaved samples.
        /// </summary>
        private readonly int _channels;
        private bool _sourceExhausted;
        private bool _flushed;

        public SoundTouchSampleProvider(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            _processor = new SoundTouchProcessor
            {
                SampleRate = source.WaveFormat.SampleRate,
                Channels = _channels,
                Tempo = 1.0
            };
            // Rounded down to whole frames; example: with 2 channels 16384 stays, with 3 it
            // becomes 16383.
            _sourceBuffer = new float[16384 - (16384 % _channels)];
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public double Tempo
        {
            get => _processor.Tempo;
            set => _processor.Tempo = value;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // A count that is not a multiple of the channel count loses its trailing partial
            // frame.
            int framesRequested = count / _channels;
            int framesProduced = 0;

            while (framesProduced < framesRequested)
            {
                var window = new Span<float>(buffer, offset + framesProduced * _channels,
                                             (framesRequested - framesProduced) * _channels);
                // The window always starts at the next unwritten frame, so partial receives fill
                // the buffer in order.
                int frames = _processor.ReceiveSamples(ref window, framesRequested - framesProduced);
                framesProduced += frames;
                if (frames <= 0)
                {
                    // need more input from the source (or flush at the end)
                    if (_sourceExhausted)
                    {
                        if (!_flushed)
                        {
                            // Flush drains the samples SoundTouch holds back internally; without
                            // it the last fraction of a second would be lost.
                            _processor.Flush();
                            _flushed = true;
                            continue;
                        }
                        // Fewer frames than requested signals the end to NAudio, which then stops
                        // and raises PlaybackStopped.
                        break;   // end of stream
                    }

                    int read = _source.Read(_sourceBuffer, 0, _sourceBuffer.Length);
                    if (read <= 0)
                    {
                        _sourceExhausted = true;
                        continue;
                    }
                    var input = new ReadOnlySpan<float>(_sourceBuffer, 0, read);
                    // Example: 16384 floats read in stereo go in as 8192 frames.
                    _processor.PutSamples(ref input, read / _channels);
                }
            }
            return framesProduced * _channels;
        }

        /// <summary>Clears SoundTouch's internal FIFOs (call after seeking so no stale audio remains).</summary>
        public void Reset()
        {
            // Also clears the end flags, so after a seek back from the end the source is read
            // again.
            _processor.Clear();
            _sourceExhausted = false;
            _flushed = false;
        }
    }
}
