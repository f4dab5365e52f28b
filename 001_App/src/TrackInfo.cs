using System;

public struct TrackInfo
{
    public DateTime Timestamp;
    public string Label;
    public string Detail;
    public bool IsMicMuted;
    public bool IsPaused;
    public bool IsLocked;
    public long Offset;
    public long Length;
    public float Volume;
    public float Gain;
    public bool IsReady;
    public bool IsHidden;
    public bool IsSelected;
    public string Notes;

    public override string ToString()
    {
        // The format indexes do not follow field order: {3} is IsMicMuted, {4} IsPaused, {5}
        // IsReady, {6} IsSelected, and {3} prints after {4}.
        return string.Format("[{0}] {1}: '{2}' | AnyMic={4}, ActiveMic={3} | MatchedStrict={6}, SteamOverlap={5}", new object[] { Timestamp.ToString(), Label, Detail, IsMicMuted, IsPaused, IsReady, IsSelected });
    }
}
