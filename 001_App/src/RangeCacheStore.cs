/*
 * Keeps one cached activation answer as a JSON file in a folder under the user's application data
 * directory. Store writes it, creating the folder if needed. TryGetLastSeen and TryRetrieve read
 * it back and pass it to licence code to get a date range or a licence record. Read or parse
 * failures are logged and yield null, and Clear ignores any error from the delete.
 */
using System;
using System.IO;
using ActivationCodes;
using Newtonsoft.Json;

internal sealed class RangeCacheStore : ActivationCache
{
    private string GetCacheDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringLookup.ape(-666971757));
    }

    private string GetCacheFilePath()
    {
        return Path.Combine(GetCacheDirectory(), StringLookup.ape(-666971764));
    }

    /// <summary>
    /// Returns null at once when no cached file exists; otherwise the parsed answer and id go to
    /// TryLoadLicense, whose result is returned as is.
    /// </summary>
    public DateRange? TryGetLastSeen(Guid id)
    {
        if (!Exists())
        {
            return default(DateRange?);
        }

        try
        {
            var response = JsonConvert.DeserializeObject<ActivationResponse>(File.ReadAllText(GetCacheFilePath()));
            return LicenseValidator.TryLoadLicense(response, id);
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning(StringLookup.ape(-666971704), new object[] { ex.Message });
            return default(DateRange?);
        }
    }

    public void Store(ActivationResponse response)
    {
        if (!Directory.Exists(GetCacheDirectory()))
        {
            Directory.CreateDirectory(GetCacheDirectory());
        }

        // Overwrites any earlier cached answer in full.
        var s = JsonConvert.SerializeObject(response);
        File.WriteAllText(GetCacheFilePath(), s);
    }

    public void Clear()
    {
        try
        {
            File.Delete(GetCacheFilePath());
        }
        catch
        {
        }
    }

    /// <summary>The licence the cached answer carries; null when there is none or it can't be read.</summary>
    public LicenseRecord? TryRetrieve()
    {
        if (!Exists())
        {
            return null;
        }

        try
        {
            return LicenseCrypto.ConvertToLicense(JsonConvert.DeserializeObject<ActivationResponse>(File.ReadAllText(GetCacheFilePath())));
        }
        catch (Exception ex)
        {
            DiagnosticLog.LogWarning(StringLookup.ape(-666971704), new object[] { ex.Message });
            return null;
        }
    }

    public bool Exists()
    {
        return File.Exists(GetCacheFilePath());
    }
}
