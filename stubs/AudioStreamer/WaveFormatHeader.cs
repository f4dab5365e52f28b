// Stand-in for the AudioStreamer LAME wrapper, which is not served: the PCM format header that
// BE_CONFIG's constructor takes (001 Mp3Recorder.cs:515). It has the WAVEFORMATEX layout, and is a
// class so that a P/Invoke taking it by value (such as winmm's waveOutOpen, WaveOutNative in 001
// SessionTrackerAndHelpers.cs) passes a pointer to it.
using System;
using System.Runtime.InteropServices;

namespace AudioStreamer.Mp3
{
	/// <summary>Uncompressed PCM format: WAVE_FORMAT_PCM with the given rate, sample size and channel count.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public sealed class WaveFormatHeader
	{
		private const short WaveFormatPcm = 1;

		internal short wFormatTag;
		internal short nChannels;
		internal int nSamplesPerSec;
		internal int nAvgBytesPerSec;
		internal short nBlockAlign;
		internal short wBitsPerSample;
		internal short cbSize;

		public WaveFormatHeader(int rate, int bits, int channels)
		{
			if (rate <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(rate), rate, "The sample rate must be positive.");
			}
			if (bits != 8 && bits != 16 && bits != 24 && bits != 32)
			{
				throw new ArgumentOutOfRangeException(nameof(bits), bits, "PCM samples are 8, 16, 24 or 32 bits.");
			}
			if (channels < 1 || channels > 2)
			{
				throw new ArgumentOutOfRangeException(nameof(channels), channels, "Only mono and stereo are supported.");
			}
			this.wFormatTag = WaveFormatPcm;
			this.nChannels = (short)channels;
			this.nSamplesPerSec = rate;
			this.wBitsPerSample = (short)bits;
			this.nBlockAlign = (short)(channels * bits / 8);
			this.nAvgBytesPerSec = rate * this.nBlockAlign;
			this.cbSize = 0;
		}
	}
}
