/*
 * A ComboBox that adds two things: a command that opens or closes its own drop-down, and a string
 * dependency property, SlopeState, which defaults to an empty string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace MELVILIX.UIComponent.Controls
{
    public class RegEQComboBox : ComboBox
    {
        public ICommand DropDownCommand { get; }

        public RegEQComboBox()
        {
            // Each run flips IsDropDownOpen, so a second run closes a list that the first one
            // opened.
            DropDownCommand = new RelayCommand(() => IsDropDownOpen = !IsDropDownOpen);
        }

        public string SlopeState
        {
            get => (string)GetValue(SlopeStateProperty);
            set => SetValue(SlopeStateProperty, value);
        }

        public static readonly DependencyProperty SlopeStateProperty =
            DependencyProperty.Register("SlopeState", typeof(string), typeof(RegEQComboBox), new PropertyMetadata(string.Empty));
    }
}
