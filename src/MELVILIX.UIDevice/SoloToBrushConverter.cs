/*
 * Maps the solo flag to a red brush when true and dim grey otherwise, null and non-bool included;
 * ConvertBack yields true only for the string "Red".
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace MELVILIX.UIDevice
{
    public partial class SoloToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Solo on is drawn red, off grey.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool b && b ? Brushes.Red : Brushes.DimGray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string s && s == "Red"; 
        }
    }
}
