using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reactive.Subjects;
using EvtaTec.RecorderPlayer.Models;
using Newtonsoft.Json;

/// <summary>
/// The recorder's settings. The recordings folder has two names, one per caller (Folder,
/// RecordFolderPath); they are one value.
/// </summary>
public sealed class AppSettings
{
    public string Folder { get; set; }
    public string RecordFolderPath => Folder;

    public bool RecordMicrophone { get; set; } = true;
    public bool RecordSpeakers { get; set; } = true;
    /// <summary>The chosen devices by name; empty means the Windows default.</summary>
    public string MicSourceDevice { get; set; } = "";
    public string SpkSourceDevice { get; set; } = "";
    public int BitRateKb { get; set; } = 64;
    /// <summary>The recorder is switched on.</summary>
    public bool toRecord { get; set; } = true;
    public bool MinimizeToTrayEnabled { get; set; }
    public bool TrayIconHidden { get; set; }
    /// <summary>Asked for when the window is restored from the tray; empty for none.</summary>
    public string Password { get; set; } = "";

    public bool MinimizeToTray() => MinimizeToTrayEnabled;

    /// <summary>The recordings database, the one the player reads.</summary>
    public static string DatabasePath() => RecorderPaths.DatabasePath;

    public AppSettings Copy() => (AppSettings)MemberwiseClone();
}

/// <summary>The settings, published to every subscriber whenever they change.</summary>
public interface IValueObservable : IObservable<AppSettings>
{
    AppSettings GetSettings();
    AppSettings GetValue();
    /// <summary>Sends the current settings to the subscribers; force reads the file again first.</summary>
    void Publish(bool force = false);
    void SetRecordMicrophone(bool value);
    void SetRecordSpeakers(bool value);
    void SetMicSourceDevice(string name);
    void SetSpkSourceDevice(string name);
    /// <summary>Writes the settings and publishes them.</summary>
    void SaveSettings();
    /// <summary>Switches the recorder on or off, saves and publishes.</summary>
    void SwitchOnOff();
    bool RequiresPassword();
    bool CheckPassword(string password);
}

/// <summary>
/// Keeps the settings in the recorder's settings file as string values, the recordings folder
/// under "RecordingsPath", which the player reads too. Keys this class does not know are kept.
/// </summary>
public sealed class RecorderSettingsService : IValueObservable
{
    private readonly object _gate = new object();
    private readonly Subject<AppSettings> _subject = new Subject<AppSettings>();
    private readonly string _path;
    private AppSettings _settings;

    public RecorderSettingsService(string path = null)
    {
        _path = path ?? RecorderPaths.SettingsPath;
        _settings = Load(_path);
    }

    /// <summary>A new subscriber gets the current settings at once, then every change.</summary>
    public IDisposable Subscribe(IObserver<AppSettings> observer)
    {
        observer.OnNext(GetSettings());
        return _subject.Subscribe(observer);
    }

    public AppSettings GetSettings()
    {
        lock (_gate) return _settings.Copy();
    }

    public AppSettings GetValue() => GetSettings();

    public void Publish(bool force = false)
    {
        if (force)
        {
            lock (_gate) _settings = Load(_path);
        }
        _subject.OnNext(GetSettings());
    }

    public void SetRecordMicrophone(bool value) => Change(s => s.RecordMicrophone = value);
    public void SetRecordSpeakers(bool value) => Change(s => s.RecordSpeakers = value);
    public void SetMicSourceDevice(string name) => Change(s => s.MicSourceDevice = name ?? "");
    public void SetSpkSourceDevice(string name) => Change(s => s.SpkSourceDevice = name ?? "");

    /// <summary>Changes the settings in memory; SaveSettings writes them.</summary>
    public void Change(Action<AppSettings> change)
    {
        lock (_gate) change(_settings);
    }

    public void SaveSettings()
    {
        lock (_gate) Save(_path, _settings);
        Publish();
    }

    public void SwitchOnOff()
    {
        Change(s => s.toRecord = !s.toRecord);
        SaveSettings();
    }

    public bool RequiresPassword() => !string.IsNullOrEmpty(GetSettings().Password);

    public bool CheckPassword(string password) => string.Equals(GetSettings().Password, password ?? "", StringComparison.Ordinal);

    private static Dictionary<string, string> Read(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("Settings: could not read {path}: {message}", path, ex.Message);
        }
        return new Dictionary<string, string>();
    }

    private static AppSettings Load(string path)
    {
        var values = Read(path);
        var settings = new AppSettings { Folder = RecorderPaths.DefaultRecordingsPath };
        if (values.TryGetValue("RecordingsPath", out var folder) && !string.IsNullOrWhiteSpace(folder)) settings.Folder = folder;
        settings.RecordMicrophone = Flag(values, "RecordMicrophone", settings.RecordMicrophone);
        settings.RecordSpeakers = Flag(values, "RecordSpeakers", settings.RecordSpeakers);
        settings.toRecord = Flag(values, "RecorderOn", settings.toRecord);
        settings.MinimizeToTrayEnabled = Flag(values, "MinimizeToTray", settings.MinimizeToTrayEnabled);
        settings.TrayIconHidden = Flag(values, "HideTrayIcon", settings.TrayIconHidden);
        if (values.TryGetValue("MicSourceDevice", out var mic)) settings.MicSourceDevice = mic ?? "";
        if (values.TryGetValue("SpkSourceDevice", out var spk)) settings.SpkSourceDevice = spk ?? "";
        if (values.TryGetValue("Password", out var password)) settings.Password = password ?? "";
        if (values.TryGetValue("BitRateKb", out var rate) && int.TryParse(rate, NumberStyles.Integer, CultureInfo.InvariantCulture, out int kb) && kb > 0)
            settings.BitRateKb = kb;
        return settings;
    }

    private static bool Flag(Dictionary<string, string> values, string key, bool fallback) =>
        values.TryGetValue(key, out var text) && bool.TryParse(text, out bool value) ? value : fallback;

    private static void Save(string path, AppSettings settings)
    {
        var values = Read(path);
        values["RecordingsPath"] = settings.Folder ?? "";
        values["RecordMicrophone"] = settings.RecordMicrophone.ToString();
        values["RecordSpeakers"] = settings.RecordSpeakers.ToString();
        values["MicSourceDevice"] = settings.MicSourceDevice ?? "";
        values["SpkSourceDevice"] = settings.SpkSourceDevice ?? "";
        values["BitRateKb"] = settings.BitRateKb.ToString(CultureInfo.InvariantCulture);
        values["RecorderOn"] = settings.toRecord.ToString();
        values["MinimizeToTray"] = settings.MinimizeToTrayEnabled.ToString();
        values["HideTrayIcon"] = settings.TrayIconHidden.ToString();
        values["Password"] = settings.Password ?? "";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented));
    }
}
