/*
 * Declares a ToggleButton subclass whose only member is an empty constructor.
 */
using System.Windows.Controls.Primitives;

namespace MELVILIX.UIComponent.Controls
{
    public class RegToggleButton : ToggleButton
    {
        public RegToggleButton()
        {
        }
    }
}
