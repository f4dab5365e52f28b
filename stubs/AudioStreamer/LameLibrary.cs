// Stand-in for the AudioStreamer LAME wrapper, which is not served: the lame.h calls of LAME's own
// library (libmp3lame) that LameNative makes. The library is found as libmp3lame.so.0 (Debian
// libmp3lame0) on Linux and as libmp3lame.dll, mp3lame.dll or libmp3lame-0.dll beside the program
// or on the search path on Windows.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AudioStreamer.Mp3
{
	internal static class LameLibrary
	{
		private const string Name = "mp3lame";

		// lame.h's vbr_mode.
		internal const int vbr_off = 0;
		internal const int vbr_rh = 2;
		internal const int vbr_abr = 3;
		internal const int vbr_mtrh = 4;

		private static readonly string[] Candidates = OperatingSystem.IsWindows()
			? new[] { "libmp3lame", "mp3lame", "libmp3lame-0" }
			: OperatingSystem.IsMacOS()
				? new[] { "libmp3lame.0.dylib", "libmp3lame.dylib" }
				: new[] { "libmp3lame.so.0", "libmp3lame.so" };

		static LameLibrary()
		{
			NativeLibrary.SetDllImportResolver(typeof(LameLibrary).Assembly, Resolve);
		}

		/// <summary>Runs the static constructor, so the resolver is in place before the first call.</summary>
		internal static void EnsureResolver()
		{
		}

		private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
		{
			if (libraryName != Name)
			{
				return IntPtr.Zero;
			}
			foreach (string candidate in Candidates)
			{
				if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out IntPtr handle))
				{
					return handle;
				}
			}
			throw new DllNotFoundException("LAME's library (libmp3lame) was not found; tried " + string.Join(", ", Candidates)
				+ ". On Debian it is the libmp3lame0 package.");
		}

		[DllImport(Name)]
		internal static extern IntPtr lame_init();

		[DllImport(Name)]
		internal static extern int lame_close(IntPtr gfp);

		[DllImport(Name)]
		internal static extern int lame_set_in_samplerate(IntPtr gfp, int rate);

		[DllImport(Name)]
		internal static extern int lame_set_out_samplerate(IntPtr gfp, int rate);

		[DllImport(Name)]
		internal static extern int lame_set_num_channels(IntPtr gfp, int channels);

		[DllImport(Name)]
		internal static extern int lame_set_mode(IntPtr gfp, int mode);

		[DllImport(Name)]
		internal static extern int lame_set_brate(IntPtr gfp, int kbps);

		[DllImport(Name)]
		internal static extern int lame_set_quality(IntPtr gfp, int quality);

		[DllImport(Name)]
		internal static extern int lame_set_VBR(IntPtr gfp, int mode);

		[DllImport(Name)]
		internal static extern int lame_set_VBR_q(IntPtr gfp, int quality);

		[DllImport(Name)]
		internal static extern int lame_set_VBR_mean_bitrate_kbps(IntPtr gfp, int kbps);

		[DllImport(Name)]
		internal static extern int lame_set_VBR_min_bitrate_kbps(IntPtr gfp, int kbps);

		[DllImport(Name)]
		internal static extern int lame_set_error_protection(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_set_copyright(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_set_original(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_set_extension(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_set_strict_ISO(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_set_disable_reservoir(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_set_bWriteVbrTag(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern void lame_set_write_id3tag_automatic(IntPtr gfp, int on);

		[DllImport(Name)]
		internal static extern int lame_init_params(IntPtr gfp);

		[DllImport(Name)]
		internal static extern int lame_get_framesize(IntPtr gfp);

		[DllImport(Name)]
		internal static extern int lame_get_num_channels(IntPtr gfp);

		[DllImport(Name)]
		internal static extern int lame_get_out_samplerate(IntPtr gfp);

		// 0 = MPEG-2, 1 = MPEG-1, 2 = MPEG-2.5.
		[DllImport(Name)]
		internal static extern int lame_get_version(IntPtr gfp);

		[DllImport(Name)]
		internal static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samplesPerChannel, byte[] mp3, int mp3Size);

		[DllImport(Name)]
		internal static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samplesPerChannel, byte[] mp3, int mp3Size);

		[DllImport(Name)]
		internal static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3Size);
	}
}
