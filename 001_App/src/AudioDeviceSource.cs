using System;
using System.Collections.Generic;

/// <summary>The audio devices connected at one moment, by name.</summary>
public sealed class AudioDeviceSnapshot
{
    public List<string> PlaybackDeviceList { get; set; } = new List<string>();
    public List<string> RecordingDeviceList { get; set; } = new List<string>();
    public string DefaultSpeakers { get; set; }
    public string DefaultMicrophone { get; set; }
}

/// <summary>The connected microphones and speakers; a new snapshot comes whenever they change.</summary>
public interface AudioDeviceSource : IObservable<AudioDeviceSnapshot>
{
    List<string> MicDevList { get; }
    List<string> SpkDevList { get; }
    bool HasMic { get; }
    bool HasSpk { get; }
}
