using System;
using System.Linq;
using System.Windows;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>
    /// The accent palette and the surface that goes with it, swapped at runtime.
    ///
    /// Each merged dictionary is replaced whole rather than its entries rewritten, so that
    /// elements holding a <c>StaticResource</c> pick up the new dictionary. MahApps' theme
    /// file is swapped the same way, since its brushes are themselves full of
    /// <c>StaticResource</c>.
    /// </summary>
    public static class AccentPalette
    {
        /// <summary>
        /// These folder fragments identify each level's merged dictionary by substring of its
        /// Source.
        /// </summary>
        private const string PaletteFolder = "/Views/Palettes/";
        private const string SurfaceFolder = "/Views/Themes/";
        private const string MahAppsFolder = "/MahApps.Metro;component/Styles/Themes/";

        /// <summary>
        /// The palette for <paramref name="theme"/>.
        /// </summary>
        /// <param name="theme">The theme to translate into a palette URI.</param>
        /// <returns>A pack URI pointing at the file for <paramref name="theme"/>.</returns>
        public static Uri SourceFor(AccentTheme theme)
        {
            return PaletteSource(theme.ToString());
        }

        /// <summary>
        /// Our own surface brushes for <paramref name="theme"/>, named to match the
        /// theme they carry and swapped in and out whole (see the class summary for why
        /// a rewrite would not hold).
        /// </summary>
        public static Uri SurfaceSourceFor(AccentTheme theme)
        {
            return new Uri(
                "pack://application:,,,/EvtaTec.RecorderPlayer;component/Views/Themes/"
                    + SurfaceName(theme) + ".xaml",
                UriKind.Absolute);
        }

        /// <summary>
        /// MahApps' core framework brushes for <paramref name="theme"/>.
        /// </summary>
        public static Uri MahAppsSourceFor(AccentTheme theme)
        {
            return new Uri(
                "pack://application:,,,/MahApps.Metro;component/Styles/Themes/"
                    + SurfaceName(theme) + ".Blue.xaml",
                UriKind.Absolute);
        }

        private static Uri PaletteSource(string name)
        {
            return new Uri(
                "pack://application:,,,/EvtaTec.RecorderPlayer;component/Views/Palettes/"
                    + name + ".xaml",
                UriKind.Absolute);
        }

        private static string SurfaceName(AccentTheme theme)
        {
            // Every theme except Dark uses the light surface and MahApps' Light file.
            return theme == AccentTheme.Dark ? "Dark" : "Light";
        }

        /// <summary>
        /// The theme for <paramref name="value"/>, ignoring case and surrounding whitespace.
        /// </summary>
        /// <param name="value">The string to parse.</param>
        /// <returns>The matching <see cref="AccentTheme"/>, or <see cref="AccentTheme.Navy"/> when unrecognised.</returns>
        public static AccentTheme Parse(string value)
        {
            // Null and unknown values, including "Navy" itself, fall through to Navy.
            string text = value == null ? "" : value.Trim();
            if (string.Equals(text, "Teal", StringComparison.OrdinalIgnoreCase))
            {
                return AccentTheme.Teal;
            }

            if (string.Equals(text, "Dark", StringComparison.OrdinalIgnoreCase))
            {
                return AccentTheme.Dark;
            }

            return AccentTheme.Navy;
        }

        /// <summary>
        /// Applies <paramref name="theme"/> to <paramref name="resources"/> (the application's own dictionary when omitted).
        /// </summary>
        /// <param name="theme">The theme to apply.</param>
        /// <param name="resources">The dictionary to edit; the current application's when <see langword="null"/>.</param>
        public static void Apply(AccentTheme theme, ResourceDictionary resources = null)
        {
            resources = resources ?? Application.Current?.Resources;
            if (resources == null)
            {
                return;
            }

            var merged = resources.MergedDictionaries;

            // Three levels, in order: MahApps' brushes, then our surface, then the palette.
            // Each level is replaced in place while it is already present.
            int index = -1;
            index = Ensure(merged, MahAppsFolder, MahAppsSourceFor(theme), index);
            index = Ensure(merged, SurfaceFolder, SurfaceSourceFor(theme), index);
            // Each Ensure returns the position used, so a missing lower level goes right after the
            // level above.
            Ensure(merged, PaletteFolder, SourceFor(theme), index);
        }

        /// <summary>
        /// Makes sure the dictionary at <paramref name="folder"/> carries
        /// <paramref name="source"/>, replacing it in place if it already does and
        /// otherwise placing it just after <paramref name="after"/>.
        /// Returns the index used, for the next level down.
        /// </summary>
        private static int Ensure(System.Collections.ObjectModel.Collection<ResourceDictionary> merged,
            string folder, Uri source, int after)
        {
            ResourceDictionary current = merged.FirstOrDefault(
                d => InFolder(d, folder));

            if (current != null)
            {
                int position = merged.IndexOf(current);
                // An unchanged source is kept, so re-applying the same theme does not reload the
                // dictionary.
                if (!SameSource(current, source))
                {
                    // Replaced through the indexer so the position, and with it the lookup order,
                    // stays the same.
                    merged[position] = new ResourceDictionary { Source = source };
                }

                return position;
            }

            int insert;
            if (after >= 0)
            {
                insert = after + 1;
            }
            else
            {
                // Nothing of this level is merged yet: before our surface or palette if
                // either is there, else at the end.
                var below = merged.FirstOrDefault(
                    d => InFolder(d, SurfaceFolder) || InFolder(d, PaletteFolder));
                // With no level above to follow, MahApps goes in front of our own levels so they
                // still override it.
                insert = below != null ? merged.IndexOf(below) : merged.Count;
            }

            merged.Insert(insert, new ResourceDictionary { Source = source });
            return insert;
        }

        /// <summary>
        /// The palette now applied, or <see langword="null"/> when ours is not merged at all.
        /// </summary>
        /// <param name="resources">The dictionary to inspect; the current application's when <see langword="null"/>.</param>
        /// <returns>The theme whose file is merged, or <see langword="null"/> when ours is not merged at all.</returns>
        public static AccentTheme? Active(ResourceDictionary resources = null)
        {
            resources = resources ?? Application.Current?.Resources;

            var current = resources?.MergedDictionaries
                .FirstOrDefault(d => InFolder(d, PaletteFolder));

            if (current == null)
            {
                return null;
            }

            // Returns the first enum value whose palette file matches the merged one; a palette
            // file for no known theme gives null.
            foreach (AccentTheme theme in Enum.GetValues(typeof(AccentTheme)))
            {
                if (SameSource(current, SourceFor(theme)))
                {
                    return theme;
                }
            }

            return null;
        }

        /// <summary>
        /// Dictionaries with no Source, i.e. built inline, never match any level.
        /// </summary>
        private static bool InFolder(ResourceDictionary d, string folder)
        {
            return d.Source != null
                && d.Source.OriginalString.IndexOf(folder, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool SameSource(ResourceDictionary d, Uri source)
        {
            // Called only on dictionaries already found by folder, which have a Source.
            string actual = d.Source.OriginalString;
            string wanted = source.OriginalString;

            // A merged dictionary may be referred to through its assembly name rather
            // than ours, so compare on the file component rather than the whole URI.
            string file = wanted.Substring(wanted.LastIndexOf('/') + 1);
            // Matches on the file name alone; e.g. wanted ".../Palettes/Teal.xaml" matches any
            // source ending "/Teal.xaml".
            return actual.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase);
        }
    }
}
