// Stand-in for the glyph data of MahApps.Metro.IconPacks' Material pack: the package is not served.
// Plain placeholder shapes drawn for this stand-in on a 24 x 24 grid, one per PackIconMaterialKind;
// the brand kinds (messenger logos) share one badge shape.
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace MahApps.Metro.IconPacks
{
    internal static class MaterialGlyphs
    {
        /// <summary>The side of the square the glyph paths are drawn on.</summary>
        public const double GridSize = 24;

        /// <summary>The pen width of the stroked parts, in grid units.</summary>
        public const double StrokeWidth = 2;

        /// <summary>A glyph: a part filled with the brush and a part stroked with it; either may be null.</summary>
        internal sealed class Glyph
        {
            public Glyph(Geometry fill, Geometry stroke)
            {
                Fill = fill;
                Stroke = stroke;
            }

            public Geometry Fill { get; }

            public Geometry Stroke { get; }
        }

        private static readonly Dictionary<PackIconMaterialKind, Glyph> Glyphs = Build();

        /// <returns>The glyph of <paramref name="kind"/>, or null for <see cref="PackIconMaterialKind.None"/>.</returns>
        public static Glyph For(PackIconMaterialKind kind)
        {
            return Glyphs.TryGetValue(kind, out Glyph glyph) ? glyph : null;
        }

        private static Dictionary<PackIconMaterialKind, Glyph> Build()
        {
            string ring = Circle(12, 12, 9);
            string micBody = "M9,6 A3,3 0 0 1 15,6 L15,11 A3,3 0 0 1 9,11 Z";
            string micStand = "M6,11 A6,6 0 0 0 18,11 M12,17 L12,21 M8.5,21 L15.5,21";
            string bubble = "M4,4 L20,4 L20,16 L9,16 L4,20 Z";
            var badge = Make(Circle(12, 12, 3.5),
                "M6,3 L18,3 A3,3 0 0 1 21,6 L21,18 A3,3 0 0 1 18,21 L6,21 A3,3 0 0 1 3,18 L3,6 A3,3 0 0 1 6,3 Z");

            var glyphs = new Dictionary<PackIconMaterialKind, Glyph>
            {
                [PackIconMaterialKind.AlertCircleOutline] = Make(Circle(12, 16.5, 1.2), ring + " M12,7 L12,13"),
                [PackIconMaterialKind.CheckCircleOutline] = Make(null, ring + " M8,12.5 L11,15.5 L16.5,9"),
                [PackIconMaterialKind.Close] = Make(null, "M6,6 L18,18 M18,6 L6,18"),
                [PackIconMaterialKind.CloudDownloadOutline] = Make(null,
                    "M7,19 A4.5,4.5 0 0 1 6.5,10 A6,6 0 0 1 17.5,9.5 A4.75,4.75 0 0 1 17,19 Z"
                    + " M12,10.5 L12,16 M9.5,13.5 L12,16 L14.5,13.5"),
                [PackIconMaterialKind.Download] = Make(null, "M12,4 L12,15 M7,10 L12,15 L17,10 M5,20 L19,20"),
                [PackIconMaterialKind.MessageOutline] = Make(null, bubble),
                [PackIconMaterialKind.MessageLockOutline] = Make("M9.5,10 L14.5,10 L14.5,13.5 L9.5,13.5 Z",
                    bubble + " M10.5,10 L10.5,8.5 A1.5,1.5 0 0 1 13.5,8.5 L13.5,10"),
                [PackIconMaterialKind.Microphone] = Make(micBody, micStand),
                [PackIconMaterialKind.MicrophoneOff] = Make(micBody, micStand + " M4,4 L20,20"),
                [PackIconMaterialKind.Pause] = Make("M6,5 L10,5 L10,19 L6,19 Z M14,5 L18,5 L18,19 L14,19 Z", null),
                [PackIconMaterialKind.Phone] = Make(
                    "M6.5,3 L9.5,3 L11,7.5 L9,9.5 A11,11 0 0 0 14.5,15 L16.5,13 L21,14.5 L21,17.5"
                    + " A3.5,3.5 0 0 1 17.5,21 A14.5,14.5 0 0 1 3,6.5 A3.5,3.5 0 0 1 6.5,3 Z", null),
                [PackIconMaterialKind.PhoneClassic] = Make(
                    "M3,10 A9,5 0 0 1 21,10 L21,12 L16,12 L16,10 L8,10 L8,12 L3,12 Z M7,13 L17,13 L19,20 L5,20 Z", null),
                [PackIconMaterialKind.Record] = Make(Circle(12, 12, 7), null),
                [PackIconMaterialKind.RecordRec] = Make(Circle(12, 12, 5), ring),
                [PackIconMaterialKind.Send] = Make("M3,20 L21,12 L3,4 L3,10 L14,12 L3,14 Z", null),
                [PackIconMaterialKind.Stop] = Make("M6,6 L18,6 L18,18 L6,18 Z", null),
                [PackIconMaterialKind.Video] = Make("M3,7 L15,7 L15,17 L3,17 Z M16,10.5 L21,7 L21,17 L16,13.5 Z", null),
                [PackIconMaterialKind.Webcam] = Make(Circle(12, 10, 2.5), Circle(12, 10, 7) + " M12,17 L12,21 M8,21 L16,21"),
                [PackIconMaterialKind.Facebook] = badge,
                [PackIconMaterialKind.FacebookMessenger] = badge,
                [PackIconMaterialKind.GoogleChrome] = badge,
                [PackIconMaterialKind.MicrosoftEdge] = badge,
                [PackIconMaterialKind.MicrosoftTeams] = badge,
                [PackIconMaterialKind.Signal] = badge,
                [PackIconMaterialKind.Skype] = badge,
                [PackIconMaterialKind.SkypeBusiness] = badge,
                [PackIconMaterialKind.Slack] = badge,
                [PackIconMaterialKind.Telegram] = badge,
                [PackIconMaterialKind.Wechat] = badge,
                [PackIconMaterialKind.Whatsapp] = badge,
            };
            return glyphs;
        }

        private static Glyph Make(string fill, string stroke)
        {
            return new Glyph(Parse(fill), Parse(stroke));
        }

        private static Geometry Parse(string data)
        {
            if (data == null)
            {
                return null;
            }

            // Frozen, so one geometry serves every icon on every thread.
            Geometry geometry = Geometry.Parse(data);
            geometry.Freeze();
            return geometry;
        }

        /// <returns>Path data of a closed circle around (<paramref name="cx"/>, <paramref name="cy"/>).</returns>
        private static string Circle(double cx, double cy, double r)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "M{0},{1} A{2},{2} 0 1 0 {3},{1} A{2},{2} 0 1 0 {0},{1} Z", cx - r, cy, r, cx + r);
        }
    }
}
