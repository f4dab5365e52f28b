using System;
using System.Globalization;
using System.Windows.Data;

namespace EvtaTec.RecorderPlayer.Views
{
    /// <summary>
    /// Two-way equality bridge for <see cref="System.Windows.Controls.Primitives.ToggleButton"/>
    /// radio styling: checked when the bound integer equals the integer parsed from the
    /// converter parameter. ConvertBack writes that integer only on a checked transition and
    /// returns <see cref="System.Windows.Data.Binding.DoNothing"/> otherwise, so toggling off
    /// never changes the bound value.
    /// </summary>
    public sealed class IntEqualsConverter : IValueConverter
    {
        /// <summary>
        /// Returns false rather than throwing when the value is not an int or the parameter does
        /// not parse; e.g. value 2 with parameter "2" gives true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int && parameter is string
                && int.TryParse((string)parameter, out int target)
                && (int)value == target;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // Unchecked or null states return DoNothing, so the source keeps its value when
            // another button takes over.
            return value is bool && (bool)value && parameter is string
                && int.TryParse((string)parameter, out int target)
                    ? target
                    : Binding.DoNothing;
        }
    }
}
