using System;
using System.Collections.Generic;
using System.Linq;

namespace EvtaTec.RecorderPlayer.Models
{
    /// <summary>One entry of the playback device picker.</summary>
    public sealed class PlaybackDeviceOption
    {
        public const string WindowsDefaultLabel = "Windows default";

        /// <summary>Endpoint id; empty for the Windows default.</summary>
        public string Id { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>The saved device is not among the connected ones.</summary>
        public bool IsNotConnected { get; set; }

        public string Display => IsNotConnected ? Name + " (not connected)" : Name;

        public override string ToString() => Display;

        /// <summary>
        /// The picker's entries: the Windows default, then the connected devices (id, name), and
        /// the saved device at the end when it is not connected. <paramref name="selected"/> is
        /// the entry matching the saved id.
        /// </summary>
        public static List<PlaybackDeviceOption> Build(string savedId, string savedName,
            IEnumerable<KeyValuePair<string, string>> connectedDevices, out PlaybackDeviceOption selected)
        {
            var options = new List<PlaybackDeviceOption>
            {
                new PlaybackDeviceOption { Id = "", Name = WindowsDefaultLabel }
            };
            options.AddRange(connectedDevices.Select(d => new PlaybackDeviceOption { Id = d.Key, Name = d.Value }));

            // A blank saved id selects the Windows default.
            if (string.IsNullOrWhiteSpace(savedId))
            {
                selected = options[0];
                return options;
            }

            // Ids compare case-insensitively, as in PlaybackService.
            selected = options.FirstOrDefault(o => string.Equals(o.Id, savedId, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                // An unplugged saved device is kept visible at the end of the list so the choice
                // is not silently lost.
                selected = new PlaybackDeviceOption
                {
                    Id = savedId,
                    Name = string.IsNullOrWhiteSpace(savedName) ? "Saved device" : savedName,
                    IsNotConnected = true
                };
                options.Add(selected);
            }
            return options;
        }
    }
}
