/*
 * Turns a bool selection flag into a red or dim grey brush for WPF bindings; null and non-bool
 * values give grey, and only the string "Red" converts back to true.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace MELVILIX.UIDevice
{
    public partial class SelectedToBrushConverter : IValueConverter
    {
        /// <summary>
        /// A selected tile is drawn red, any other one grey.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool b && b ? Brushes.Red : Brushes.DimGray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is string s && s == "Red";
        }
    }
}
