// Stand-in for the AudioStreamer LAME wrapper, which is not served: the BladeEnc-style encoder
// configuration that 001 Mp3Recorder.InitEncoder fills in (Mp3Recorder.cs:515-532) and hands to
// LameNative.InitStream, which applies it through libmp3lame (lame.h). Only the LHV1 fields the
// caller sets are here.
using System;

namespace AudioStreamer.Mp3
{
	/// <summary>Encoder configuration: the LHV1 ("LAME header version 1") set of BladeEnc's BE_CONFIG.</summary>
	public sealed class BE_CONFIG
	{
		/// <summary>BladeEnc's MPEG version values for dwMpegVersion.</summary>
		internal const uint MPEG1 = 1;
		internal const uint MPEG2 = 0;

		public Format format;

		/// <summary>
		/// Fills lhv1 with defaults for the given 16-bit PCM input: its sample rate, no resampling,
		/// MONO for one channel and JOINT_STEREO for two, 128 kbit/s CBR, MPEG-1, no preset, quality
		/// left to the preset, no VBR.
		/// </summary>
		public BE_CONFIG(WaveFormatHeader format)
		{
			if (format == null)
			{
				throw new ArgumentNullException(nameof(format));
			}
			if (format.wBitsPerSample != 16)
			{
				throw new ArgumentException("The encoder takes 16-bit PCM.", nameof(format));
			}
			this.format.lhv1.dwSampleRate = (uint)format.nSamplesPerSec;
			this.format.lhv1.dwReSampleRate = 0;
			this.format.lhv1.nMode = (format.nChannels == 1 ? MpegMode.MONO : MpegMode.JOINT_STEREO);
			this.format.lhv1.dwBitrate = 128;
			this.format.lhv1.dwMpegVersion = MPEG1;
			this.format.lhv1.nPreset = LAME_QUALITY_PRESET.NOPRESET;
			this.format.lhv1.nVbrMethod = VBRMETHOD.VBR_METHOD_NONE;
			this.format.lhv1.nQuality = 0;
			this.format.lhv1.nVBRQuality = 4;
		}

		/// <summary>BladeEnc's format union; only its LHV1 member is used.</summary>
		public struct Format
		{
			public LHV1 lhv1;
		}

		/// <summary>The LHV1 fields. Flags (the b* fields) are 0 for off and anything else for on.</summary>
		public struct LHV1
		{
			/// <summary>Sample rate of the PCM given to EncodeChunk, in Hz.</summary>
			public uint dwSampleRate;

			/// <summary>Sample rate of the MP3, in Hz; 0 lets the encoder choose (see dwMpegVersion).</summary>
			public uint dwReSampleRate;

			/// <summary>Channel mode. MONO means the PCM is mono; any other mode means interleaved stereo PCM.</summary>
			public MpegMode nMode;

			/// <summary>CBR bitrate in kbit/s (the minimum bitrate with VBR, the mean with ABR); 0 for LAME's default.</summary>
			public uint dwBitrate;

			public LAME_QUALITY_PRESET nPreset;

			/// <summary>
			/// 1 (MPEG-1): the MP3 is MPEG-1 at 32, 44.1 or 48 kHz; another rate is moved within its
			/// family (8/16 kHz and 64 kHz to 32 kHz, 11.025/22.05 kHz and 88.2 kHz to 44.1 kHz,
			/// 12/24 kHz and 96 kHz to 48 kHz), or else up to the next of the three (48 kHz at most).
			/// 0 (MPEG-2): LAME may also use the MPEG-2 and 2.5 rates. Other values are refused.
			/// </summary>
			public uint dwMpegVersion;

			/// <summary>The private bit of the frame headers.</summary>
			public int bPrivate;

			/// <summary>CRC error protection.</summary>
			public int bCRC;

			public int bCopyright;

			public int bOriginal;

			/// <summary>
			/// BladeEnc reserves a frame here for a Xing/Info header that beWriteVBRHeader fills in once
			/// the file is closed. The caller never does that, and writes the stream straight to its
			/// file, so no such frame is reserved: an empty one would give decoders a wrong length.
			/// </summary>
			public int bWriteVBRHeader;

			public int bEnableVBR;

			/// <summary>VBR quality, 0 (best) to 9.</summary>
			public int nVBRQuality;

			public VBRMETHOD nVbrMethod;

			/// <summary>Disables the bit reservoir.</summary>
			public int bNoRes;

			public int bStrictIso;

			/// <summary>
			/// Encoder quality, 0 (best, slowest) to 9, in the low byte; BladeEnc takes it only if the
			/// high byte is the complement of the low byte (e.g. 0xFD02 for 2). Otherwise the preset
			/// decides (5 for NOPRESET and NORMAL_QUALITY).
			/// </summary>
			public ushort nQuality;
		}
	}
}
