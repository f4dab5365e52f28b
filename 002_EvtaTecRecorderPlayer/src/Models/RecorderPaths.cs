/*
 * Works out where the recorder keeps its settings file, database and recordings, expanding
 * %APPDATA% anew each time a path property is read. GetCurrentRecordingsPath prefers a non-blank
 * RecordingsPath value from the settings JSON. It falls back to the default folder when the file
 * is missing, unreadable, fails to parse or has no usable value.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace EvtaTec.RecorderPlayer.Models
{
    // -----------------------------------------------------------------------
    //  Fixed file contract with DecaRecorder: settings + database under
    //  AppData\Roaming\DECARecorder\, recordings default under
    //  AppData\Roaming\Desktop call recorder\Recordings\
    // -----------------------------------------------------------------------
    public static class RecorderPaths
    {
        public static string SettingsPath => Environment.ExpandEnvironmentVariables(
            @"%APPDATA%\DECARecorder\RSettings.json");

        public static string DatabasePath => Environment.ExpandEnvironmentVariables(
            @"%APPDATA%\DECARecorder\back2.db");

        /// <summary>
        /// The default adds a "Desktop call recordings" subfolder under the ...\Recordings
        /// directory.
        /// </summary>
        public static string DefaultRecordingsPath => Path.Combine(
            Environment.ExpandEnvironmentVariables(@"%APPDATA%\Desktop call recorder\Recordings"),
            "Desktop call recordings");

        public static string GetCurrentRecordingsPath()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // The JSON is read as a flat string-to-string map, and any read or parse error
                    // lands in the catch below, so the default is returned instead.
                    var settings = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(SettingsPath));
                    if (settings != null && settings.TryGetValue("RecordingsPath", out var path) && !string.IsNullOrWhiteSpace(path))
                        return path;
                }
            }
            catch
            {
                // unreadable settings -> fall through to the appdata default
            }
            return DefaultRecordingsPath;
        }
    }
}
