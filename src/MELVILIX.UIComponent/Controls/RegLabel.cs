/*
 * Declares a Label subclass whose only member is an empty constructor.
 */
using System.Windows.Controls;

namespace MELVILIX.UIComponent.Controls
{
    public class RegLabel : Label
    {
        public RegLabel()
        {
        }
    }
}
