/// <summary>
/// Holds a list of allowed keys and a key filter string behind plain getters and setters; both
/// start null, and the setter keeps the given list reference rather than a copy.
/// </summary>
internal sealed class FilterSettings
{
    private System.Collections.Generic.List<string> allowedKeys;
    private string keyFilter;
    public FilterSettings() { }
    public System.Collections.Generic.List<string> GetAllowedKeys() => this.allowedKeys;
    public void SetAllowedKeys(System.Collections.Generic.List<string> value) => this.allowedKeys = value;
    public string GetKeyFilter() => this.keyFilter;
    public void SetKeyFilter(string value) => this.keyFilter = value;
}
