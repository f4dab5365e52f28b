// Stand-in for the AudioStreamer LAME wrapper, which is not served: the BladeEnc-style encoder calls
// (beInitStream, beEncodeChunk, beDeinitStream, beCloseStream) that 001 Mp3Recorder makes
// (Mp3Recorder.cs:479,499,507,535). They encode through LAME's own library (libmp3lame, lame.h)
// instead of lame_enc.dll, keeping BladeEnc's conventions: sample counts cover all channels, and
// results are 0 on success or a BE_ERR_* code.
using System;
using System.Collections.Concurrent;

namespace AudioStreamer.Mp3
{
	public static class LameNative
	{
		// BladeEnc's result codes.
		private const uint BE_ERR_SUCCESSFUL = 0;
		private const uint BE_ERR_INVALID_FORMAT = 1;
		private const uint BE_ERR_INVALID_FORMAT_PARAMETERS = 2;
		private const uint BE_ERR_NO_MORE_HANDLES = 3;
		private const uint BE_ERR_INVALID_HANDLE = 4;
		private const uint BE_ERR_BUFFER_TOO_SMALL = 5;

		private const int DefaultQuality = 5;

		// Open streams, by handle (the lame_global_flags pointer).
		private static readonly ConcurrentDictionary<IntPtr, EncoderState> Streams = new ConcurrentDictionary<IntPtr, EncoderState>();

		static LameNative()
		{
			LameLibrary.EnsureResolver();
		}

		/// <summary>
		/// Opens an encoder for the configuration. <paramref name="samples"/> receives the PCM
		/// samples (all channels together) one EncodeChunk call takes: one MP3 frame, e.g. 2304 for
		/// MPEG-1 stereo. <paramref name="bufferSize"/> receives the MP3 buffer size that holds the
		/// output of such a chunk and of DeinitStream.
		/// </summary>
		public static uint InitStream(BE_CONFIG config, ref uint samples, ref uint bufferSize, ref IntPtr handle)
		{
			if (config == null)
			{
				return BE_ERR_INVALID_FORMAT;
			}
			BE_CONFIG.LHV1 lhv1 = config.format.lhv1;
			if (!Enum.IsDefined(lhv1.nMode) || !Enum.IsDefined(lhv1.nPreset)
				|| (lhv1.bEnableVBR != 0 && !Enum.IsDefined(lhv1.nVbrMethod)))
			{
				return BE_ERR_INVALID_FORMAT_PARAMETERS;
			}
			if (lhv1.dwSampleRate == 0 || lhv1.dwSampleRate > 192000 || lhv1.dwReSampleRate > 48000)
			{
				return BE_ERR_INVALID_FORMAT_PARAMETERS;
			}
			bool mpeg1;
			if (lhv1.dwMpegVersion == BE_CONFIG.MPEG1)
			{
				mpeg1 = true;
			}
			else if (lhv1.dwMpegVersion == BE_CONFIG.MPEG2)
			{
				mpeg1 = false;
			}
			else
			{
				return BE_ERR_INVALID_FORMAT_PARAMETERS;
			}
			int channels = (lhv1.nMode == MpegMode.MONO ? 1 : 2);
			int outRate = (int)lhv1.dwReSampleRate;
			if (mpeg1)
			{
				outRate = Mpeg1Rate(outRate != 0 ? outRate : (int)lhv1.dwSampleRate);
			}

			IntPtr gfp = LameLibrary.lame_init();
			if (gfp == IntPtr.Zero)
			{
				return BE_ERR_NO_MORE_HANDLES;
			}
			bool ok = false;
			try
			{
				LameLibrary.lame_set_in_samplerate(gfp, (int)lhv1.dwSampleRate);
				LameLibrary.lame_set_out_samplerate(gfp, outRate);
				LameLibrary.lame_set_num_channels(gfp, channels);
				// MpegMode's values are lame.h's MPEG_mode values.
				LameLibrary.lame_set_mode(gfp, (int)lhv1.nMode);
				LameLibrary.lame_set_quality(gfp, Quality(lhv1));
				ApplyBitrate(gfp, lhv1);
				LameLibrary.lame_set_error_protection(gfp, lhv1.bCRC != 0 ? 1 : 0);
				LameLibrary.lame_set_copyright(gfp, lhv1.bCopyright != 0 ? 1 : 0);
				LameLibrary.lame_set_original(gfp, lhv1.bOriginal != 0 ? 1 : 0);
				LameLibrary.lame_set_extension(gfp, lhv1.bPrivate != 0 ? 1 : 0);
				LameLibrary.lame_set_strict_ISO(gfp, lhv1.bStrictIso != 0 ? 1 : 0);
				LameLibrary.lame_set_disable_reservoir(gfp, lhv1.bNoRes != 0 ? 1 : 0);
				// See BE_CONFIG.LHV1.bWriteVBRHeader: the stream goes straight to the caller's file.
				LameLibrary.lame_set_bWriteVbrTag(gfp, 0);
				LameLibrary.lame_set_write_id3tag_automatic(gfp, 0);
				if (LameLibrary.lame_init_params(gfp) < 0)
				{
					return BE_ERR_INVALID_FORMAT_PARAMETERS;
				}
				if (mpeg1 && LameLibrary.lame_get_version(gfp) != 1)
				{
					return BE_ERR_INVALID_FORMAT_PARAMETERS;
				}
				int frameSize = LameLibrary.lame_get_framesize(gfp);
				int lameChannels = LameLibrary.lame_get_num_channels(gfp);
				if (frameSize <= 0 || lameChannels != channels)
				{
					return BE_ERR_INVALID_FORMAT_PARAMETERS;
				}
				EncoderState state = new EncoderState(gfp, channels);
				if (!Streams.TryAdd(gfp, state))
				{
					return BE_ERR_NO_MORE_HANDLES;
				}
				samples = (uint)(frameSize * channels);
				// lame.h's worst case for n samples per channel is 1.25 n + 7200 bytes; the flush
				// needs 7200.
				bufferSize = (uint)(frameSize * 5 / 4 + 7200);
				handle = gfp;
				ok = true;
				return BE_ERR_SUCCESSFUL;
			}
			finally
			{
				if (!ok)
				{
					LameLibrary.lame_close(gfp);
				}
			}
		}

