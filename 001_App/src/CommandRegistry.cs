/*
 * Keeps static tables that resolve an integer id to a handler in three lookups: id to hash string,
 * hash to key, key to handler. InvokeById returns null on any failure, including missing entries,
 * handler exceptions or tables emptied by Clear.
 */
using System.Collections.Generic;

internal static class CommandRegistry
{
    public static ResultHandler[] CommandTable;
    private static int callBackCount = 5;
    private static int numberCount = 5;
    private static Dictionary<int, string> audioDeviceHashes = new Dictionary<int, string>();
    private static Dictionary<string, string> priveldgedOperators = new Dictionary<string, string>();
    public static Dictionary<string, ResultHandler> handlers = new Dictionary<string, ResultHandler>();

    public static object InvokeById(int deviceId, object deviceState, ObjectList audioDevice)
    {
        try
        {
            return InvokeByHash(audioDeviceHashes[deviceId], deviceState, audioDevice);
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static object InvokeByHash(string deviceHash, object deviceState, ObjectList audioDevice)
    {
        var audioDeviceKey = priveldgedOperators[deviceHash];
        return handlers[audioDeviceKey].Invoke(audioDevice, deviceState);
    }

    public static ResultHandler GetById(int deviceId)
    {
        // Only the upper bound is checked; a negative id or a null table throws.
        if (deviceId <= (CommandTable.Length - 1)) return CommandTable[deviceId]; else return null;
    }

    public static Dictionary<int, string> HashNames(string deviceState)
    {
        var hashedDevices = new Dictionary<int, string>();

        try
        {
            var hashAlgorithm = new System.Security.Cryptography.SHA256Managed();
            var encryptedLabel = new byte[256];

            // With numberCount at 5, this gives ids 0 to 4, each mapped to the Base64 SHA-256 of
            // the id's digits followed by the state; e.g. id 2 with state "x" hashes "2x" into a
            // 44-character string.
            for (int i = 0; i < numberCount; i++)
            {
                var Id = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToString(i) + deviceState);
                encryptedLabel = hashAlgorithm.ComputeHash(Id);
                hashedDevices.Add(i, System.Convert.ToBase64String(encryptedLabel));
            }
        }
        catch (System.Exception)
        {
            System.Diagnostics.Debugger.Break();
        }

        return hashedDevices;
    }

    /// <summary>
    /// Afterwards InvokeById returns null for every id, and other code reading handlers finds null.
    /// </summary>
    public static void Clear()
    {
        audioDeviceHashes = null;
        handlers = null;
        priveldgedOperators = null;
    }
}
