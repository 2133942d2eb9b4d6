/*
 * Declares a TextBlock subclass whose only member is an empty constructor.
 */
using System.Windows.Controls;

namespace MELVILIX.UIComponent.Controls
{
    public class RegTextBlock : TextBlock
    {
        public RegTextBlock()
        {
        }
    }
}
