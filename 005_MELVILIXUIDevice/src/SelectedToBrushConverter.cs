using System;
using System.Windows.Data;

namespace MELVILIX.UIDevice
{
    public partial class SelectedToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Only the exact string "Red" maps back to true, by ordinal comparison.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is string s && s == "Red";
        }
    }
}
