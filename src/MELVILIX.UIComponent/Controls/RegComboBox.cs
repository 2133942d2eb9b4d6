/*
 * Declares a ComboBox subclass whose only member is an empty constructor.
 */
using System.Windows.Controls;

namespace MELVILIX.UIComponent.Controls
{
    public class RegComboBox : ComboBox
    {
        public RegComboBox()
        {
        }
    }
}
