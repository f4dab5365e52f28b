using System;
using System.Collections.Generic;
using MahApps.Metro.IconPacks;

namespace EvtaTec.RecorderPlayer.Models
{
    /// <summary>
    /// Which messenger a recording came from, derived from the WAV's "app_tag", and the icon +
    /// brand colour we give it throughout the player. The part after the "|" is the messenger
    /// and everything before it is the capture setup.
    /// </summary>
    public static class MessengerCatalog
    {
        /// <summary>The value the recorder stores when no messenger could be recognised.</summary>
        public const string Unknown = "Unknown";

        /// <returns>The messenger part of an <c>app_tag</c>, or <see cref="Unknown"/> when empty.</returns>
        public static string MessengerFromAppTag(string appTag)
        {
            // Null, empty and whitespace-only tags all map to Unknown.
            if (string.IsNullOrWhiteSpace(appTag)) return Unknown;

            // Everything after the first '|' is the messenger; anything before it is the
            // recording setup.
            int pipe = appTag.IndexOf('|');
            // Example: "loopback+mic|Zoom" gives "Zoom"; a tag without a pipe is taken whole, and
            // a trailing pipe gives Unknown.
            string messenger = (pipe >= 0 ? appTag.Substring(pipe + 1) : appTag).Trim();
            return messenger.Length == 0 ? Unknown : messenger;
        }

        /// <summary>Icon candidates per known messenger.</summary>
        /// <remarks>
        /// Icon kinds come from the MahApps.Metro.IconPacks.Material package and are looked up
        /// by name, so the first kind that exists in the shipped version wins and each entry
        /// can list fallbacks.
        /// </remarks>
        private static readonly Dictionary<string, string[]> IconCandidates = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft Teams"]        = new[] { "MicrosoftTeams" },
            ["Zoom"]                   = new[] { "Video" },
            ["WhatsApp"]               = new[] { "Whatsapp" },
            ["Telegram"]               = new[] { "Telegram", "Send" },
            ["Slack"]                  = new[] { "Slack" },
            ["Signal"]                 = new[] { "Signal", "MessageLockOutline", "MessageOutline" },
            ["Webex"]                  = new[] { "Webcam", "Video" },
            ["Viber"]                  = new[] { "Phone" },
            ["Facebook Messenger"]     = new[] { "FacebookMessenger", "Facebook" },
            ["Google Chrome"]          = new[] { "GoogleChrome" },
            ["Microsoft Edge"]         = new[] { "MicrosoftEdge" },
            ["Line"]                   = new[] { "MessageOutline" },
            ["Skype for Business"]     = new[] { "SkypeBusiness", "Skype" },
            ["Comcast VoiceEdge"]      = new[] { "PhoneClassic", "Phone" },
            ["Bria"]                   = new[] { "PhoneClassic", "Phone" },
            ["Botim"]                  = new[] { "MessageOutline" },
            ["Aircall"]                = new[] { "PhoneClassic", "Phone" },
            ["WeChat"]                 = new[] { "Wechat", "MessageOutline" },
            ["Manual"]                 = new[] { "RecordRec", "Record" },
        };

        /// <returns>The icon for <paramref name="messenger"/>, or a generic phone for unknown messengers.</returns>
        public static PackIconMaterialKind IconFor(string messenger)
        {
            // Matching is case-insensitive; names not in the table, including Unknown, fall to the
            // generic icon.
            if (messenger != null && IconCandidates.TryGetValue(messenger, out string[] kinds))
            {
                foreach (string kind in kinds)
                    if (Enum.TryParse(kind, out PackIconMaterialKind icon)) return icon;
            }
            // default is the enum's zero value, used only if even Phone is missing.
            return Enum.TryParse("Phone", out PackIconMaterialKind generic) ? generic : default;
        }

        /// <summary>The messenger's brand colour; grey for anything we do not recognise.</summary>
        private static readonly Dictionary<string, string> BrandColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft Teams"]        = "#6264A7",
            ["Zoom"]                   = "#2D8CFF",
            ["WhatsApp"]               = "#25D366",
            ["Telegram"]               = "#229ED9",
            ["Slack"]                  = "#611F69",
            ["Signal"]                 = "#3A76F0",
            ["Webex"]                  = "#049FD9",
            ["Viber"]                  = "#7360F2",
            ["Facebook Messenger"]     = "#0084FF",
            ["Google Chrome"]          = "#4285F4",
            ["Microsoft Edge"]         = "#0078D7",
            ["Line"]                   = "#06C755",
            ["Skype for Business"]     = "#00AFF0",
            ["Aircall"]                = "#00B388",
            ["WeChat"]                 = "#07C160",
            ["Manual"]                 = "#DC2626",
        };

        /// <summary>
        /// Used for any messenger without a brand colour, including Unknown and null.
        /// </summary>
        private const string DefaultIconColor = "#5F6A71";

        private static readonly Dictionary<string, System.Windows.Media.Brush> BrushCache =
            new Dictionary<string, System.Windows.Media.Brush>(StringComparer.OrdinalIgnoreCase);

        /// <returns>A (cached, frozen) brush for <paramref name="messenger"/>'s brand colour.</returns>
        public static System.Windows.Media.Brush BrushFor(string messenger)
        {
            // Null shares the Unknown cache entry and therefore the default grey.
            string key = messenger ?? Unknown;
            // The lock guards the shared cache if brushes are requested from several threads.
            lock (BrushCache)
            {
                if (!BrushCache.TryGetValue(key, out System.Windows.Media.Brush brush))
                {
                    if (!BrandColors.TryGetValue(key, out string hex)) hex = DefaultIconColor;
                    brush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                    // Frozen brushes can be shared across threads and elements without change
                    // tracking.
                    brush.Freeze();
                    BrushCache[key] = brush;
                }
                return brush;
            }
        }
    }
}
