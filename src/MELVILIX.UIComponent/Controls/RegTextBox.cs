/*
 * Declares a TextBox subclass whose only member is an empty constructor.
 */
using System.Windows.Controls;

namespace MELVILIX.UIComponent.Controls
{
    public class RegTextBox : TextBox
    {
        public RegTextBox()
        {
        }
    }
}
