using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

/// <summary>Where the activation key and the last good licence state are kept for this user.</summary>
internal static class ActivationFiles
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DesktopCallRecorder", "activation");
}

/// <summary>Keeps the activation key in the user's application data.</summary>
internal sealed class ActivationKeyStore : KeyStore
{
    private readonly ActivationCache cache;
    private readonly string path;

    /// <param name="cache">Tells whether the stored key still holds a confirmed licence.</param>
    public ActivationKeyStore(ActivationCache cache, string path = null)
    {
        this.cache = cache;
        this.path = path ?? Path.Combine(ActivationFiles.Folder, "key");
    }

    public bool TryGetActivationKey(out Guid key)
    {
        key = Guid.Empty;
        try
        {
            return File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out key);
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("KeyStore: could not read the key. {message}", ex.Message);
            return false;
        }
    }

    public void SetActivationKey(Guid key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, key.ToString());
    }

    /// <summary>
    /// A key is forgotten once nothing confirms its licence any more: the activation cache holds no
    /// answer that activated it. A key whose licence was confirmed stays, across restarts too.
    /// </summary>
    public void ClearActivation()
    {
        if (!File.Exists(path) || TryGetActivationKey(out Guid key) && cache.TryGetLastSeen(key) != null) return;
        try { File.Delete(path); }
        catch (Exception ex) { DiagnosticLog.LogWarning("KeyStore: could not clear the key. {message}", ex.Message); }
    }
}

/// <summary>Keeps the last good licence state in the user's application data.</summary>
internal sealed class ActivationStateFile : ActivationFileStore
{
    private readonly string path;

    public ActivationStateFile(string path = null)
    {
        this.path = path ?? Path.Combine(ActivationFiles.Folder, "state.json");
    }

    public bool TryStore(string key, string deviceId, LicenseRecord license)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(new { Key = key, DeviceId = deviceId, License = license }));
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("ActivationStateFile: could not store the state. {message}", ex.Message);
            return false;
        }
    }

    public void Clear()
    {
        try { File.Delete(path); }
        catch (Exception) { }
    }
}

/// <summary>This computer's identity: from WMI on Windows, from the machine id elsewhere.</summary>
internal sealed class MachineIdentity : DeviceIdentityProvider
{
    public ActivationCodes.DeviceIdentity GetDeviceSpecifications()
    {
        var identity = new ActivationCodes.DeviceIdentity { CN = Environment.MachineName };
        if (OperatingSystem.IsWindows())
        {
            identity.PI = Wmi("Win32_Processor", "ProcessorId");
            identity.PR = Wmi("Win32_ComputerSystemProduct", "Name");
            identity.MID = Wmi("Win32_ComputerSystemProduct", "UUID");
        }
        else
        {
            identity.PR = Environment.OSVersion.ToString();
            identity.MID = ReadFirst("/etc/machine-id", "/var/lib/dbus/machine-id");
        }
        identity.h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("|", identity.CN, identity.PI, identity.PR, identity.MID))));
        return identity;
    }

    /// <summary>The first 16 bytes of the identity's hash.</summary>
    public Guid GetDeviceId()
    {
        return new Guid(Convert.FromHexString(GetDeviceSpecifications().h).Take(16).ToArray());
    }

    private static string Wmi(string className, string property)
    {
        try
        {
            using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
            {
                foreach (ManagementBaseObject item in searcher.Get())
                    return item[property]?.ToString()?.Trim() ?? "";
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning("MachineIdentity: WMI {className} failed. {message}", className, ex.Message);
        }
        return "";
    }

    private static string ReadFirst(params string[] paths)
    {
        foreach (var p in paths)
        {
            try { if (File.Exists(p)) return File.ReadAllText(p).Trim(); }
            catch (Exception) { }
        }
        return "";
    }
}
