// Stand-in for part of the NAudio package's AudioFileReader (that package can't be used here: on a
// Windows target it needs NAudio.WinForms, which is not served). This file hands one MP3 frame, as
// NAudio.Core's Mp3FileReaderBase reads it, to NLayer's MpegFrameDecoder through NLayer's IMpegFrame.
// Written from the MPEG audio frame layout, not from any NAudio or NLayer source.
using System;
using NLayer;

namespace NAudio.Wave
{
    /// <summary>
    /// One MPEG audio frame (as NAudio.Core's Mp3Frame holds it: header, optional CRC, side
    /// information and main data in RawData) seen through NLayer's IMpegFrame. ReadBits reads
    /// the bytes after the 4-byte header and the CRC, most significant bit first.
    /// </summary>
    internal sealed class Mp3FrameAdapter : IMpegFrame
    {
        private const int HeaderBits = 32;

        private byte[] _data;
        private int _length;
        private readonly Mp3Frame _frame;
        /// <summary>Bit position in _data of the next ReadBits.</summary>
        private int _bitPosition;

        public Mp3FrameAdapter(Mp3Frame frame)
        {
            _frame = frame ?? throw new ArgumentNullException(nameof(frame));
            _data = frame.RawData;
            // RawData is the whole frame; a frame cut short at the end of the file is shorter
            // than FrameLength and reads zeros past its end.
            _length = Math.Min(_data.Length, frame.FrameLength > 0 ? frame.FrameLength : _data.Length);
            Reset();
        }

        /// <summary>
        /// The frame with <paramref name="prefix"/> put in front of its main data and
        /// main_data_begin set to 0, so the decoder takes its main data from that prefix instead
        /// of from earlier frames.
        /// </summary>
        public Mp3FrameAdapter(Mp3Frame frame, byte[] prefix) : this(frame)
        {
            int mainStart = MainDataStart;
            var data = new byte[_length + prefix.Length];
            Array.Copy(_data, 0, data, 0, mainStart);
            Array.Copy(prefix, 0, data, mainStart, prefix.Length);
            Array.Copy(_data, mainStart, data, mainStart + prefix.Length, _length - mainStart);
            int bit = SideInfoStart * 8;
            for (int i = bit; i < bit + MainDataBeginBits; i++)
                data[i >> 3] &= (byte)~(0x80 >> (i & 7));
            _data = data;
            _length = data.Length;
        }

        private int SideInfoStart => HasCrc ? 6 : 4;

        private bool Mpeg1 => Version == NLayer.MpegVersion.Version1;

        private int MainDataBeginBits => Mpeg1 ? 9 : 8;

        /// <summary>Side information bytes of a Layer III frame.</summary>
        private int SideInfoLength => ChannelMode == NLayer.MpegChannelMode.Mono ? (Mpeg1 ? 17 : 9) : (Mpeg1 ? 32 : 17);

        /// <summary>Offset in the frame of the Layer III main data (after header, CRC and side information).</summary>
        private int MainDataStart => Math.Min(_length, SideInfoStart + SideInfoLength);

        /// <summary>Bytes of Layer III main data this frame carries (its own share and what later frames take from it).</summary>
        public int MainDataLength => _length - MainDataStart;

        /// <summary>
        /// Layer III main_data_begin: how many bytes back in the earlier frames' main data this
        /// frame's main data starts (0 for Layer I and II, which keep no bit reservoir).
        /// </summary>
        public int MainDataBegin
        {
            get
            {
                if (Layer != NLayer.MpegLayer.LayerIII) return 0;
                int bit = SideInfoStart * 8, value = 0;
                for (int i = bit; i < bit + MainDataBeginBits; i++)
                    value = (value << 1) | (((i >> 3) < _length ? _data[i >> 3] >> (7 - (i & 7)) : 0) & 1);
                return value;
            }
        }

        // MPEG audio header: byte 1 = sync (low 3 bits), version (2), layer (2), protection (1);
        // byte 2 = bitrate index (4), sample rate index (2), padding (1), private (1);
        // byte 3 = channel mode (2), mode extension (2), copyright (1), original (1), emphasis (2).
        private int HeaderByte(int index) => _data.Length > index ? _data[index] : 0;

        /// <summary>
        /// The frame's sample rate, except that 16 kHz (MPEG-2) is given as 11025 Hz: NLayer 1.14
        /// picks its scale factor band tables by this value, and its 16 kHz choice decodes
        /// wrongly while the one it takes for 11025 Hz is right for 16 kHz (checked against
        /// Debian's sox decode: about 1 dB SNR as 16000, 112-120 dB as 11025, for CBR 8-128 kbit/s,
        /// VBR, mono, stereo and joint stereo with transients). Only NLayer reads this value; the
        /// output format keeps the real rate.
        /// </summary>
        public int SampleRate => _frame.SampleRate == 16000 ? 11025 : _frame.SampleRate;

        public int SampleRateIndex => (HeaderByte(2) >> 2) & 0x3;

        public int FrameLength => _length;

        public int BitRate => _frame.BitRate;

        public NLayer.MpegVersion Version
        {
            get
            {
                switch ((HeaderByte(1) >> 3) & 0x3)
                {
                    case 0: return NLayer.MpegVersion.Version25;
                    case 2: return NLayer.MpegVersion.Version2;
                    case 3: return NLayer.MpegVersion.Version1;
                    default: return NLayer.MpegVersion.Unknown;
                }
            }
        }

        public NLayer.MpegLayer Layer
        {
            get
            {
                switch ((HeaderByte(1) >> 1) & 0x3)
                {
                    case 1: return NLayer.MpegLayer.LayerIII;
                    case 2: return NLayer.MpegLayer.LayerII;
                    case 3: return NLayer.MpegLayer.LayerI;
                    default: return NLayer.MpegLayer.Unknown;
                }
            }
        }

        public NLayer.MpegChannelMode ChannelMode => (NLayer.MpegChannelMode)((HeaderByte(3) >> 6) & 0x3);

        public int ChannelModeExtension => (HeaderByte(3) >> 4) & 0x3;

        public int SampleCount => _frame.SampleCount;

        public int BitRateIndex => (HeaderByte(2) >> 4) & 0xF;

        public bool IsCopyrighted => ((HeaderByte(3) >> 3) & 0x1) != 0;

        /// <summary>The protection bit is 0 when a 16-bit CRC follows the header.</summary>
        public bool HasCrc => (HeaderByte(1) & 0x1) == 0;

        /// <summary>The CRC is not checked: a damaged frame decodes as it is.</summary>
        public bool IsCorrupted => false;

        public void Reset()
        {
            // Reading starts after the header and, when there is one, after the 16-bit CRC: the
            // decoder's first read is the side information.
            _bitPosition = HasCrc ? HeaderBits + 16 : HeaderBits;
        }

        public int ReadBits(int bitCount)
        {
            if (bitCount < 0 || bitCount > 32)
                throw new ArgumentOutOfRangeException(nameof(bitCount));
            int limit = _length * 8;
            long value = 0;
            for (int i = 0; i < bitCount; i++)
            {
                int bit = 0;
                if (_bitPosition < limit)
                    bit = (_data[_bitPosition >> 3] >> (7 - (_bitPosition & 7))) & 1;
                value = (value << 1) | (uint)bit;
                _bitPosition++;
            }
            return (int)value;
        }
    }
}
