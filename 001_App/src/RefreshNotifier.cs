internal sealed class RefreshNotifier : IObservableState, System.IObservable<SelectionState> {
	private bool refreshed;
	private bool updated;
	public void Update(bool value) {
		this.updated = value;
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
		return new RefreshNotifier.Unsubscriber(null, observer);
	}
	private sealed class Unsubscriber : System.IDisposable {
		private System.Collections.Generic.IList<System.IObserver<SelectionState>> observers;
		private System.IObserver<SelectionState> observer;
		public Unsubscriber(System.Collections.Generic.IList<System.IObserver<SelectionState>> observers, System.IObserver<SelectionState> observer) {
			this.observers = observers;
			this.observer = observer;
		}
		public void Dispose() {
			if (this.observer != null && this.observers != null && this.observers.Contains(this.observer)) {
				this.observers.Remove(this.observer);
			}
		}
	}
}
