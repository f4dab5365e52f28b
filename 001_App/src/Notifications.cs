using System;
using System.ComponentModel;
using System.Threading;
using DynamicData;

/// <summary>How a notification card looks; the name is the card's style key.</summary>
public enum NotificationLevel
{
    Info,
    Warning,
    Error,
    Success,
    Progress,
}

/// <summary>A notification card posted to the notification centre.</summary>
public class InAppClientNotification
{
    private static int _lastId;

    /// <summary>Unique, known as soon as the entry is made.</summary>
    public int Id { get; } = Interlocked.Increment(ref _lastId);
    public string Title { get; set; }
    public virtual string Text { get; set; }
    /// <summary>An address the card's link opens; empty for none.</summary>
    public string Link { get; set; }
    public bool Warning { get; set; }
}

/// <summary>A card with a severity, progress, an action and an end of its own.</summary>
public class InAppAdvancedNotification : InAppClientNotification, INotifyPropertyChanged
{
    private string _text;
    private int? _progress;
    private string _progressText;

    public event PropertyChangedEventHandler PropertyChanged;

    public NotificationLevel Severity { get; set; }

    /// <summary>Changed from download threads; the card re-reads it.</summary>
    public override string Text
    {
        get { return _text; }
        set { _text = value; Raise(nameof(Text)); }
    }

    /// <summary>0 to 100; null for no progress bar.</summary>
    public int? Progress
    {
        get { return _progress; }
        set { _progress = value; Raise(nameof(Progress)); }
    }

    public string ProgressText
    {
        get { return _progressText; }
        set { _progressText = value; Raise(nameof(ProgressText)); }
    }

    /// <summary>The card goes by itself after this many seconds; null to stay.</summary>
    public int? AutoHideSeconds { get; set; }
    public string ActionText { get; set; }
    public Action OnAction { get; set; }
    public bool ActionIsPrimary { get; set; }
    /// <summary>Called once the card is taken away, by the user or by the program.</summary>
    public Action OnHide { get; set; }

    public bool HasAction => OnAction != null;

    public void InvokeAction() => OnAction?.Invoke();

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The notification centre: the cards being shown, by Id.</summary>
public interface INotificationCenter
{
    /// <summary>Shows a card.</summary>
    void Show(InAppClientNotification entry);

    /// <summary>Takes a card away and calls its OnHide.</summary>
    void Hide(int id);

    /// <summary>The cards being shown.</summary>
    IObservableCache<InAppClientNotification, int> GetNotifications();
}

/// <summary>The notification centre; safe to use from any thread.</summary>
public sealed class NotificationCenter : INotificationCenter
{
    private readonly SourceCache<InAppClientNotification, int> _entries = new SourceCache<InAppClientNotification, int>(e => e.Id);

    public void Show(InAppClientNotification entry) => _entries.AddOrUpdate(entry);

    public void Hide(int id)
    {
        var entry = _entries.Lookup(id);
        if (!entry.HasValue) return;
        _entries.RemoveKey(id);
        try { (entry.Value as InAppAdvancedNotification)?.OnHide?.Invoke(); }
        catch (Exception ex) { DiagnosticLog.LogWarning("Notifications: OnHide failed. {message}", ex.Message); }
    }

    public IObservableCache<InAppClientNotification, int> GetNotifications() => _entries.AsObservableCache();
}
