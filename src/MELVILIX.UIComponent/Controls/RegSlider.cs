/*
 * Declares a Slider subclass whose only member is an empty constructor.
 */
using System.Windows.Controls;

namespace MELVILIX.UIComponent.Controls
{
    public class RegSlider : Slider
    {
        public RegSlider()
        {
        }
    }
}
