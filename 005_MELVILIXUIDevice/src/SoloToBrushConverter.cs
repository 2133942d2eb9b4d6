using System;
using System.Windows.Data;
using System.Globalization;

namespace MELVILIX.UIDevice
{
    public partial class SoloToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Only the exact string "Red" maps back to true, by ordinal comparison.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string s && s == "Red"; 
        }
    }
}
