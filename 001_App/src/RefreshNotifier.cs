/// <summary>
/// The program's recording state: what the recorder records, sent to every subscriber, and what the
/// licence (Refresh) and the fair usage (its readings, as their observer) allow.
/// </summary>
internal sealed class RefreshNotifier : IObservableState, System.IObservable<SelectionState>, System.IObserver<StreamOptions> {
	private bool refreshed;
	private int left;
	private readonly System.Collections.Generic.List<System.IObserver<SelectionState>> observers = new System.Collections.Generic.List<System.IObserver<SelectionState>>();
	/// <summary>
	/// An active licence allows recording; without one, a recording starts only while free recordings
	/// of the last 30 days are left.
	/// </summary>
	public bool RecordingAllowed() {
		return this.refreshed || this.left > 0;
	}
	public void Publish(SelectionState state) {
		System.IObserver<SelectionState>[] current;
		lock (this.observers) {
			current = this.observers.ToArray();
		}
		foreach (System.IObserver<SelectionState> observer in current) {
			observer.OnNext(state);
		}
	}
	public void Update(bool value) {
	}
	public void OnNext(StreamOptions options) {
		this.left = options.GetPriority();
	}
	public void OnError(System.Exception error) {
	}
	public void OnCompleted() {
	}
	public void Refresh(bool value) {
		this.refreshed = value;
	}
	public void Refresh() {
	}
	public void Update() {
	}
	public void Notify(bool value) {
	}
	public void Update(string first, string second) {
	}
	public void Notify() {
	}
	public System.IDisposable Subscribe(System.IObserver<SelectionState> observer) {
		lock (this.observers) {
			this.observers.Add(observer);
		}
		return new RefreshNotifier.Unsubscriber(this.observers, observer);
	}
	private sealed class Unsubscriber : System.IDisposable {
		private System.Collections.Generic.IList<System.IObserver<SelectionState>> observers;
		private System.IObserver<SelectionState> observer;
		public Unsubscriber(System.Collections.Generic.IList<System.IObserver<SelectionState>> observers, System.IObserver<SelectionState> observer) {
			this.observers = observers;
			this.observer = observer;
		}
		public void Dispose() {
			if (this.observer != null && this.observers != null) {
				lock (this.observers) {
					this.observers.Remove(this.observer);
				}
			}
		}
	}
}
