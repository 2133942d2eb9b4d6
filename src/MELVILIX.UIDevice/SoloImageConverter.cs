using System;
using System.Windows.Data;
using System.Globalization;

namespace MELVILIX.UIDevice
{
    public class SoloImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws on the cast; true gives the highlighted solo image.
            return (bool)value ? "Images/btn_solo_selected.png" : "Images/btn_solo.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the selected solo path maps back to true, as in Convert.
            return value is string s && s == "Images/btn_solo_selected.png";
        }
    }
}
