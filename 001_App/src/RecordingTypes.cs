/// <summary>The recordings library: the recordings keyed by path, an event at the end of each scan, and the start.</summary>
public interface INotifier
{
    DynamicData.IObservableCache<RecordingItem, string> Recordings { get; }

    void Subscribe(System.EventHandler handler);

    /// <summary>Starts watching the recordings folder the settings name.</summary>
    void __n20df37c91ce35de4c8cb1461();
}

/// <summary>One recording as the list shows it.</summary>
public sealed class RecordingItem
{
    public int baf;
    public string bag;
    public string bah;
    public string bai;
    public System.DateTime baj;
    public string bak;
    public System.TimeSpan bal;
    public string bam;
    /// <summary>Writes the recording's id to its file's track tag.</summary>
    public System.Action ban;
    /// <summary>Saves a comment to the recording's row.</summary>
    public System.Action<string> bao;

    public string Title => bag;
    public string App => bah;
    public string Path => bai;
    public System.DateTime DateTimeOfCall => baj;
    public string DateStr => bak;
    public System.TimeSpan Length => bal;
    public string Comment => bam;
}

internal sealed partial class RecordingLibrary
{
    public DynamicData.IObservableCache<RecordingItem, string> Recordings => this.Items();

    public void __n20df37c91ce35de4c8cb1461() => this.Start();

    private sealed partial class Selectors
    {
        public string bkh(RecordingItem item) => item.bai;

        /// <summary>The files the recorder writes.</summary>
        public bool bkh(System.IO.FileInfo file) => string.Equals(file.Extension, ".mp3", System.StringComparison.OrdinalIgnoreCase);
    }

    private sealed partial class FileState
    {
        public bool bkq(EvtaTec.Data.Model.Recording recording) => recording.Path == this.file.FullName;
    }

    private sealed partial class ItemState
    {
        public void bld() => this.owner.WriteTrackNumber(this.recording);

        public void bld(string comment) => this.owner.SetComment(this.recording.Id, comment);
    }
}
