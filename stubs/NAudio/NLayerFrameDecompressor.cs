// Stand-in for part of the NAudio package's AudioFileReader (that package can't be used here: on a
// Windows target it needs NAudio.WinForms, which is not served, and its ACM decoder is Windows-only).
// This is the MP3 frame decompressor that NAudio.Core's Mp3FileReaderBase calls, decoding with
// NLayer's MpegFrameDecoder into 32-bit IEEE float samples, on any platform.
using System;
using NLayer;

namespace NAudio.Wave
{
    /// <summary>
    /// IMp3FrameDecompressor over NLayer: each MP3 frame becomes interleaved 32-bit float samples
    /// (as bytes) in OutputFormat, which has the sample rate and channel count of the file.
    /// </summary>
    /// <remarks>
    /// A Layer III frame may take the start of its data from earlier frames (the bit reservoir).
    /// After a seek (Reset) those bytes were never seen, and NLayer 1.14 then decodes nothing more
    /// (checked: started at frame 10 of a 128 kbit/s file, not one later frame came out). So the
    /// first frame after a Reset is handed over with as many zero bytes in front of its data as
    /// it reaches back, which keeps NLayer going. Frames whose data reaches back to before the
    /// Reset, and the frame after them (it overlaps with a wrong one), come out as silence.
    /// AudioFileReader seeks some frames early and drops them, so what is heard after a seek is
    /// the same as a decode from the start.
    /// </remarks>
    internal sealed class NLayerFrameDecompressor : IMp3FrameDecompressor
    {
        /// <summary>The most samples one MPEG audio frame holds per channel (MPEG-1 Layer II/III).</summary>
        private const int MaxSamplesPerChannel = 1152;

        private readonly MpegFrameDecoder _decoder = new MpegFrameDecoder();
        private readonly float[] _decoded = new float[MaxSamplesPerChannel * 2];
        private readonly float[] _converted;
        private readonly int _channels;
        /// <summary>Main data bytes of the frames handed to the decoder since the last Reset (zero bytes put in front not counted), or -1 before the first frame after it.</summary>
        private long _seenMainData = -1;
        /// <summary>The next frame comes out as silence: the frame before it was decoded from incomplete data.</summary>
        private bool _muteNext;

        public NLayerFrameDecompressor(WaveFormat mp3Format)
        {
            if (mp3Format == null) throw new ArgumentNullException(nameof(mp3Format));
            // NLayer 1.14 decodes MPEG-2 Layer III at 22.05 and 24 kHz into noise (checked against
            // Debian's sox decode; no table choice helps there, unlike 16 kHz, see Mp3FrameAdapter).
            if (mp3Format.SampleRate == 22050 || mp3Format.SampleRate == 24000)
                throw new NotSupportedException("MP3 at " + mp3Format.SampleRate + " Hz (MPEG-2) cannot be decoded here: NLayer 1.14 decodes it wrongly.");
            _channels = mp3Format.Channels == 1 ? 1 : 2;
            _converted = new float[MaxSamplesPerChannel * _channels];
            OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(mp3Format.SampleRate, _channels);
        }

        public WaveFormat OutputFormat { get; }

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
        {
            if (frame == null) return 0;
            var adapter = new Mp3FrameAdapter(frame);
            int reachBack = adapter.MainDataBegin;
            int ownMainData = adapter.MainDataLength;
            // Data from before the Reset was never given to the decoder: this frame decodes wrong.
            bool complete = _seenMainData < 0 ? reachBack == 0 : reachBack <= _seenMainData;
            if (_seenMainData < 0)
            {
                if (reachBack > 0) adapter = new Mp3FrameAdapter(frame, new byte[reachBack]);
                _seenMainData = 0;
            }
            _seenMainData += ownMainData;

            int written;
            try
            {
                written = _decoder.DecodeFrame(adapter, _decoded, 0);
            }
            catch (Exception)
            {
                // Bits that belong to other frames, or a damaged frame, can make the decoder run
                // off its tables. It starts over as after a seek.
                written = 0;
                _decoder.Reset();
                _seenMainData = -1;
                complete = false;
            }
            bool mute = !complete || _muteNext;
            _muteNext = !complete;
            int frameChannels = frame.ChannelMode == ChannelMode.Mono ? 1 : 2;
            if (written <= 0)
            {
                // A frame that gives nothing still takes its time, as silence, so positions
                // stay where the reader's frame table puts them.
                written = Math.Min(frame.SampleCount * frameChannels, _decoded.Length);
                mute = true;
            }
            if (mute) Array.Clear(_decoded, 0, written);

            // A frame whose channel mode differs from the file's first frame is brought to the
            // output channel count: mono is copied to both sides, stereo is averaged.
            float[] source = _decoded;
            int samples = written;
            if (frameChannels != _channels)
            {
                int frames = written / frameChannels;
                if (frameChannels == 1)
                {
                    for (int i = 0; i < frames; i++)
                    {
                        _converted[2 * i] = _decoded[i];
                        _converted[2 * i + 1] = _decoded[i];
                    }
                }
                else
                {
                    for (int i = 0; i < frames; i++)
                        _converted[i] = 0.5f * (_decoded[2 * i] + _decoded[2 * i + 1]);
                }
                source = _converted;
                samples = frames * _channels;
            }

            int bytes = samples * sizeof(float);
            if (dest.Length - destOffset < bytes)
                bytes = (dest.Length - destOffset) / (sizeof(float) * _channels) * sizeof(float) * _channels;
            Buffer.BlockCopy(source, 0, dest, destOffset, bytes);
            return bytes;
        }

        /// <summary>Called after a seek: the decoder drops what it carried over from earlier frames.</summary>
        public void Reset()
        {
            _decoder.Reset();
            _seenMainData = -1;
            _muteNext = false;
        }

        public void Dispose()
        {
        }
    }
}
