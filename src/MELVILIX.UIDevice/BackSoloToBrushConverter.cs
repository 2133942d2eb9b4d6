using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MELVILIX.UIDevice
{
    /// <summary>
    /// Foreground of the solo badge: white on the red "solo on" background, red on grey when off.
    /// </summary>
    public class BackSoloToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Brushes.White : Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// The solo badge shows on output devices; a network processor (sub-type 96) has none.
    /// </summary>
    public class TsSoloVisibilityByTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int subType && subType == 96 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