		/// <summary>
		/// Encodes <paramref name="samples"/> PCM samples (all channels together: interleaved
		/// left/right for stereo) from the start of <paramref name="pcm"/>. <paramref name="written"/>
		/// receives the MP3 bytes put at the start of <paramref name="mp3"/>, which may be 0.
		/// </summary>
		public static uint EncodeChunk(IntPtr handle, uint samples, short[] pcm, byte[] mp3, ref uint written)
		{
			written = 0;
			if (!Streams.TryGetValue(handle, out EncoderState state))
			{
				return BE_ERR_INVALID_HANDLE;
			}
			if (pcm == null || mp3 == null || samples > (uint)pcm.Length || samples % (uint)state.Channels != 0)
			{
				return BE_ERR_INVALID_FORMAT_PARAMETERS;
			}
			int perChannel = (int)samples / state.Channels;
			lock (state)
			{
				if (state.Closed)
				{
					return BE_ERR_INVALID_HANDLE;
				}
				int result = state.Channels == 1
					? LameLibrary.lame_encode_buffer(state.Flags, pcm, pcm, perChannel, mp3, mp3.Length)
					: LameLibrary.lame_encode_buffer_interleaved(state.Flags, pcm, perChannel, mp3, mp3.Length);
				return Result(result, ref written);
			}
		}

		/// <summary>Writes what the encoder still holds (the last frames) to <paramref name="mp3"/>.</summary>
		public static uint DeinitStream(IntPtr handle, byte[] mp3, ref uint written)
		{
			written = 0;
			if (!Streams.TryGetValue(handle, out EncoderState state))
			{
				return BE_ERR_INVALID_HANDLE;
			}
			if (mp3 == null)
			{
				return BE_ERR_INVALID_FORMAT_PARAMETERS;
			}
			lock (state)
			{
				if (state.Closed)
				{
					return BE_ERR_INVALID_HANDLE;
				}
				return Result(LameLibrary.lame_encode_flush(state.Flags, mp3, mp3.Length), ref written);
			}
		}

