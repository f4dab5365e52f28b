// Stand-in for the AudioStreamer LAME wrapper, which is not served: the BladeEnc-style enums that
// BE_CONFIG.format.lhv1 holds (001 Mp3Recorder.cs:369,519,527,530). The values are those of the
// BladeEnc LAME DLL interface (BE_MP3_MODE_*, LQP_*, VBR_METHOD_*); only the ones this stand-in
// can honour through libmp3lame are listed.
namespace AudioStreamer.Mp3
{
	/// <summary>Channel mode of the MP3 stream. MONO also means the PCM given to the encoder is mono.</summary>
	public enum MpegMode
	{
		STEREO = 0,
		JOINT_STEREO = 1,
		MONO = 3,
	}

	/// <summary>Quality preset. The quality presets give the encoder quality used when nQuality is not set.</summary>
	public enum LAME_QUALITY_PRESET
	{
		NOPRESET = -1,
		NORMAL_QUALITY = 0,
		LOW_QUALITY = 1,
		HIGH_QUALITY = 2,
	}

	/// <summary>VBR method, used only when bEnableVBR is set.</summary>
	public enum VBRMETHOD
	{
		VBR_METHOD_NONE = -1,
		VBR_METHOD_DEFAULT = 0,
		VBR_METHOD_OLD = 1,
		VBR_METHOD_NEW = 2,
		VBR_METHOD_MTRH = 3,
		VBR_METHOD_ABR = 4,
	}
}
