// Stand-in for ReactiveUI.WPF's BooleanToVisibilityTypeConverter: the package is not served.
// Registered as a binding converter by Registrations, so Bind/OneWayBind between a bool and a
// Visibility work without a converter argument, in both directions.
using System;
using System.Windows;

namespace ReactiveUI
{
    /// <summary>
    /// Converts bool to <see cref="Visibility"/> (true is Visible, false Collapsed) and
    /// <see cref="Visibility"/> back to bool (only Visible is true). The conversion hint is ignored.
    /// </summary>
    public class BooleanToVisibilityTypeConverter : IBindingTypeConverter
    {
        /// <summary>The affinity for the two pairs this converter handles; above ReactiveUI's own converters.</summary>
        private const int Affinity = 10;

        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            if (fromType == typeof(bool) && toType == typeof(Visibility))
            {
                return Affinity;
            }

            if (fromType == typeof(Visibility) && toType == typeof(bool))
            {
                return Affinity;
            }

            return 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            if (toType == typeof(Visibility))
            {
                // A missing value (null) shows nothing, like false.
                result = from is bool visible && visible ? Visibility.Visible : Visibility.Collapsed;
                return true;
            }

            if (toType == typeof(bool))
            {
                result = from is Visibility visibility && visibility == Visibility.Visible;
                return true;
            }

            result = null;
            return false;
        }
    }
}
