using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

/// <summary>A window the session tracker read: whether it is a usable call window, and its title.</summary>
internal sealed class WindowInfo
{
    private readonly bool usable;
    private readonly string title;

    public WindowInfo(bool usable, string title)
    {
        this.usable = usable;
        this.title = title;
    }

    public bool IsUsable() => usable;

    public string GetTitle() => title;
}

/// <summary>One of the call app's windows.</summary>
internal sealed class CallWindow
{
    private readonly IntPtr handle;

    public CallWindow(IntPtr handle)
    {
        this.handle = handle;
    }

    /// <summary>The window handle.</summary>
    public IntPtr GetHandle() => handle;
}

/// <summary>A call app's rules, as loaded from its JSON rule list: the keys that name a call's details.</summary>
internal sealed class CallAppRules
{
    public List<string> Keys { get; set; } = new List<string>();
}

/// <summary>What a rule returns.</summary>
internal sealed class TemplateField
{
}

/// <summary>The call a session tracker found: app name, participant keys, title and key filter.</summary>
internal struct CallInfo
{
    public string AppName;
    public List<string> Keys;
    public string Title;
    public string KeyFilter;
}

/// <summary>Reads call windows for the session tracker.</summary>
internal static class UiAutomationHelper
{
    /// <summary>The window's title; its flag is set when the window is visible and has one.</summary>
    public static WindowInfo ReadWindowInfo(IntPtr window, int maxLength)
    {
        string title = WindowTitle(window, Math.Max(maxLength, 256));
        return new WindowInfo(IsWindowVisible(window) && title.Length > 0, title);
    }

    /// <summary>"https://teams.microsoft.com/x" gives "microsoft".</summary>
    public static string GetSecondLevelDomain(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return null;
        string[] labels = uri.Host.Split('.');
        return labels.Length >= 2 ? labels[labels.Length - 2] : uri.Host;
    }

    /// <summary>The values the rules' keys name in a JSON document; null when none is there.</summary>
    public static FilterSettings ExtractFromJson(string content, CallAppRules rules)
    {
        if (string.IsNullOrWhiteSpace(content) || rules == null) return null;
        JToken root;
        try { root = JToken.Parse(content); }
        catch (Newtonsoft.Json.JsonException) { return null; }
        var keys = rules.Keys
            .Select(key => root.SelectToken(key ?? ""))
            .Where(token => token != null)
            .SelectMany(token => token.Type == JTokenType.Array ? token.Children() : (IEnumerable<JToken>)new[] { token })
            .Select(token => token.ToString())
            .ToList();
        return Found(keys);
    }

    /// <summary>The rules' keys that the window's title contains; null when none does.</summary>
    public static FilterSettings ExtractFromWindow(IntPtr window, CallAppRules rules)
    {
        if (rules == null) return null;
        string title = WindowTitle(window, 256);
        return Found(rules.Keys
            .Where(key => !string.IsNullOrEmpty(key) && title.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
            .ToList());
    }

    private static FilterSettings Found(List<string> keys)
    {
        if (keys.Count == 0) return null;
        var settings = new FilterSettings();
        settings.SetAllowedKeys(keys);
        return settings;
    }

    private static string WindowTitle(IntPtr window, int capacity)
    {
        var text = new StringBuilder(capacity);
        try { GetWindowText(window, text, capacity); }
        catch (Exception) { /* no window system */ }
        return text.ToString();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(IntPtr window);
}
