// Stand-in for the NAudio package's AudioFileReader: that package can't be used here (on a Windows
// target it needs NAudio.WinForms, which is not served). Only the members the repository calls
// (002 PlaybackService): the constructor, ISampleProvider, CurrentTime, TotalTime and Dispose.
// MP3 is decoded by NAudio.Core's Mp3FileReaderBase with an NLayer frame decoder, WAV is read by
// NAudio.Core's WaveFileReader; both come out as 32-bit IEEE float samples.
using System;
using System.IO;

namespace NAudio.Wave
{
    /// <summary>
    /// Reads an .mp3 or .wav file as interleaved 32-bit float samples at the file's own sample
    /// rate and channel count, with a seekable position. The file is opened with
    /// FileShare.ReadWrite | FileShare.Delete, so it can still be written, renamed or deleted
    /// while it is open.
    /// </summary>
    public class AudioFileReader : ISampleProvider, IDisposable
    {
        private readonly object _lock = new object();
        private Stream _file;
        private WaveStream _stream;
        private readonly ISampleProvider _samples;

        /// <param name="fileName">An .mp3 or .wav file; any other extension is read as MP3.</param>
        /// <exception cref="InvalidDataException">The file holds no MP3 frames (or is no valid WAV).</exception>
        /// <exception cref="ArgumentException">A WAV encoding other than PCM or IEEE float (such as ADPCM or mu-law).</exception>
        public AudioFileReader(string fileName)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            _file = new FileStream(fileName, FileMode.Open, FileAccess.Read,
                                   FileShare.ReadWrite | FileShare.Delete);
            try
            {
                if (string.Equals(Path.GetExtension(fileName), ".wav", StringComparison.OrdinalIgnoreCase))
                    _stream = new WaveFileReader(_file);
                else
                    _stream = new Mp3FileReaderBase(_file, format => new NLayerFrameDecompressor(format));
                // PCM of 8/16/24/32 bits and IEEE float become float samples; the converter reads
                // straight through to _stream and keeps nothing back, so a seek takes effect at once.
                // A WAVE_FORMAT_EXTENSIBLE header (e.g. 24-bit or multichannel WAV) is read as the
                // plain PCM or float format it stands for.
                IWaveProvider source = _stream;
                if (_stream.WaveFormat.Encoding == WaveFormatEncoding.Extensible)
                    source = new StandardFormatView(_stream);
                _samples = source.ToSampleProvider();
            }
            catch
            {
                _stream?.Dispose();
                _file.Dispose();
                throw;
            }
        }

        public WaveFormat WaveFormat => _samples.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                if (_stream == null) return 0;
                return _samples.Read(buffer, offset, count);
            }
        }

        /// <summary>Position in the decoded audio. Setting it is clamped to 0..TotalTime and lands on a whole sample frame.</summary>
        public TimeSpan CurrentTime
        {
            get
            {
                lock (_lock)
                {
                    if (_stream == null) return TimeSpan.Zero;
                    return TimeSpan.FromSeconds((double)_stream.Position / _stream.WaveFormat.AverageBytesPerSecond);
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_stream == null) return;
                    WaveFormat format = _stream.WaveFormat;
                    long position = (long)(value.TotalSeconds * format.AverageBytesPerSecond);
                    position -= position % format.BlockAlign;
                    if (position < 0) position = 0;
                    if (position > _stream.Length) position = _stream.Length;
                    if (_stream is Mp3FileReaderBase)
                    {
                        // The decoder needs some frames before the target to rebuild its state
                        // (NLayerFrameDecompressor); they are decoded and dropped.
                        long start = Math.Max(0, position - Mp3PrerollSamples * format.BlockAlign);
                        _stream.Position = start;
                        Skip(position - start);
                    }
                    else
                    {
                        _stream.Position = position;
                    }
                }
            }
        }

        /// <summary>
        /// Samples per channel decoded ahead of an MP3 seek target: 12 MPEG-1 frames (24 MPEG-2
        /// frames), enough for a bit reservoir of 511 bytes to fill again at 32 kbit/s per channel
        /// and more, and for the decoder's overlap to settle.
        /// </summary>
        private const int Mp3PrerollSamples = 12 * 1152;

        private void Skip(long bytes)
        {
            var scratch = new byte[Math.Min(bytes, 64 * 1024)];
            while (bytes > 0)
            {
                int read = _stream.Read(scratch, 0, (int)Math.Min(bytes, scratch.Length));
                if (read <= 0) break;
                bytes -= read;
            }
        }

        /// <summary>Length of the decoded audio.</summary>
        public TimeSpan TotalTime
        {
            get
            {
                lock (_lock)
                {
                    if (_stream == null) return TimeSpan.Zero;
                    return TimeSpan.FromSeconds((double)_stream.Length / _stream.WaveFormat.AverageBytesPerSecond);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _stream?.Dispose();
                _stream = null;
                _file?.Dispose();
                _file = null;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>The same bytes under the standard format that an extensible format stands for.</summary>
        private sealed class StandardFormatView : IWaveProvider
        {
            private readonly IWaveProvider _source;

            public StandardFormatView(IWaveProvider source)
            {
                _source = source;
                WaveFormat = Standard(source.WaveFormat);
            }

            /// <summary>
            /// WaveFileReader gives an extensible header as WaveFormatExtraData; its extra bytes are
            /// valid bits (2), channel mask (4) and the sub-format GUID (16), whose first two bytes
            /// are the plain format tag (1 = PCM, 3 = IEEE float).
            /// </summary>
            private static WaveFormat Standard(WaveFormat format)
            {
                if (format is WaveFormatExtensible extensible)
                    return extensible.ToStandardWaveFormat();
                if (format is WaveFormatExtraData extra && extra.ExtraData != null && extra.ExtraData.Length >= 8)
                {
                    int tag = extra.ExtraData[6] | (extra.ExtraData[7] << 8);
                    if (tag == (int)WaveFormatEncoding.Pcm)
                        return new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
                    if (tag == (int)WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
                        return WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels);
                }
                return format;
            }

            public WaveFormat WaveFormat { get; }

            public int Read(byte[] buffer, int offset, int count) => _source.Read(buffer, offset, count);
        }
    }
}
