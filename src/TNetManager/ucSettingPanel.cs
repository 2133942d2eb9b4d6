using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using MELVILIX.UIComponent.Controls;

namespace TNetManager
{
    /// <summary>
    /// A titled settings panel bound to a group or device model: each row is a toggle, a button
    /// with its state, a number field with arrows or a reading.
    /// </summary>
    public class ucSettingPanel : UserControl
    {
        private readonly StackPanel _rows = new StackPanel();

        public ucSettingPanel(string title, object model)
        {
            DataContext = model;
            _rows.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(0, 4, 0, 4) });
            Content = new Border
            {
                Child = _rows,
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x44, 0x47, 0x4D)),
            };
        }

        private Grid Row(string label, UIElement control)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            _rows.Children.Add(row);
            return row;
        }

        /// <summary>
        /// A toggle whose state is the model's flag; the command runs after the flag has changed.
        /// </summary>
        public ucSettingPanel Toggle(string label, string path, ICommand command = null, object parameter = null)
        {
            var toggle = new RegToggleButton { Content = label, Command = command, CommandParameter = parameter, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 90 };
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            Row(label, toggle);
            return this;
        }

        /// <summary>
        /// A button for a command that reads the flag before it changes; the flag is shown beside it.
        /// </summary>
        public ucSettingPanel Action(string label, string statePath, ICommand command, object parameter = null)
        {
            var panel = new DockPanel();
            var state = new CheckBox { IsEnabled = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            if (statePath != null) state.SetBinding(ToggleButton.IsCheckedProperty, new Binding(statePath) { Mode = BindingMode.OneWay });
            DockPanel.SetDock(state, Dock.Right);
            panel.Children.Add(state);
            panel.Children.Add(new RegButton { Content = label, Command = command, CommandParameter = parameter, HorizontalAlignment = HorizontalAlignment.Left });
            if (statePath == null) state.Visibility = Visibility.Collapsed;
            Row(label, panel);
            return this;
        }

        /// <summary>
        /// A number field: typing (on focus loss), the arrows and the wheel change the model's value
        /// within min..max; the apply command runs after each arrow step and when the field loses focus.
        /// </summary>
        public ucSettingPanel Number(string label, string path, double min, double max, double step, ICommand apply = null)
        {
            var box = new RegTextBoxNumber { MinValue = min, MaxValue = max, Step = step, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
            // The text reaches the model on focus loss or a step, so "2." is not written back as "2" while typing.
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            void Apply(RegTextBoxNumber target)
            {
                target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (apply?.CanExecute(null) == true) apply.Execute(null);
            }
            void Step(RegTextBoxNumber target, int direction)
            {
                double.TryParse(target.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
                value = Math.Clamp(Math.Round(value + direction * target.Step, 2), target.MinValue, target.MaxValue);
                target.Text = value.ToString(CultureInfo.InvariantCulture);
                Apply(target);
            }
            box.ArrowUpCommand = new RelayCommand<RegTextBoxNumber>(t => Step(t, 1));
            box.ArrowDownCommand = new RelayCommand<RegTextBoxNumber>(t => Step(t, -1));
            box.LostFocusCommand = new RelayCommand<RegTextBoxNumber>(Apply);
            Row(label, box);
            return this;
        }

        public ucSettingPanel Reading(string label, string path, string format = null, IValueConverter converter = null)
        {
            var text = new TextBlock { Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            text.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, StringFormat = format, Converter = converter });
            Row(label, text);
            return this;
        }
    }

    /// <summary>
    /// The header of the settings area: the group or device name and its number of devices.
    /// </summary>
    public class ucIDGroup : UserControl
    {
        public ucIDGroup(string curHeader, string curTag, int nDeviceNum)
        {
            Tag = curTag;
            Content = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 6),
                Children =
                {
                    new TextBlock { Text = curHeader, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White },
                    new TextBlock { Text = $"ID {curTag}   {nDeviceNum} device(s)", Foreground = System.Windows.Media.Brushes.White, Opacity = 0.7 },
                }
            };
        }
    }
}
