using AudioStreamer.Mp3;

/// <summary>
/// How a call is recorded and encoded. Mp3Recorder.InitEncoder copies the members into the LAME
/// encoder's BE_CONFIG (lhv1); each member's field is told below. For an MPEG-1 MP3: MpegVersion 1,
/// SampleRate 0 (the encoder's choice: 32 kHz for the recorder's 16 kHz input) or 32000, 44100 or
/// 48000, and a Bitrate in kbit/s.
/// </summary>
internal sealed class EncoderSettings
{
    /// <summary>lhv1.dwBitrate: the bitrate in kbit/s (CBR; the minimum with VBR); 0 for LAME's default.</summary>
    public int Bitrate { get; set; }

    /// <summary>lhv1.dwReSampleRate: the MP3's sample rate in Hz; 0 lets the encoder choose.</summary>
    public int SampleRate { get; set; }

    /// <summary>lhv1.dwMpegVersion: the MPEG version, 1 for MPEG-1 (0 for MPEG-2).</summary>
    public int MpegVersion { get; set; } = 1;

    /// <summary>lhv1.nMode: MONO records the microphone and the speakers mixed; any other mode in stereo, the microphone left and the speakers right.</summary>
    public MpegMode Mode { get; set; }

    /// <summary>lhv1.nPreset.</summary>
    public LAME_QUALITY_PRESET Preset { get; set; } = LAME_QUALITY_PRESET.NOPRESET;

    /// <summary>lhv1.nQuality: the encoder quality word (0 leaves it to the preset).</summary>
    public int Quality { get; set; }

    /// <summary>lhv1.nVBRQuality: the VBR quality, 0 (best) to 9.</summary>
    public int VbrQuality { get; set; }

    /// <summary>lhv1.bEnableVBR: encode with VbrMode.</summary>
    public bool EnableVbr { get; set; }

    /// <summary>lhv1.nVbrMethod, used with EnableVbr.</summary>
    public VBRMETHOD VbrMode { get; set; } = VBRMETHOD.VBR_METHOD_NONE;

    /// <summary>lhv1.bCRC: CRC error protection.</summary>
    public bool Crc { get; set; }

    /// <summary>lhv1.bCopyright.</summary>
    public bool CopyrightFlag { get; set; }

    /// <summary>lhv1.bOriginal.</summary>
    public bool OriginalFlag { get; set; }

    /// <summary>lhv1.bPrivate: the frames' private bit.</summary>
    public bool PrivateFlag { get; set; }

    /// <summary>lhv1.bNoRes: no bit reservoir.</summary>
    public bool NoBitReservoir { get; set; }

    /// <summary>lhv1.bStrictIso.</summary>
    public bool StrictIso { get; set; }

    /// <summary>lhv1.bWriteVBRHeader.</summary>
    public bool WriteVbrHeader { get; set; }

    /// <summary>Also writes each side, as it is read, to its own WAV file beside the MP3.</summary>
    public bool WriteWaveCopies { get; set; }

    /// <summary>Either this or NoiseShaping records the microphone through the echo canceller (EchoCancelledCapture).</summary>
    public bool HighQualityResample { get; set; }

    /// <summary>Either this or HighQualityResample records the microphone through the echo canceller (EchoCancelledCapture).</summary>
    public bool NoiseShaping { get; set; }
}

/// <summary>The state of AudioCaptureManager's recording.</summary>
internal enum RecordingState
{
    /// <summary>Stopped, or failed to start: a lost combined capture is not replaced.</summary>
    Stopped = 0,

    /// <summary>Recording.</summary>
    Recording = 1,

    /// <summary>Paused.</summary>
    Paused = 2,
}

/// <summary>Records a call: the microphone and the speakers into one MP3 (AudioCaptureManager).</summary>
internal interface AudioEncoder
{
    /// <summary>
    /// Starts recording the devices (named, or by ID when one is given) into the MP3 at path. The
    /// report's IsCleared tells that it started; IsRevoked and IsBlocked that the microphone or the
    /// speakers failed, and message says what happened.
    /// </summary>
    /// <param name="names">Device IDs to prefer, in order, instead of the named devices; null for the named ones.</param>
    ActivationReport StartCapture(string captureName, string renderName, string captureId, string renderId, string path, bool resume = false, IStringListSource names = null);

    /// <summary>Stops recording and closes the file.</summary>
    void Shutdown();

    /// <summary>Stops the devices and the clock until Resume: the paused time is left out of the file.</summary>
    void Pause();

    void Resume();

    /// <summary>Mutes the microphone (its time is kept as silence).</summary>
    bool IsPaused { get; set; }

    /// <summary>Mutes the microphone too, independently of IsPaused.</summary>
    bool IsSuspended { get; set; }

    /// <summary>The microphone's peak level (0 to 1) since the last call.</summary>
    float GetCaptureVolume();

    /// <summary>The speakers' peak level (0 to 1) since the last call.</summary>
    float GetRenderVolume();
}
