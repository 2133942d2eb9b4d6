/*
 * Declares the partial code-behind type of a resource dictionary, with an empty constructor.
 */
using System.Windows;

namespace MELVILIX.UIComponent.Controls
{
    public partial class RegTextBoxNumberResources : ResourceDictionary
    {
        public RegTextBoxNumberResources()
        {
        }
    }
}
