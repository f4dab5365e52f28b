/*
 * Keeps the app's licence activation state and pushes every new state to IObserver subscribers and
 * to an IObservableState flag. Two Rx timers drive checks: one fires after one second and then
 * every six hours to run a full check, and a fifteen-minute interval retries only while the state
 * is Paused. Callers can also activate a key, force a check or deactivate. A check first trusts a
 * cached licence record that matches the stored key, then asks the activation server and maps its
 * status through ResolveExpiredCheckActivation into a published state, clearing or keeping the
 * stored key, file store and cache as each status requires. Every state change goes through
 * PublishState, which replaces actState_ before notifying, so later subscribers receive the latest
 * value.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using EvtaTec.RxUiWpf.ActivationPro;

/// <summary>
/// Activation logic shell.
/// </summary>
public sealed class ActivationMonitor : IObservable<ActivationRecord2>, ActivationSource
{
    /// <summary>
    /// Shared with every Subscription instance; all adds, removes and snapshots lock on this same
    /// list object.
    /// </summary>
    private List<IObserver<ActivationRecord2>> observers_;
    private ActivationCache activationCache_;
    private KeyStore activationKeyDB_;
    private ActivationClient activationServerAPI_;
    private DeviceIdentityProvider deviceIdentification_;
    private ActivationFileStore activationServerCache_;
    private IObservableState actStateProvider_;
    /// <summary>
    /// Last published state, replayed by Subscribe and read by ResumeAsync, ActivateAsync and the
    /// pause de-duplication in ResolveCheckActivationAPIError.
    /// </summary>
    private ActivationRecord2 actState_;
    /// <summary>
    /// Starts false and re-emits on every counter change, so it stays true while any server call
    /// wrapped by TrySuspendDuringAction is in flight.
    /// </summary>
    private readonly System.Reactive.Subjects.BehaviorSubject<bool> isBusy_ = new (false);
    /// <summary>
    /// Period of the retry loop that calls ResumeAsync.
    /// </summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);

    private System.Timers.Timer actCheck_;
    private int isBusyCounter_ = 0;
    private readonly object isBusyCounterLock_ = new ();
    private bool forceActivationCheck_ = false;
    /// <summary>
    /// Starts completed so the first ResumeAsync is not blocked; StartCheckAsync replaces it with
    /// each new check.
    /// </summary>
    private Task currentActCheckTask_ = Task.CompletedTask;
    public IObservable<bool> IsBusy => isBusy_;
    /// <summary>
    /// Initializes a new instance of the <see cref="ActivationMonitor"/> class.
    /// </summary>
    /// <param name="actCache">For caching online activation status</param>
    /// <param name="actDB">For all activation keys & info</param>
    /// <param name="actAPI">For calling online activation API endpoints</param>
    /// <param name="actStateCache">For the last known activation result and its time window</param>
    /// <param name="devID">To identify the current machine the app is authorized to run on</param>
    /// <param name="actStateProvider">Receives whether recording is allowed</param>
    public ActivationMonitor(ActivationFileStore actCache, KeyStore actDB, ActivationClient actAPI, ActivationCache actStateCache, DeviceIdentityProvider devID, IObservableState actStateProvider)
    {
        // Initialize List
        this.observers_ = new List<IObserver<ActivationRecord2>>();

        // Initial status
        this.actState_ = new ActivationRecord2() { ActivationStatus = ActivationStateStatus.NotActivated };

        // Set references to underlying services
        this.activationKeyDB_ = actDB;
        this.deviceIdentification_ = devID;
        this.activationServerAPI_ = actAPI;
        this.activationServerCache_ = actCache;
        this.activationCache_ = actStateCache;
        this.actStateProvider_ = actStateProvider;

        // Clear any last invalid activation record
        actDB.ClearActivation();

        // Schedule next runs
        Observable.Timer(TimeSpan.FromSeconds(1), TimeSpan.FromHours(6))
            .Subscribe(RunCheckActivationDelayed);
        Observable.Interval(CheckInterval)
            .Subscribe(RunCheckBackupActivation);
    }

    /// <summary>
    /// Adds the delta under a lock and emits whether any call is outstanding; two overlapping calls
    /// go 0→1 (true), 1→2 (true), 2→1 (true), 1→0 (false).
    /// </summary>
    private void SetIsBusyUpdate(int value)
    {
        lock (isBusyCounterLock_)
        {
            isBusyCounter_ += value;
            isBusy_.OnNext(isBusyCounter_ > 0);
        }
    }

    /// <summary>
    /// Async function that calls ActivationServer refresh if relevant
    /// </summary>
    /// <returns>The task</returns>
    public Task ResumeAsync()
    {
        // Ignore this request if there's a check ongoing
        // or the activation is not paused.
        if (this.actState_.ActivationStatus != ActivationStateStatus.Paused
            || !this.currentActCheckTask_.IsCompleted)
        {
            // Returning a completed task lets the timer callback finish at once without starting a
            // second, overlapping check.
            return Task.CompletedTask;
        }
        DiagnosticLog.LogFormat($"{nameof(ResumeAsync)}: Activation check forced");
        return this.StartCheckAsync();
    }

    /// <summary>
    /// Async function that calls ActivationServer refresh if relevant
    /// </summary>
    /// <returns>The task</returns>
    public Task StartCheckAsync()
    {
        // StartCheckAsync itself does not look for a running check; only ResumeAsync does, by
        // reading the task stored here.
        Task t = ForceActivationCheckAsyncSub();
        this.currentActCheckTask_ = t;
        return t;
    }

    /// <summary>
    /// Async function that calls ActivationServer refresh if relevant
    /// </summary>
    /// <returns>The task</returns>
    private async Task ForceActivationCheckAsyncSub()
    {
        try
        {
            // Without a stored key there is nothing to verify, so the state falls back to
            // NotActivated.
            if (this.activationKeyDB_.TryGetActivationKey(out Guid key))
            {
                // May publish Activated, Expired or Paused from the cache before the slower server
                // call returns.
                this.PerformActivationCheck(key);
                (LicenseRecord r, DateRange? lastSeen) = await this.TrySuspendDuringAction(async () =>
                    await this.activationServerAPI_.RefreshActivationKeyStatus(key));
                // The server's answer has the final say and may overwrite whatever the cache step
                // published.
                this.ResolveExpiredCheckActivation(key, r, lastSeen);
            }
            else
            {
                this.SetState(string.Empty, ActivationStateStatus.NotActivated);
            }
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed, so the returned task always completes
            // normally and callers awaiting it do not throw.
            DiagnosticLog.LogWarning($"{nameof(ForceActivationCheckAsyncSub)}: Exception " + e.Message);
        }
    }

    /// <summary>
    /// Brackets the call with +1 and -1 on the busy counter; the finally block keeps the counter
    /// balanced even when the call throws.
    /// </summary>
    private async Task<(LicenseRecord, DateRange?)> TrySuspendDuringAction(Func<Task<(LicenseRecord, DateRange?)>> func)
    {
        this.SetIsBusyUpdate(+1);
        try
        {
            return await func();
        }
        finally
        {
            this.SetIsBusyUpdate(-1);
        }
    }

    /// <summary>
    /// Do a check of the cached activation result for the key:
    /// nothing is done when already activated or when no matching result is cached.
    /// 
    /// Otherwise, default to highlighting Pause
    /// but don't wipe the stored key associated with the 
    /// failed checks to enable us to try again later.
    /// </summary>
    private void PerformActivationCheck(Guid key)
    {
        // An already Activated state is left alone; only the server step can then change it.
        if (this.actState_.ActivationStatus == ActivationStateStatus.Activated)
        {
            return;
        }
        // False when the cache is empty, holds another key or fails to read, so nothing is
        // published here.
        if (!this.TryGetAuthenticatedResponse(key, out LicenseRecord data))
        {
            return;
        }

        switch (data.Status)
        {
            // Check that it really is still activated
            case ActivationCodes.ActivationStatus.Activated:
                // The resolver combines the record's IssuedAt, the cached last-seen range and the
                // current UTC time; any result other than Active turns into a Paused state marked
                // as coming from the cache.
                DateRange? lastSeen = this.activationCache_.TryGetLastSeen(key);
                RecordingStatus result = RecordingStatusResolver.ResolveStatus(
                    data.IssuedAt, lastSeen, DateTime.UtcNow);
                if (result != RecordingStatus.Active)
                {
                    this.ResolveCheckActivationAPIError(key, data, result, lastSeen, false);
                    return;
                }
                DiagnosticLog.LogFormat($"{nameof(PerformActivationCheck)}: early OK from cache");
                // Stores the record under the key and this device's id, then publishes Activated;
                // unlike the server path, the key store is not written here.
                this.activationServerCache_.TryStore(
                    key.ToString(),
                    this.deviceIdentification_.GetDeviceId().ToString(),
                    data);
                this.PublishState(
                    string.Empty,
                    ActivationStateStatus.Activated, 
                    key.ToString(),
                    data.IssuedAt,
                    data.Plan.ARn,
                    data.Plan.PM);
                // Same six values as the PublishState call above, in the same order, passed to the
                // command registry.
                ObjectList ne = new ObjectList();
                ne.Add(string.Empty);
                ne.Add(ActivationStateStatus.Activated.ToString());
                ne.Add(key.ToString());
                ne.Add(data.IssuedAt);
                ne.Add(data.Plan.ARn);
                ne.Add(data.Plan.PM);
                CommandRegistry.InvokeById(0, this, ne);
                return;
            case ActivationCodes.ActivationStatus.Expired:
                // A cached Expired record is published as is, without clearing any store.
                this.PublishState(
                    "Activation expired",
                    ActivationStateStatus.Expired,
                    key.ToString(),
                    data.IssuedAt,
                    data.Plan.ARn,
                    data.Plan.PM
                );
                return;
        }
    }
    /// <summary>
    /// Driven by the one-second/six-hour timer; always starts a fresh check.
    /// </summary>
    private async void RunCheckActivationDelayed(long state)
    {
        await this.StartCheckAsync();
    }
    /// <summary>
    /// Driven by the fifteen-minute interval; does nothing unless the state is Paused and no check
    /// is running.
    /// </summary>
    private async void RunCheckBackupActivation(long state)
    {
        await this.ResumeAsync();
    }

    public async Task ActivateAsync(string key)
    {
        // Skips re-activation while activated and the expiry date is more than 15 days past today:
        // with today as day 0, ValidUntil on day 20 skips, and on day 15 it proceeds because the
        // comparison is strict.
        if (this.actState_.ActivationStatus == ActivationStateStatus.Activated
            && this.actState_.ValidUntil.Date > DateTime.UtcNow.AddDays(15).Date)
        {
            return;
        }
        DiagnosticLog.LogFormat($"{nameof(ActivateAsync)}: activation requested");
        // A key that does not parse as a Guid never reaches the server.
        if (!Guid.TryParse(key, out Guid keyId))
        {
            this.SetState("Invalid activation key", ActivationStateStatus.BadActivationKey);
            return;
        }
        (LicenseRecord r, DateRange? lastSeen) = await this.TrySuspendDuringAction(async () =>
            await this.activationServerAPI_.ActivateKeyAsync(keyId));
        // On a failed call, a previously stored key is resolved through the Error branch with no
        // last-seen range, which falls back to that key's cached record.
        if (r.Status == ActivationCodes.ActivationStatus.Error)
        {
            DiagnosticLog.LogFormat($"{nameof(ActivateAsync)}: activation call failed");
            if (this.activationKeyDB_.TryGetActivationKey(out Guid storedKey))
            {
                this.ResolveExpiredCheckActivation(storedKey, r, default(DateRange?));
            }
            else
            {
                this.SetState(string.Empty, ActivationStateStatus.Error);
            }
            return;
        }
        // Any other server status is mapped for the newly entered key.
        this.ResolveExpiredCheckActivation(keyId, r, lastSeen);
    }

    /// <summary>The licence window's names for the requests above.</summary>
    public Task RemoteActivate(string code) => ActivateAsync(code);

    /// <summary>
    /// The code argument is not used; this runs the same check as the six-hour timer.
    /// </summary>
    public Task ForceCheckNow(string code) => StartCheckAsync();

    /// <summary>
    /// The code argument is not used; this deactivates whatever key is stored.
    /// </summary>
    public Task ForceSuspend(string code) => DeactivateAsync();

    /// <summary>
    /// Because Subscribe replays the current state, each new subscriber gets the present paused
    /// flag at once; DistinctUntilChanged drops repeats of the same value.
    /// </summary>
    public IObservable<bool> GetFreshIsPausedObservable() =>
        this.Select(state => state.ActivationStatus == ActivationStateStatus.Paused).DistinctUntilChanged();

    public async Task DeactivateAsync()
    {
        DiagnosticLog.LogFormat($"{nameof(DeactivateAsync)} BACKUP");
        try
        {
            // Server-side deactivation is attempted only when a key is stored; failures and
            // exceptions are only logged.
            if (this.activationKeyDB_.TryGetActivationKey(out Guid key))
            {
                if (!await this.activationServerAPI_.DeactivateKeyAsync(key))
                {
                    DiagnosticLog.LogWarning($"{nameof(DeactivateAsync)}: Failed DeactivateKeyAsync");
                }
            }
        }
        catch (Exception e)
        {
            DiagnosticLog.LogWarning($"{nameof(DeactivateAsync)}: Failed Exception {{0}}", e.Message);
        }
        // Local data is cleared and NotActivated published whether or not the server call
        // succeeded.
        this.activationServerCache_.Clear();
        this.activationCache_.Clear();
        this.activationKeyDB_.ClearActivation();
        this.SetState(string.Empty, ActivationStateStatus.NotActivated);
    }

    /// <summary>
    /// Maps a server (or fallback cached) status to the published state and to what is kept in the
    /// key store, file store and cache.
    /// </summary>
    private void ResolveExpiredCheckActivation(Guid key, LicenseRecord data, DateRange? lastSeen)
    {
        switch (data.Status)
        {
            // Same resolver check as the cache path, but a non-Active result is marked as coming
            // from the server, which changes the pause message.
            case ActivationCodes.ActivationStatus.Activated:
                {
                    RecordingStatus result = RecordingStatusResolver.ResolveStatus(
                        data.IssuedAt, lastSeen, DateTime.UtcNow);
                    if (result != RecordingStatus.Active)
                    {
                        this.ResolveCheckActivationAPIError(key, data, result, lastSeen, true);
                        return;
                    }
                    activationServerCache_.TryStore(
                        key.ToString(),
                        this.deviceIdentification_.GetDeviceId().ToString(),
                        data);
                    // Persisting the key here lets later timer checks find it.
                    activationKeyDB_.SetActivationKey(key);
                    this.PublishState(
                        string.Empty,
                        ActivationStateStatus.Activated,
                        key.ToString(),
                        data.IssuedAt,
                        data.Plan.ARn,
                        data.Plan.PM);
                    ObjectList ne = new ObjectList();
                    ne.Add(string.Empty);
                    ne.Add(ActivationStateStatus.Activated.ToString());
                    ne.Add(key.ToString());
                    ne.Add(data.IssuedAt);
                    ne.Add(data.Plan.ARn);
                    ne.Add(data.Plan.PM);
                    CommandRegistry.InvokeById(0, this, ne);
                }
                return;
            // NotFound, NotActivated, Deactivated, ActivatedElsewhere and Blocked all clear the
            // file store, cache and stored key; where SetState is called twice, observers first
            // see the bare status and then the same status with its message.
            case ActivationCodes.ActivationStatus.NotFound:
                {
                    this.SetState(string.Empty, ActivationStateStatus.ActivationKeyNotFound);
                    activationServerCache_.Clear();
                    activationCache_.Clear();
                    activationKeyDB_.ClearActivation();
                    this.SetState(
                        "Enter a new activation key",
                        ActivationStateStatus.ActivationKeyNotFound);
                }
                return;
            // Expired keeps the key stored and clears only the file store, so later checks can
            // still query the server for this key.
            case ActivationCodes.ActivationStatus.Expired:
                this.PublishState(
                    "Activation expired",
                    ActivationStateStatus.Expired,
                    key.ToString(),
                    data.IssuedAt,
                    data.Plan.ARn,
                    data.Plan.PM
                );
                activationServerCache_.Clear();
                activationKeyDB_.SetActivationKey(key);
                return;
            case ActivationCodes.ActivationStatus.NotActivated:
                this.SetState(string.Empty, ActivationStateStatus.NotActivated);
                activationServerCache_.Clear();
                activationCache_.Clear();
                activationKeyDB_.ClearActivation();
                return;
            case ActivationCodes.ActivationStatus.Deactivated:
                activationServerCache_.Clear();
                activationCache_.Clear();
                activationKeyDB_.ClearActivation();
                this.SetState(
                    "Deactivated on another device.  Start new activation.",
                    ActivationStateStatus.NotActivated);
                return;
            case ActivationCodes.ActivationStatus.ActivatedElsewhere:
                this.SetState(string.Empty, ActivationStateStatus.ActivatedElsewhere);
                activationServerCache_.Clear();
                activationCache_.Clear();
                activationKeyDB_.ClearActivation();
                this.SetState(
                    "Activated on another device.  Deactivate activation first.",
                    ActivationStateStatus.ActivatedElsewhere);
                return;
            // With no usable server answer, the cached record for this key is used instead.
            case ActivationCodes.ActivationStatus.Error:
            {
                    // Last activation is presumed correct, if it exists.
                    if (TryGetAuthenticatedResponse(key, out data))
                    {
                        // IssuedAt is the value PublishState stores as ValidUntil, so a cached
                        // record whose IssuedAt is before now is treated as expired.
                        if (data.Status == ActivationCodes.ActivationStatus.Expired || data.IssuedAt < DateTime.UtcNow)
                        {
                            DiagnosticLog.LogFormat($"{nameof(ResolveExpiredCheckActivation)}: Expired lease {{0}} -> force expired probe from Error Code", data.IssuedAt);
                            this.PublishState(
                                "Activation expired",
                                ActivationStateStatus.Expired,
                                key.ToString(),
                                data.IssuedAt,
                                data.Plan.ARn,
                                data.Plan.PM);
                            activationServerCache_.Clear();
                            return;
                        }

                        // Still within range: the cached last-seen range decides whether the
                        // cached activation is accepted.
                        DateRange? cachedLastSeen = this.activationCache_.TryGetLastSeen(key);
                        RecordingStatus result = RecordingStatusResolver.ResolveStatus(
                            data.IssuedAt, cachedLastSeen, DateTime.UtcNow);
                        if (result == RecordingStatus.Active)
                        {
                            DiagnosticLog.LogFormat($"{nameof(ResolveExpiredCheckActivation)}: Early acceptance period active, lagging local status {{0}}", cachedLastSeen.Value.GetEndTime());
                            // On acceptance the record is stored and the command registry invoked,
                            // but PublishState is not called, so actState_ and observers keep
                            // their current value.
                            activationServerCache_.TryStore(
                                key.ToString(),
                                this.deviceIdentification_.GetDeviceId().ToString(),
                                data);
                            ObjectList ne = new ObjectList();
                            ne.Add(string.Empty);
                            ne.Add(ActivationStateStatus.Activated.ToString());
                            ne.Add(key.ToString());
                            ne.Add(data.IssuedAt);
                            ne.Add(data.Plan.ARn);
                            ne.Add(data.Plan.PM);
                            CommandRegistry.InvokeById(0, this, ne);
                            return;
                        }
                        this.ResolveCheckActivationAPIError(key, data, result, cachedLastSeen, false);
                        return;
                    }
                    // No matching cache: Missing with fromServer false leads to the connection
                    // message in ResolveCheckActivationAPIError.
                    this.ResolveCheckActivationAPIError(key, default(LicenseRecord), RecordingStatus.Missing, default(DateRange?), false);
                }
                return;
            // Blocked also clears all stored activation data before publishing its message.
            case ActivationCodes.ActivationStatus.Blocked:
                this.SetState(
                    string.Empty,
                    ActivationStateStatus.Blocked);
                activationServerCache_.Clear();
                activationCache_.Clear();
                activationKeyDB_.ClearActivation();
                this.SetState(
                    "Device is not allowed to authorize activation request from the license admin.",
                    ActivationStateStatus.Blocked);
                return;

        }
    }
    /// <summary>
    /// Returns true only when the cache holds a record whose LicenseId equals the key; a record for
    /// another key purges the cache.
    /// </summary>
    private bool TryGetAuthenticatedResponse(Guid key, out LicenseRecord data)
    {
        data = default(LicenseRecord);
        LicenseRecord? r1 = activationCache_.TryRetrieve();
        if (r1.HasValue)
        {
            DiagnosticLog.LogFormat($"{nameof(TryGetAuthenticatedResponse)}: activation accepted on cached activation result");
            try
            {
                if (r1.Value.LicenseId == key)
                {
                    DiagnosticLog.LogFormat($"{nameof(TryGetAuthenticatedResponse)}: activation cache and key accepted");
                    data = r1.Value;
                    return true;
                }
                DiagnosticLog.LogFormat($"{nameof(TryGetAuthenticatedResponse)}: But the activation key don't match from the cache, purging cache");
                activationCache_.Clear();
                data.Status = ActivationCodes.ActivationStatus.Error;
                return false;
            } catch (Exception err)
            {
                // A read failure is logged and reported as false, so the caller behaves as if
                // nothing were cached.
                DiagnosticLog.LogWarning($"{nameof(TryGetAuthenticatedResponse)}: Exception checking activation cache {{0}}", err.Message);
                data.Status = ActivationCodes.ActivationStatus.Error;
            }
        }
        return false;
    }

    /// <summary>
    /// Publishes Paused while keeping the key stored, so the fifteen-minute ResumeAsync loop keeps
    /// retrying.
    /// </summary>
    private void ResolveCheckActivationAPIError(Guid key, LicenseRecord data, RecordingStatus status, DateRange? lastSeen, bool fromServer)
    {
        DiagnosticLog.LogFormat($"{nameof(ResolveCheckActivationAPIError)}: Falling through to force paused status {{0}} ({{1}})", status, fromServer ? "server" : "cache");
        this.activationServerCache_.Clear();
        this.activationKeyDB_.SetActivationKey(key);
        string message;
        // Examples: Ended from the server gives "Activation paused."; Ended from the cache with a
        // last-seen range gives the message with that range's start time; Missing gives the
        // connection message.
        if (status == RecordingStatus.NotStarted || (fromServer && status != RecordingStatus.Missing))
        {
            message = "Activation paused.";
        }
        else if (status == RecordingStatus.Ended && lastSeen.HasValue)
        {
            // The start time is converted to local time and formatted with the short "g" pattern.
            message = string.Format("Activation paused since {0}.", lastSeen.Value.GetStartTime().ToLocalTime().ToString("g"));
        }
        else
        {
            message = "Call could not be verified automatically, check connection or wait up to 5 hours to computer time, or restart activation.";
        }
        // Repeated retries that reach the same pause for the same key publish nothing new, so
        // observers are not notified again.
        if (this.actState_.ActivationStatus == ActivationStateStatus.Paused
            && this.actState_.LicenseCode == message
            && this.actState_.ProductToken == key.ToString())
        {
            return;
        }
        this.PublishState(
            message,
            ActivationStateStatus.Paused,
            key.ToString(),
            data.IssuedAt,
            data.Plan.ARn,
            data.Plan.PM
        );
    }

    public void Stop()
    {
        forceActivationCheck_ = true;
    }

    /// <summary>
    /// Publishes a state with no key, DateTime.MinValue as expiry, false and zero.
    /// </summary>
    public void SetState(string message, ActivationStateStatus status)
    {
        this.PublishState(
            message,
            status,
            string.Empty,
            DateTime.MinValue,
            false,
            0
            );
    }


    // StateChanged logic

    public void PublishState(
        string message, ActivationStateStatus status,
        string actKey, DateTime expiry, bool isActivated, int trialDaysLeft)
    {
        ActivationRecord2 s = new ActivationRecord2() { LicenseCode = message, ActivationStatus = status,
            ProductToken = actKey, ValidUntil = expiry, IsActivated = isActivated, TrialDaysLeft = trialDaysLeft };
        // Assigned before notifying so a Subscribe call during notification replays this state.
        this.actState_ = s;

        // Denormalized information export
        this.actStateProvider_.Refresh(status == ActivationStateStatus.Activated);

        // Get notification, from a copy, so observers may subscribe or dispose meanwhile.
        IObserver<ActivationRecord2>[] current;
        // Observers are notified outside the lock, so one may subscribe or dispose during OnNext
        // without changing this loop.
        lock (this.observers_) current = this.observers_.ToArray();
        foreach (var observer in current)
        {
            observer.OnNext(s);
        }
    }

    // Observerable Logic:

    public IDisposable Subscribe(IObserver<ActivationRecord2> observer)
    {
        // Replays the current state to the new observer before it is added, so it starts with a
        // value.
        if (this.actState_ != null)
        {
            observer.OnNext(this.actState_);
        }
        lock (this.observers_)
        {
            // An observer subscribed twice is stored once, and disposing either returned
            // Subscription removes it.
            if (!this.observers_.Contains(observer))
            {
                this.observers_.Add(observer);
            }
        }
        return new Subscription(observers_, observer);
    }
    /// <summary>
    /// Holds the shared observer list and removes its observer under that list's lock; repeated
    /// Dispose calls only repeat a removal that finds nothing.
    /// </summary>
    public sealed class Subscription : IDisposable
    {
        private List<IObserver<ActivationRecord2>> _observers;
        private IObserver<ActivationRecord2> _observer;
        public Subscription(List<IObserver<ActivationRecord2>> observers, IObserver<ActivationRecord2> observer)
        {
            this._observers = observers;
            this._observer = observer;
        }
        public void Dispose()
        {
            if (this._observer != null)
            {
                lock (this._observers) this._observers.Remove(this._observer);
            }
        }
    }
}
