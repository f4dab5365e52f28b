/// <summary>Hands out the current connection state (HandlerFactory).</summary>
internal interface IConnectionSource
{
    IConnectionState GetState();
}

/// <summary>The state one recording session is in.</summary>
internal interface IConnectionState
{
}

/// <summary>Turns the settings into what a session is built from.</summary>
internal interface IMapper
{
    object Map(AppSettings settings);
}

/// <summary>Where a session reports to.</summary>
internal interface IMessageSink
{
}

/// <summary>A recording session made from the mapped settings.</summary>
internal sealed class RecordingSession : IConnectionState
{
    private readonly object _mapped;
    private readonly IValueObservable _settings;
    private readonly IMessageSink _sink;

    public RecordingSession(object mapped, IValueObservable settings, IMessageSink sink)
    {
        _mapped = mapped;
        _settings = settings;
        _sink = sink;
    }
}

/// <summary>Where a text slot's audio comes from.</summary>
internal sealed class AudioDeviceInfo
{
    public AudioDeviceInfo(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public override string ToString() => Name ?? "";
}

/// <summary>One test of a rule set.</summary>
internal sealed class Condition
{
}
