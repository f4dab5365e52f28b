using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The program's log: one file, and the recent lines kept in memory for bug reports. A message is
/// a template whose holes ({0}, {name}, {$name}, {#name}) take the arguments in order; arguments no
/// hole takes are put after the text. Logging never throws, before Start and after Stop too.
/// </summary>
internal static class DiagnosticLog
{
    private const int KeptEntries = 1000;
    private static readonly Regex Hole = new Regex(@"\{\{|\}\}|\{([$#@]?)([A-Za-z0-9_]+)(?:[,:][^{}]*)?\}", RegexOptions.Compiled);
    private static readonly object Gate = new object();
    private static readonly Queue<string> Entries = new Queue<string>();
    private static StreamWriter _writer;
    private static string _currentMessage;

    /// <summary>Opens (appends to) the log file and writes the header.</summary>
    public static void Start(string path, string header)
    {
        lock (Gate)
        {
            try
            {
                _writer?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                _currentMessage = null;
            }
            catch (Exception ex)
            {
                _writer = null;
                _currentMessage = "The log file '" + path + "' could not be opened: " + ex.Message;
            }
        }
        Write("INF", header ?? "", Array.Empty<object>());
    }

    /// <summary>Closes the file; later messages are kept in memory only.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            try { _writer?.Dispose(); } catch (Exception) { }
            _writer = null;
        }
    }

    public static void LogFormat(string template, params object[] args) => Write("INF", template, args);

    public static void LogWarning(string template, params object[] args) => Write("WRN", template, args);

    public static void LogError(string template, params object[] args) => Write("ERR", template, args);

    /// <summary>The problem the log itself has (its file could not be opened or written), or null.</summary>
    public static string GetCurrentMessage()
    {
        lock (Gate) return _currentMessage;
    }

    /// <summary>The most recent lines, oldest first.</summary>
    public static IEnumerable<string> GetEntries()
    {
        lock (Gate) return Entries.ToArray();
    }

    /// <summary>Fills the template's holes with the arguments in order.</summary>
    internal static string Render(string template, object[] args)
    {
        args = args ?? Array.Empty<object>();
        int next = 0;
        var used = new bool[args.Length];
        string text = Hole.Replace(template ?? "", m =>
        {
            if (m.Value == "{{") return "{";
            if (m.Value == "}}") return "}";
            // A number names its argument; a name takes the next one.
            int index = int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && m.Groups[1].Value.Length == 0
                ? n
                : next++;
            if (index >= args.Length) return m.Value;
            used[index] = true;
            return Convert.ToString(args[index], CultureInfo.InvariantCulture) ?? "null";
        });
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
            if (!used[i]) rest.Add(Convert.ToString(args[i], CultureInfo.InvariantCulture) ?? "null");
        return rest.Count == 0 ? text : text + " (" + string.Join(", ", rest) + ")";
    }

    private static void Write(string level, string template, object[] args)
    {
        try
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + Render(template, args);
            lock (Gate)
            {
                Entries.Enqueue(line);
                while (Entries.Count > KeptEntries) Entries.Dequeue();
                try
                {
                    _writer?.WriteLine(line);
                }
                catch (Exception ex)
                {
                    _currentMessage = "The log file could not be written: " + ex.Message;
                    _writer = null;
                }
            }
        }
        catch (Exception)
        {
            // A log call must never break its caller.
        }
    }
}

/// <summary>Diagnostics sinks handed to the parts that take a plain Action&lt;string&gt; logger.</summary>
internal static class Diagnostics
{
    /// <summary>Logs a line of the player's diagnostics.</summary>
    public static void HangLog(string line) => DiagnosticLog.LogFormat("{message}", line);
}
