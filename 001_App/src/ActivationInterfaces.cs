using System;
using System.Threading.Tasks;
using EvtaTec.RxUiWpf.ActivationPro;

namespace EvtaTec.RxUiWpf.ActivationPro
{
    public enum ActivationStateStatus
    {
        NotActivated,
        Paused,
        Activated,
        Expired,
        BadActivationKey,
        Error,
        ActivationKeyNotFound,
        ActivatedElsewhere,
        Blocked,
    }

    /// <summary>
    /// The licence state the program shows. LicenseCode holds the state's message, IsActivated
    /// whether the plan renews itself, TrialDaysLeft the plan's length in months.
    /// </summary>
    public sealed class ActivationRecord2
    {
        public string LicenseCode { get; set; }
        public ActivationStateStatus ActivationStatus { get; set; }
        /// <summary>The activation key.</summary>
        public string ProductToken { get; set; }
        public DateTime ValidUntil { get; set; }
        public bool IsActivated { get; set; }
        public int TrialDaysLeft { get; set; }
    }

    /// <summary>The free version's fair usage: how many recordings the last 30 days hold.</summary>
    public interface IFairUsageCalculator : IObservable<StreamOptions>
    {
    }
}

/// <summary>
/// A fair-usage reading: Enabled when recording stays within the limit, RetryCount the recordings
/// of the last 30 days, Priority how many are left.
/// </summary>
public sealed class StreamOptions
{
    private bool enabled;
    private int retryCount;
    private int priority;

    public bool GetEnabled() => enabled;
    public void SetEnabled(bool value) => enabled = value;
    public int GetRetryCount() => retryCount;
    public void SetRetryCount(int value) => retryCount = value;
    public int GetPriority() => priority;
    public void SetPriority(int value) => priority = value;
}

/// <summary>The licence state and what the licence window asks of it.</summary>
public interface ActivationSource : IObservable<ActivationRecord2>
{
    /// <summary>True while a call to the licence server runs.</summary>
    IObservable<bool> IsBusy { get; }
    /// <summary>Whether the licence is paused, from now on.</summary>
    IObservable<bool> GetFreshIsPausedObservable();
    Task RemoteActivate(string code);
    Task ForceCheckNow(string code);
    Task ForceSuspend(string code);
}

/// <summary>The licence server; its progress and errors come as text.</summary>
public interface ActivationClient : IObservable<string>
{
    Task<(LicenseRecord license, DateRange? dateRange)> RefreshActivationKeyStatus(Guid key);
    Task<(LicenseRecord license, DateRange? dateRange)> ActivateKeyAsync(Guid key);
    Task<bool> DeactivateKeyAsync(Guid key);
}

/// <summary>The last answer that activated the key.</summary>
public interface ActivationCache
{
    void Store(ActivationCodes.ActivationResponse response);
    DateRange? TryGetLastSeen(Guid key);
    void Clear();
    LicenseRecord? TryRetrieve();
}

/// <summary>The activation key entered on this device.</summary>
public interface KeyStore
{
    bool TryGetActivationKey(out Guid key);
    void SetActivationKey(Guid key);
    /// <summary>Forgets the stored key unless it still holds a confirmed licence.</summary>
    void ClearActivation();
}

/// <summary>The last good licence state.</summary>
public interface ActivationFileStore
{
    bool TryStore(string key, string deviceId, LicenseRecord license);
    void Clear();
}

public interface DeviceIdentityProvider
{
    ActivationCodes.DeviceIdentity GetDeviceSpecifications();
    Guid GetDeviceId();
}

/// <summary>
/// The recording state the program follows (SelectionState), and what the licence and the fair
/// usage allow: Refresh(bool) whether the licence is active, Update(bool) whether the free limit is
/// exceeded.
/// </summary>
public interface IObservableState : IObservable<SelectionState>
{
    void Refresh(bool value);
    void Update(bool value);
    void Refresh();
    void Update();
    void Notify(bool value);
    void Update(string first, string second);
    void Notify();
    /// <summary>Whether a recording may start: with an active licence, or within the free limit.</summary>
    bool RecordingAllowed();
    /// <summary>Sends what is being recorded to every subscriber.</summary>
    void Publish(SelectionState state);
}

/// <summary>The track being recorded, if any.</summary>
public struct SelectionState
{
    public (string name, TrackInfo? state)? Selected;
}
