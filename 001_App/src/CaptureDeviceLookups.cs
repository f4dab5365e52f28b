using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;

internal sealed partial class AudioCaptureManager
{
    private sealed partial class CaptureContext
    {
        /// <summary>The device to record: the first active one of the preferred IDs (the one last recorded first), or the target device.</summary>
        public MMDevice SelectDevice(TimeSpan waited)
        {
            return (preference != null) ? FindListedDevice(flow, preference, selectedId) : ResolveDevice(flow, label, Volatile.Read(ref target), waited);
        }

        /// <summary>A capture of the device: the microphone itself, or what the speakers play (loopback).</summary>
        public IDeviceCapture CreateCapture(MMDevice device)
        {
            selectedId = device.ID;
            return new AudioCapture
            {
                Device = device,
                LoopbackMode = !isCapture
            };
        }
    }

    private sealed partial class DeviceSelection
    {
        /// <summary>Sorts the target ID first (false before true).</summary>
        public bool IsNotTarget(string id)
        {
            return !string.Equals(id, targetId, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class DefaultDeviceLookup
    {
        /// <summary>Whether the ID is the device being recorded.</summary>
        public bool IsRecordedDevice(string id)
        {
            return string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the device with the ID is active.</summary>
        public bool IsActiveDevice(string id)
        {
            return AudioDeviceLocator.TryFindActiveDevice(flow, null, id) != null;
        }
    }
}

/// <summary>Device IDs to record from, in order of preference.</summary>
internal interface IStringListSource
{
    IReadOnlyList<string> GetDeviceIds(bool isCapture);
}

internal static class CandidateSelector
{
    /// <summary>
    /// The device to move to: null while the current device is among the candidates, else the first
    /// candidate (null when there is none).
    /// </summary>
    public static string SelectFirstUnlisted(string currentId, IReadOnlyList<string> candidates)
    {
        if (candidates.Any(id => string.Equals(id, currentId, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        return candidates.FirstOrDefault();
    }
}
