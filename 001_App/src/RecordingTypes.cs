/// <summary>The recordings library: the recordings keyed by path, an event at the end of each scan, and the start.</summary>
public interface IRecordingLibrary
{
    DynamicData.IObservableCache<RecordingItem, string> Recordings { get; }

    void Subscribe(System.EventHandler handler);

    /// <summary>Starts watching the recordings folder the settings name.</summary>
    void Start();
}

/// <summary>One recording as the list shows it.</summary>
public sealed class RecordingItem
{
    public int id;
    public string title;
    public string app;
    public string path;
    public System.DateTime dateTimeOfCall;
    public string dateStr;
    public System.TimeSpan length;
    public string comment;
    /// <summary>Writes the recording's id to its file's track tag.</summary>
    public System.Action writeTrackNumber;
    /// <summary>Saves a comment to the recording's row.</summary>
    public System.Action<string> saveComment;

    public string Title => title;
    public string App => app;
    public string Path => path;
    public System.DateTime DateTimeOfCall => dateTimeOfCall;
    public string DateStr => dateStr;
    public System.TimeSpan Length => length;
    public string Comment => comment;
}

internal sealed partial class RecordingLibrary
{
    public DynamicData.IObservableCache<RecordingItem, string> Recordings => this.Items();

    private sealed partial class Selectors
    {
        public string GetPath(RecordingItem item) => item.path;

        /// <summary>The files the recorder writes.</summary>
        public bool IsRecordingFile(System.IO.FileInfo file) => string.Equals(file.Extension, ".mp3", System.StringComparison.OrdinalIgnoreCase);
    }

    private sealed partial class FileState
    {
        public bool IsOfFile(EvtaTec.Data.Model.Recording recording) => recording.Path == this.file.FullName;
    }

    private sealed partial class ItemState
    {
        public void WriteTrackNumber() => this.owner.WriteTrackNumber(this.recording);

        public void SaveComment(string comment) => this.owner.SetComment(this.recording.Id, comment);
    }
}
