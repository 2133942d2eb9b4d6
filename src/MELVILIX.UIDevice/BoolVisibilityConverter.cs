using System;
using System.Windows.Data;
using System.Windows; // Added for Visibility

namespace MELVILIX.UIDevice
{
    public class BoolVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives Visible, so null, false and non-bool values all collapse the
        /// element.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Defensively handle null or other types. Default to Collapsed.
            return (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Visible maps back to true and anything else to false, the reverse of Convert.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack is not typically needed for this scenario.
            return value is Visibility v && v == Visibility.Visible;
        }
    }
}
