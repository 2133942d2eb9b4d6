/*
 * Provides number helpers that do not depend on the user's culture, plus a TextBox for numeric
 * entry that steps its value with the mouse wheel. NumberFormatHelper accepts either ',' or '.' as
 * the decimal separator when parsing and always formats with '.', so text and values convert the
 * same way under any locale. RegTextBoxNumber passes its Loaded, LostFocus and KeyDown events on
 * to bindable commands. On a wheel turn it parses Text, adds or subtracts Step, clamps the result
 * between MinValue and MaxValue, rounds it to Step's decimal places, writes Text back and then
 * runs the up or down arrow command. DebounceDelay, State and GainState are plain dependency
 * properties that this class stores but does not act on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELVILIX.UIComponent.Controls
{
    /// <summary>
    /// Neutral culture-safe number parsing and formatting helpers.
    /// </summary>
    public static class NumberFormatHelper
    {
        /// <summary>
        /// Tries to parse double using neutral culture.
        /// Accepts both '.' and ',' as decimal separators, normalizes to '.'.
        /// </summary>
        public static bool TryParseDouble(string input, out double result)
        {
            // Null, empty or all-whitespace input fails and sets result to 0, so a caller can fall
            // back without checking the text first.
            if (string.IsNullOrWhiteSpace(input))
            {
                result = 0;
                return false;
            }

            // Trimming and turning ',' into '.' lets both "1,5" and " 1.5 " parse as 1.5, but
            // "1,234.5" becomes "1.234.5" and fails.
            var normalized = input.Trim().Replace(',', '.');
            // NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point
            // and an exponent, so "-2.5e1" yields -25; it does not allow thousands separators.
            return double.TryParse(normalized, NumberStyles.Float, InvariantCulture, out result);
        }

        /// <summary>
        /// Formats double value with a fixed number of decimal places using neutral culture.
        /// </summary>
        public static string FormatDouble(double value, int decimalPlaces)
        {
            // The "F" format pads or rounds to exactly decimalPlaces digits, so 3 with 2 places
            // gives "3.00" and 2.36 with 1 place gives "2.4".
            return value.ToString($"F{decimalPlaces}", InvariantCulture);
        }

        /// <summary>
        /// Normalizes input text: replaces ',' with '.' for consistent parsing.
        /// </summary>
        public static string NormalizeInput(string input)
        {
            // Unlike TryParseDouble, this does not trim the input, and it turns null into an empty
            // string instead of reporting failure.
            return input?.Replace(',', '.') ?? string.Empty;
        }

        private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;
    }

    public class RegTextBoxNumber : TextBox
    {
        /// <summary>
        /// The arrow commands run after a wheel step has already rewritten Text, and they receive
        /// the control itself as their parameter.
        /// </summary>
        public static readonly DependencyProperty ArrowUpCommandProperty =
            DependencyProperty.Register("ArrowUpCommand", typeof(ICommand), typeof(RegTextBoxNumber), new PropertyMetadata(null));

        public static readonly DependencyProperty ArrowDownCommandProperty =
            DependencyProperty.Register("ArrowDownCommand", typeof(ICommand), typeof(RegTextBoxNumber), new PropertyMetadata(null));

        /// <summary>
        /// MinValue and MaxValue limit only the wheel stepping; text that is typed in is not
        /// clamped by this class.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(RegTextBoxNumber), new PropertyMetadata(100d));

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(RegTextBoxNumber), new PropertyMetadata(0d));

        /// <summary>
        /// Step sets the wheel increment, and its count of decimal digits sets how many places the
        /// stepped value is shown with.
        /// </summary>
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register("Step", typeof(double), typeof(RegTextBoxNumber), new PropertyMetadata(1d));

        public static readonly DependencyProperty LoadedCommandProperty =
            DependencyProperty.Register("LoadedCommand", typeof(ICommand), typeof(RegTextBoxNumber), new PropertyMetadata(null));

        public static readonly DependencyProperty LostFocusCommandProperty =
            DependencyProperty.Register("LostFocusCommand", typeof(ICommand), typeof(RegTextBoxNumber), new PropertyMetadata(null));

        public static readonly DependencyProperty KeyDownCommandProperty =
            DependencyProperty.Register("KeyDownCommand", typeof(ICommand), typeof(RegTextBoxNumber), new PropertyMetadata(null));

        public static readonly DependencyProperty DebounceDelayProperty =
            DependencyProperty.Register("DebounceDelay", typeof(int), typeof(RegTextBoxNumber), new PropertyMetadata(0));

        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register("State", typeof(int), typeof(RegTextBoxNumber), new PropertyMetadata(0));

        public static readonly DependencyProperty GainStateProperty =
            DependencyProperty.Register("GainState", typeof(int), typeof(RegTextBoxNumber), new PropertyMetadata(0));

        public ICommand ArrowUpCommand
        {
            get => (ICommand)GetValue(ArrowUpCommandProperty);
            set => SetValue(ArrowUpCommandProperty, value);
        }

        public ICommand ArrowDownCommand
        {
            get => (ICommand)GetValue(ArrowDownCommandProperty);
            set => SetValue(ArrowDownCommandProperty, value);
        }

        public double MaxValue
        {
            get => (double)GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        public double MinValue
        {
            get => (double)GetValue(MinValueProperty);
            set => SetValue(MinValueProperty, value);
        }

        public double Step
        {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        public ICommand? LoadedCommand
        {
            get => (ICommand?)GetValue(LoadedCommandProperty);
            set => SetValue(LoadedCommandProperty, value);
        }

        public ICommand? LostFocusCommand
        {
            get => (ICommand?)GetValue(LostFocusCommandProperty);
            set => SetValue(LostFocusCommandProperty, value);
        }

        public ICommand? KeyDownCommand
        {
            get => (ICommand?)GetValue(KeyDownCommandProperty);
            set => SetValue(KeyDownCommandProperty, value);
        }

        public int DebounceDelay
        {
            get => (int)GetValue(DebounceDelayProperty);
            set => SetValue(DebounceDelayProperty, value);
        }

        public int State
        {
            get => (int)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        public int GainState
        {
            get => (int)GetValue(GainStateProperty);
            set => SetValue(GainStateProperty, value);
        }

        /// <summary>
        /// Points the default style key at this type, so WPF looks for a style keyed to
        /// RegTextBoxNumber rather than using the plain TextBox style.
        /// </summary>
        static RegTextBoxNumber()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RegTextBoxNumber), new FrameworkPropertyMetadata(typeof(RegTextBoxNumber)));
        }

        public RegTextBoxNumber()
        {
            // Handlers are attached per instance, and each one reads its command when its event
            // fires, so a command bound later still takes effect.
            Loaded += RegTextBoxNumber_Loaded;
            LostFocus += RegTextBoxNumber_LostFocus;
            KeyDown += RegTextBoxNumber_KeyDown;
            PreviewMouseWheel += RegTextBoxNumber_PreviewMouseWheel;
        }

        private void RegTextBoxNumber_Loaded(object sender, RoutedEventArgs e)
        {
            // A null command, or one whose CanExecute returns false, is skipped; the control
            // itself is passed to both CanExecute and Execute.
            if (LoadedCommand?.CanExecute(this) == true)
            {
                LoadedCommand.Execute(this);
            }
        }

        private void RegTextBoxNumber_LostFocus(object sender, RoutedEventArgs e)
        {
            if (LostFocusCommand?.CanExecute(this) == true)
            {
                LostFocusCommand.Execute(this);
            }
        }

        private void RegTextBoxNumber_KeyDown(object sender, KeyEventArgs e)
        {
            // Unlike the Loaded and LostFocus handlers, this one passes the key event args, so the
            // command can read the key and set Handled.
            if (KeyDownCommand?.CanExecute(e) == true)
            {
                KeyDownCommand.Execute(e);
            }
        }

        /// <summary>
        /// PreviewMouseWheel tunnels down the tree, so this handler runs before the TextBox or a
        /// surrounding scroll viewer handles the wheel.
        /// </summary>
        private void RegTextBoxNumber_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A disabled box leaves e.Handled false, so the wheel event keeps routing to its
            // parents.
            if (!IsEnabled)
            {
                return;
            }

            // Text that does not parse, including empty text, counts as 0, so with the default
            // settings a wheel-up on an empty box gives "1".
            if (!NumberFormatHelper.TryParseDouble(Text, out var currentValue))
            {
                currentValue = 0;
            }

            // Only the sign of Delta matters, so an event carrying several notches still moves the
            // value by a single Step.
            var delta = e.Delta > 0 ? Step : -Step;
            // For example, with the defaults, Text "99.5" and a wheel-up give 100.5, which is
            // clamped to 100; Math.Clamp throws if MinValue is greater than MaxValue.
            var nextValue = Math.Clamp(currentValue + delta, MinValue, MaxValue);
            // Rounding removes binary drift: with Step 0.1, stepping up from 0.2 gives
            // 0.30000000000000004, which rounds to 0.3.
            nextValue = Math.Round(nextValue, GetDecimalPlaces(Step));
            // Setting Text here updates a binding on Text that follows each change before the arrow
            // command runs; with a binding that updates on focus loss, the arrow command applies the text.
            Text = NumberFormatHelper.FormatDouble(nextValue, GetDecimalPlaces(Step));

            // The command follows the sign of delta rather than e.Delta, so with a zero or
            // negative Step a wheel-up runs ArrowDownCommand.
            if (delta > 0)
            {
                // Neither arrow command has CanExecute checked before it runs.
                ArrowUpCommand?.Execute(this);
            }
            else
            {
                ArrowDownCommand?.Execute(this);
            }

            // Marking the event handled stops an enclosing scroll viewer from also scrolling, even
            // when no arrow command is bound.
            e.Handled = true;
        }

        /// <summary>
        /// Counts the digits after '.' in the invariant text of step, so 0.25 gives 2 and 1 gives
        /// 0; a step printed in exponent form such as 1E-05 has no '.' and gives 0.
        /// </summary>
        private static int GetDecimalPlaces(double step)
        {
            var stepText = step.ToString(CultureInfo.InvariantCulture);
            var dotIndex = stepText.IndexOf('.');
            return dotIndex >= 0 ? stepText.Length - dotIndex - 1 : 0;
        }
    }
}
