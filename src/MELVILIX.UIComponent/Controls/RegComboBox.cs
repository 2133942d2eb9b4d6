using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;

namespace MELVILIX.UIComponent.Controls
{
    /// <summary>
    /// Named ComboBox subclass with no added behaviour, so styles can target it apart from plain
    /// ComboBox.
    /// </summary>
    public class RegComboBox : ComboBox
    {
        public RegComboBox()
        {
        }
    }
}
