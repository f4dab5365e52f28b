/// <summary>
/// Plain holder for key filter settings; values are stored as given, including null.
/// </summary>
internal sealed class FilterSettings
{
    private System.Collections.Generic.List<string> CustomDeviceNames;
    private string HoursToStartPause;
    public FilterSettings() { }
    /// <summary>
    /// Returns the stored list itself, so changes by the caller show up here.
    /// </summary>
    public System.Collections.Generic.List<string> GetAllowedKeys() => this.CustomDeviceNames;
    public void SetAllowedKeys(System.Collections.Generic.List<string> value) => this.CustomDeviceNames = value;
    public string GetKeyFilter() => this.HoursToStartPause;
    public void SetKeyFilter(string value) => this.HoursToStartPause = value;
}
