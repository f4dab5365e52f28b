using System;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

/// <summary>Tells its subscribers of every change of the audio endpoints (added, removed, state, default, property).</summary>
internal sealed class DeviceChangeNotifier : IMMNotificationClient
{
    private event EventHandler Changed;

    public void Subscribe(EventHandler handler)
    {
        Changed += handler;
    }

    private void Raise()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
    {
        Raise();
    }

    public void OnDeviceAdded(string pwstrDeviceId)
    {
        Raise();
    }

    public void OnDeviceRemoved(string deviceId)
    {
        Raise();
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        Raise();
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        Raise();
    }
}

/// <summary>The active audio endpoints, described for a bug report.</summary>
internal static class AudioDeviceList
{
    public static string DescribeRenderDevices()
    {
        return Describe(DataFlow.Render);
    }

    public static string DescribeCaptureDevices()
    {
        return Describe(DataFlow.Capture);
    }

    private static string Describe(DataFlow flow)
    {
        StringBuilder builder = new StringBuilder();
        foreach (MMDevice device in new MMDeviceEnumerator().EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            builder.AppendLine(flow + ": " + device.FriendlyName + " (" + device.ID + ")");
        }
        return builder.ToString();
    }
}
