/*
 * Picks the selected or plain mute button image path from a bool, and maps only the selected path
 * back to true.
 */
using System;
using System.Windows.Data;

namespace MELVILIX.UIDevice
{
    public class MuteImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws for null or a non-bool value.
            return (bool)value ? "Images/btn_mute_selected.png" : "Images/btn_mute.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is string s && s == "Images/btn_mute_selected.png";
        }
    }
}