		/// <summary>Frees the encoder. The handle is no longer valid afterwards.</summary>
		public static uint CloseStream(IntPtr handle)
		{
			if (!Streams.TryRemove(handle, out EncoderState state))
			{
				return BE_ERR_INVALID_HANDLE;
			}
			lock (state)
			{
				state.Closed = true;
				LameLibrary.lame_close(state.Flags);
			}
			return BE_ERR_SUCCESSFUL;
		}

		private static uint Result(int lameResult, ref uint written)
		{
			if (lameResult >= 0)
			{
				written = (uint)lameResult;
				return BE_ERR_SUCCESSFUL;
			}
			// lame.h: -1 means the MP3 buffer was too small; the others are internal failures.
			return lameResult == -1 ? BE_ERR_BUFFER_TOO_SMALL : BE_ERR_INVALID_FORMAT_PARAMETERS;
		}

		/// <summary>
		/// The MPEG-1 rate (32, 44.1 or 48 kHz) for a rate: the rate itself or the one of its family
		/// (the rate doubled or quadrupled, or halved or quartered); else the lowest MPEG-1 rate
		/// above it, or 48 kHz.
		/// </summary>
		private static int Mpeg1Rate(int rate)
		{
			int[] mpeg1Rates = { 32000, 44100, 48000 };
			foreach (int candidate in mpeg1Rates)
			{
				if (candidate == rate || candidate == rate * 2 || candidate == rate * 4 || candidate * 2 == rate || candidate * 4 == rate)
				{
					return candidate;
				}
			}
			foreach (int candidate in mpeg1Rates)
			{
				if (candidate > rate)
				{
					return candidate;
				}
			}
			return 48000;
		}

		private static int Quality(BE_CONFIG.LHV1 lhv1)
		{
			int low = lhv1.nQuality & 0xFF;
			int high = (lhv1.nQuality >> 8) & 0xFF;
			if (high == (~low & 0xFF) && low <= 9)
			{
				return low;
			}
			switch (lhv1.nPreset)
			{
				case LAME_QUALITY_PRESET.LOW_QUALITY:
					return 7;
				case LAME_QUALITY_PRESET.HIGH_QUALITY:
					return 2;
				default:
					return DefaultQuality;
			}
		}

		private static void ApplyBitrate(IntPtr gfp, BE_CONFIG.LHV1 lhv1)
		{
			int kbps = (int)lhv1.dwBitrate;
			VBRMETHOD method = (lhv1.bEnableVBR != 0 ? lhv1.nVbrMethod : VBRMETHOD.VBR_METHOD_NONE);
			switch (method)
			{
				case VBRMETHOD.VBR_METHOD_NONE:
					LameLibrary.lame_set_VBR(gfp, LameLibrary.vbr_off);
					if (kbps > 0)
					{
						LameLibrary.lame_set_brate(gfp, kbps);
					}
					return;
				case VBRMETHOD.VBR_METHOD_ABR:
					LameLibrary.lame_set_VBR(gfp, LameLibrary.vbr_abr);
					if (kbps > 0)
					{
						LameLibrary.lame_set_VBR_mean_bitrate_kbps(gfp, kbps);
					}
					return;
				default:
					LameLibrary.lame_set_VBR(gfp, method == VBRMETHOD.VBR_METHOD_OLD ? LameLibrary.vbr_rh : LameLibrary.vbr_mtrh);
					LameLibrary.lame_set_VBR_q(gfp, Math.Clamp(lhv1.nVBRQuality, 0, 9));
					if (kbps > 0)
					{
						LameLibrary.lame_set_VBR_min_bitrate_kbps(gfp, kbps);
					}
					return;
			}
		}

		private sealed class EncoderState
		{
			internal readonly IntPtr Flags;
			internal readonly int Channels;
			internal bool Closed;

			internal EncoderState(IntPtr flags, int channels)
			{
				this.Flags = flags;
				this.Channels = channels;
			}
		}
	}
}
