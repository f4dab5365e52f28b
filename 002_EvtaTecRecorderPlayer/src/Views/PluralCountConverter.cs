/*
 * Formats a count followed by the noun given as the parameter, adding "s" for every count except
 * 1. For example, 0 gives "0 items" and 1 gives "1 item".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>n → "n word" / "n words". Parameter: singular noun (default "item").</summary>
    public sealed class PluralCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not an int, null included, is shown as 0.
            int n = value is int ? (int)value : 0;
            string noun = parameter as string ?? "item";
            return n == 1 ? "1 " + noun : n + " " + noun + "s";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
