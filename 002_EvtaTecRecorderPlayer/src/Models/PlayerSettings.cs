using System;
using System.IO;
using Newtonsoft.Json;

namespace EvtaTec.RecorderPlayer.Models
{
    /// <summary>
    /// The player's own preferences, stored as JSON in the user's application-data folder.
    /// </summary>
    public sealed class PlayerSettings
    {
        /// <summary>The settings file in the user's application-data folder.</summary>
        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorreRo",
            "PlayerSettings.json");

        /// <summary>Mixes playback down to mono.</summary>
        public bool MixToMono { get; set; } = true;

        /// <summary>
        /// The output device to play through, by endpoint id. Empty means the Windows default.
        /// </summary>
        public string PlaybackDeviceId { get; set; } = "";

        /// <summary>The chosen device's name, kept for display when the device is unplugged.</summary>
        public string PlaybackDeviceName { get; set; } = "";

        /// <summary>Loads the settings; missing or damaged file gives defaults (never throws).</summary>
        public static PlayerSettings Load(string path = null)
        {
            path = path ?? DefaultPath;
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<PlayerSettings>(File.ReadAllText(path)) ?? new PlayerSettings();
            }
            catch { /* corrupt settings file -> defaults */ }
            return new PlayerSettings();
        }

        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            // Creates the settings folder on first save; IO errors propagate to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>Raised after <see cref="Update"/> has saved a change.</summary>
        public static event Action Changed;

        /// <summary>
        /// The one way to change a setting at runtime: reads the file, applies
        /// <paramref name="change"/>, saves it and raises <see cref="Changed"/>.
        /// </summary>
        public static PlayerSettings Update(Action<PlayerSettings> change, string path = null)
        {
            // Reads the file again rather than using a cached copy, so the change is applied to
            // the latest saved values. A file that is there but can't be read just now throws
            // here instead of loading as defaults that the save would write over it.
            path = path ?? DefaultPath;
            if (File.Exists(path)) File.ReadAllText(path);
            var settings = Load(path);
            change(settings);
            settings.Save(path);
            // Raised synchronously on the caller's thread after the file is written, so handlers
            // that call Load see the new value.
            Changed?.Invoke();
            return settings;
        }
    }
}
