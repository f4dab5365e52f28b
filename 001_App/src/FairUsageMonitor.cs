using System;
using System.Linq;
using System.Reactive.Linq;

public sealed class FairUsageMonitor : System.IObservable<StreamOptions>, EvtaTec.RxUiWpf.ActivationPro.IFairUsageCalculator {
	private System.Collections.Generic.List<System.IObserver<StreamOptions>> observers;
	private Microsoft.EntityFrameworkCore.DbContextOptions<NotificationDbContext> dbOptions;
	private StreamOptions lastOptions;
	private IObservableState state;
	private System.IObserver<SelectionState> changeObserver;
	public FairUsageMonitor(IValueObservable valueSource, Microsoft.EntityFrameworkCore.DbContextOptions<NotificationDbContext> dbOptions, IObservableState state) {
		this.dbOptions = dbOptions;
		this.state = state;
		this.observers = new System.Collections.Generic.List<System.IObserver<StreamOptions>>();
		this.lastOptions = null;
		this.Recalculate();
		this.changeObserver = System.Reactive.Observer.Create<SelectionState>(new System.Action<SelectionState>(this.OnStateChanged));
		((System.IObservable<SelectionState>)state).ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).Throttle(System.TimeSpan.FromSeconds(15)).Subscribe(this.changeObserver);
	}
	internal void Recalculate() {
		try {
			System.DateTime cutoffDate = System.DateTime.Now - System.TimeSpan.FromDays(30);
			NotificationDbContext context = new NotificationDbContext(this.dbOptions);
			try {
				int used = context.Recordings.Count<EvtaTec.Data.Model.Recording>(recording => recording.DateTimeOfCall > cutoffDate);
				int remaining = 30 - used;
				bool withinLimit = used <= 30;
				this.state.Update(!withinLimit);
				this.Publish(withinLimit, used, remaining);
			}
			finally {
				((System.IDisposable)context).Dispose();
			}
		}
		catch {
		}
	}
	public void Publish(bool withinLimit, int used, int remaining) {
		StreamOptions options = new StreamOptions();
		options.SetEnabled(withinLimit);
		options.SetRetryCount(used);
		options.SetPriority(remaining);
		this.lastOptions = options;
		foreach (System.IObserver<StreamOptions> observer in this.observers) {
			observer.OnNext(options);
		}
	}
	public System.IDisposable Subscribe(System.IObserver<StreamOptions> observer) {
		if (this.lastOptions != null) {
			observer.OnNext(this.lastOptions);
		}
		if (!this.observers.Contains(observer)) {
			this.observers.Add(observer);
		}
		return new FairUsageMonitor.Subscription(this.observers, observer);
	}
	private void OnStateChanged(SelectionState change) {
		this.Recalculate();
	}
	public sealed class Subscription : System.IDisposable {
		private System.Collections.Generic.List<System.IObserver<StreamOptions>> observers;
		private System.IObserver<StreamOptions> observer;
		public Subscription(System.Collections.Generic.List<System.IObserver<StreamOptions>> observers, System.IObserver<StreamOptions> observer) {
			this.observers = observers;
			this.observer = observer;
		}
		public void Dispose() {
			if (this.observer != null) {
				this.observers.Remove(this.observer);
			}
		}
	}
}
