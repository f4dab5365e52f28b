public static class RecordingStatusResolver {
	public static readonly System.TimeSpan GracePeriod = System.TimeSpan.FromDays(1);
	public static RecordingStatus ResolveStatus(System.DateTime expiry, System.Nullable<DateRange> range, System.DateTime now) {
		if (expiry < now) {
			return RecordingStatus.Expired;
		}
		if (range == null) {
			return RecordingStatus.Missing;
		}
		if (now < range.Value.GetStartTime() - RecordingStatusResolver.GracePeriod) {
			return RecordingStatus.NotStarted;
		}
		if (now > range.Value.GetEndTime()) {
			return RecordingStatus.Ended;
		}
		return RecordingStatus.Current;
	}
}
