using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dmo;

// What EchoCancelerDevice (SessionTrackerAndHelpers.cs) calls that NAudio 2.2.1 keeps internal
// or lacks: the COM interfaces of the Voice Capture DSP, the DSP itself, its property keys and the
// PropVariant setters. Windows only.

/// <summary>The DMO interface (mediaobj.h), as far as the echo canceller uses it.</summary>
[ComImport]
[Guid("d8ad0f58-5494-4102-97c5-ec798e59bcf4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMediaObject
{
    [PreserveSig]
    int GetStreamCount(out int inputStreams, out int outputStreams);

    [PreserveSig]
    int GetInputStreamInfo(int inputStreamIndex, out int flags);

    [PreserveSig]
    int GetOutputStreamInfo(int outputStreamIndex, out int flags);

    [PreserveSig]
    int GetInputType(int inputStreamIndex, int typeIndex, out DmoMediaType mediaType);

    [PreserveSig]
    int GetOutputType(int outputStreamIndex, int typeIndex, out DmoMediaType mediaType);

    [PreserveSig]
    int SetInputType(int inputStreamIndex, [In] ref DmoMediaType mediaType, int flags);

    [PreserveSig]
    int SetOutputType(int outputStreamIndex, [In] ref DmoMediaType mediaType, int flags);

    [PreserveSig]
    int GetInputCurrentType(int inputStreamIndex, out DmoMediaType mediaType);

    [PreserveSig]
    int GetOutputCurrentType(int outputStreamIndex, out DmoMediaType mediaType);

    [PreserveSig]
    int GetInputSizeInfo(int inputStreamIndex, out int size, out int maxLookahead, out int alignment);

    [PreserveSig]
    int GetOutputSizeInfo(int outputStreamIndex, out int size, out int alignment);

    [PreserveSig]
    int GetInputMaxLatency(int inputStreamIndex, out long maxLatency);

    [PreserveSig]
    int SetInputMaxLatency(int inputStreamIndex, long maxLatency);

    [PreserveSig]
    int Flush();

    [PreserveSig]
    int Discontinuity(int inputStreamIndex);

    [PreserveSig]
    int AllocateStreamingResources();

    [PreserveSig]
    int FreeStreamingResources();

    [PreserveSig]
    int GetInputStatus(int inputStreamIndex, out int flags);

    [PreserveSig]
    int ProcessInput(int inputStreamIndex, [In] IMediaBuffer mediaBuffer, int flags, long timestamp, long duration);

    [PreserveSig]
    int ProcessOutput(DmoProcessOutputFlags flags, int outputBufferCount, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] DmoOutputDataBuffer[] outputBuffers, out int statusReserved);
}

/// <summary>The property store interface (propsys.h), as far as the echo canceller uses it.</summary>
[ComImport]
[Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPropertyStore
{
    [PreserveSig]
    int GetCount(out int propertyCount);

    [PreserveSig]
    int GetAt(int property, out PropertyKey key);

    [PreserveSig]
    int GetValue(ref PropertyKey key, out PropVariant value);

    [PreserveSig]
    int SetValue(ref PropertyKey key, ref PropVariant value);
}

/// <summary>The Voice Capture DSP (CLSID_CWMAudioAEC): echo cancellation over a microphone and speakers pair.</summary>
[ComImport]
[Guid("745057c7-f353-4f2d-a7ee-58434477730e")]
internal class PropertyMediaObject
{
}

/// <summary>The Voice Capture DSP's properties (MFPKEY_WMAAECMA_*, wmcodecdsp.h).</summary>
internal static class PropertyKeys
{
    private static readonly Guid Aec = new Guid("6f52c567-0360-4bd2-9617-ccbf1421c939");

    /// <summary>SYSTEM_MODE (VT_I4, an AecSystemMode).</summary>
    public static readonly PropertyKey SystemMode = new PropertyKey(Aec, 2);

    /// <summary>DMO_SOURCE_MODE (VT_BOOL): the DSP captures the devices itself (the default).</summary>
    public static readonly PropertyKey SourceMode = new PropertyKey(Aec, 3);

    /// <summary>DEVICE_INDEXES (VT_I4): the capture device's index in the low word, the render device's in the high word.</summary>
    public static readonly PropertyKey DeviceIndexes = new PropertyKey(Aec, 4);

    /// <summary>FEATURE_MODE (VT_BOOL): the FEATR_* properties apply.</summary>
    public static readonly PropertyKey FeatureMode = new PropertyKey(Aec, 5);

    /// <summary>FEATR_NS (VT_I4): noise suppression, 0 or 1.</summary>
    public static readonly PropertyKey NoiseSuppression = new PropertyKey(Aec, 8);

    /// <summary>FEATR_AGC (VT_BOOL): automatic gain control.</summary>
    public static readonly PropertyKey GainControl = new PropertyKey(Aec, 9);

    /// <summary>FEATR_AES (VT_I4): echo suppression passes, 0 to 2.</summary>
    public static readonly PropertyKey EchoSuppression = new PropertyKey(Aec, 10);
}

/// <summary>The Voice Capture DSP's processing mode (AEC_SYSTEM_MODE).</summary>
internal enum AecSystemMode
{
    SingleChannelAec = 0,
    AdaptiveArrayOnly = 1,
    OptibeamArrayOnly = 2,
    AdaptiveArrayAndAec = 3,
    OptibeamArrayAndAec = 4,
    SingleChannelNsAgc = 5,
    ModeNotSet = 6,
}

/// <summary>The PropVariant setters the echo canceller calls, which NAudio's PropVariant lacks.</summary>
internal static class PropVariantSetters
{
    extension(PropVariant)
    {
        public static PropVariant FromInt(int value)
        {
            return new PropVariant { vt = (short)VarEnum.VT_I4, intVal = value };
        }

        public static PropVariant FromBool(bool value)
        {
            return new PropVariant { vt = (short)VarEnum.VT_BOOL, boolVal = (short)(value ? -1 : 0) };
        }
    }
}

/// <summary>The media type calls of msdmo.dll that NAudio keeps internal.</summary>
internal static class DmoInterop
{
    [DllImport("msdmo.dll")]
    public static extern int MoInitMediaType(ref DmoMediaType mediaType, int formatBlockBytes);

    [DllImport("msdmo.dll")]
    public static extern int MoFreeMediaType(ref DmoMediaType mediaType);
}
