/*
 * Builds, in code, an EQ editor for one device's EQMainModel. It has a button row, a canvas on
 * which the model's chart series are redrawn as WPF shapes, and a grid with eight band columns
 * bound to lstInputBand[0] to lstInputBand[7]. Band edits reach the model through its commands.
 * Flatten, Save EQ and Load EQ are only raised as FlattenButtonClicked for the hosting window,
 * which calls HandleFlattenConfirmResult for Flatten. WndMessager refreshes, a 200 ms timer and
 * canvas resizes each cause a redraw. Dispose, also run on Unloaded, stops the timer and
 * unregisters from WndMessager.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using MELVILIX.BLCommand;
using MELVILIX.UIComponent;
using MELVILIX.UIComponent.Controls;
using MELVILIX.VMModel;
using TNetManager;

namespace DY.UIControl
{
    /// <summary>
    /// What an EQ editor button asks of its window: "Flatten", "SaveEQ" or "LoadEQ".
    /// </summary>
    public class FlattenEventArgs : EventArgs
    {
        /// <summary>
        /// Set once in the constructor. In this file it is always one of the strings Flatten,
        /// SaveEQ or LoadEQ.
        /// </summary>
        public object Message { get; }

        public FlattenEventArgs(object message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// EQ编辑器：the 8 bands of an EQMainModel, its curves (drawn from EQChartModel's series) and
    /// the EQ buttons.
    /// </summary>
    public class ucEQ : UserControl, IDisposable
    {
        /// <summary>
        /// The order matters: the Type combo's SelectedIndex is bound two-way to nBandType, so
        /// entry n is shown for nBandType n.
        /// </summary>
        private static readonly string[] BandTypes = { "PEQ", "Low shelf", "High shelf", "Low-pass", "High-pass", "Notch" };
        /// <summary>
        /// Bound by index to nSlpoe in the same way, so nSlpoe 0 shows 6 dB/oct.
        /// </summary>
        private static readonly string[] Slopes = { "6 dB/oct", "12 dB/oct", "24 dB/oct", "36 dB/oct" };
        /// <summary>
        /// ToCanvas spreads X values from MinLogF to MaxLogF across the canvas width, and clamps Y
        /// to the range from -MaxDb to +MaxDb over its height.
        /// </summary>
        private const double MinLogF = 1.30103, MaxLogF = 4.30103, MaxDb = 18;

        private readonly EQMainModel _model;
        /// <summary>
        /// ClipToBounds hides any part of a curve whose X falls outside the range from MinLogF to
        /// MaxLogF, since only Y is clamped.
        /// </summary>
        private readonly Canvas _chart = new Canvas { Height = 180, Background = new SolidColorBrush(Color.FromRgb(0x18, 0x19, 0x1B)), ClipToBounds = true };
        /// <summary>
        /// Each tick redraws, so the curves follow series changes even when no WndMessager refresh
        /// arrives.
        /// </summary>
        private readonly DispatcherTimer _redrawTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        /// <summary>
        /// Nothing in this control flattens, saves or loads; the subscriber must act on Message.
        /// </summary>
        public event EventHandler<FlattenEventArgs> FlattenButtonClicked;

        public ucEQ(EQMainModel model)
        {
            _model = model;
            // The relative binding paths below, such as bEQ or lstInputBand[2].dFreq, resolve
            // against this DataContext.
            DataContext = model;

            var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            var eqSwitch = new RegToggleButton { Content = "EQ", Command = model.EQClickCommand, MinWidth = 60 };
            // The toggle writes bEQ through the two-way binding and also runs EQClickCommand.
            eqSwitch.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(model.bEQ)) { Mode = BindingMode.TwoWay });
            buttons.Children.Add(eqSwitch);
            buttons.Children.Add(Button("Flatten", () => FlattenButtonClicked?.Invoke(this, new FlattenEventArgs("Flatten"))));
            buttons.Children.Add(Button("Save EQ", () => FlattenButtonClicked?.Invoke(this, new FlattenEventArgs("SaveEQ"))));
            buttons.Children.Add(Button("Load EQ", () => FlattenButtonClicked?.Invoke(this, new FlattenEventArgs("LoadEQ"))));
            // Copy and Paste bypass the model's commands and send a CommandEQMessage with the
            // device's nVirtualID. model.DeviceModel is read at click time, not at construction.
            buttons.Children.Add(Button("Copy", () => WeakReferenceMessenger.Default.Send(
                new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdCopyClick, model.DeviceModel.nVirtualID))));
            var paste = Button("Paste", () => WeakReferenceMessenger.Default.Send(
                new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdPasteClick, model.DeviceModel.nVirtualID)));
            // Paste is enabled only while bPasteEQ is true.
            paste.SetBinding(IsEnabledProperty, new Binding(nameof(model.bPasteEQ)));
            buttons.Children.Add(paste);
            var test = new RegButton { Command = model.TestSwitchClickCommand };
            // The button's text follows bTestSwitch; the state itself is changed by
            // TestSwitchClickCommand.
            test.SetBinding(ContentControl.ContentProperty, new Binding(nameof(model.bTestSwitch)) { Converter = new BoolTextConverter("Test tone: on", "Test tone: off") });
            buttons.Children.Add(test);

            var bands = new Grid();
            bands.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // One auto-width label column, then eight equal columns; band i goes in column i + 1.
            for (int i = 0; i < 8; i++) bands.ColumnDefinitions.Add(new ColumnDefinition());
            // Row r here must match the rows AddBand fills: 0 band number, 1 type, 2 to 4 the
            // number fields, 5 slope, 6 the unlabelled bypass button.
            string[] rows = { "Band", "Type", "Freq (Hz)", "Q", "Gain (dB)", "Slope", "" };
            for (int r = 0; r < rows.Length; r++)
            {
                bands.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Put(bands, new TextBlock { Text = rows[r], Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, r, 0);
            }
            for (int i = 0; i < 8; i++) AddBand(bands, i);

            // Stacked top to bottom: the buttons, the 180 px chart, then the band grid.
            Content = new StackPanel { Children = { buttons, _chart, bands } };

            // All four message IDs lead to Refresh, which ignores messages for other devices and
            // groups.
            WndMessager.Register((int)MainEventCmd.EQUpdateUICommand, this, Refresh);
            WndMessager.Register((int)MainEventCmd.EQUpdateBandCommand, this, Refresh);
            WndMessager.Register((int)MainEventCmd.EQUpdateGroupCommand, this, Refresh);
            WndMessager.Register((int)MainEventCmd.SaveEQStateCommand, this, Refresh);
            _redrawTimer.Tick += (s, e) => DrawCurves();
            // Before layout the width is 0, and DrawCurves then only clears the canvas.
            _chart.SizeChanged += (s, e) => DrawCurves();
            _redrawTimer.Start();
            // The timer and the handlers are set up only in the constructor. Once the control has
            // been unloaded, they stay off even if it is shown again.
            Unloaded += (s, e) => Dispose();
        }

        private static RegButton Button(string text, Action onClick)
        {
            var button = new RegButton { Content = text };
            button.Click += (s, e) => onClick();
            return button;
        }

        private static void Put(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        private void AddBand(Grid bands, int i)
        {
            // The prefix for every binding of band i. For i = 2, the frequency path becomes
            // lstInputBand[2].dFreq.
            string band = $"lstInputBand[{i}].";
            int column = i + 1;
            Put(bands, new TextBlock { Text = (i + 1).ToString(), Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center }, 0, column);

            var type = new ComboBox { ItemsSource = BandTypes, Margin = new Thickness(1) };
            type.SetBinding(Selector.SelectedIndexProperty, new Binding(band + nameof(InputBandModel.nBandType)) { Mode = BindingMode.TwoWay });
            // DropDownClosed also fires when the selection did not change. The command gets the
            // band index, after the binding has already written nBandType.
            type.DropDownClosed += (s, e) => _model.BindFilterTypeClickCommand.Execute(i);
            Put(bands, type, 1, column);

            // Names are 1-based (txtFreq1 to txtFreq8). Frequency is passed a range of 20 to 20000
            // with step 1, Q a range of 0.1 to 30 with step 0.01, and gain a range of -15 to 15
            // with step 0.1.
            Put(bands, NumberBox($"txtFreq{i + 1}", band + nameof(InputBandModel.dFreq), 20, 20000, 1,
                _model.FreqTextBoxLostFocusCommand, _model.FreqTextBoxKeyDownCommand), 2, column);
            Put(bands, NumberBox($"txtQ{i + 1}", band + nameof(InputBandModel.dQ), 0.1, 30, 0.01,
                _model.QTextBoxLostFocusCommand, _model.QTextBoxKeyDownCommand), 3, column);
            Put(bands, NumberBox($"txtGain{i + 1}", band + nameof(InputBandModel.dGain), -15, 15, 0.1,
                _model.GainTextBoxLostFocusCommand, _model.GainTextBoxKeyDownCommand), 4, column);

            var slope = new ComboBox { ItemsSource = Slopes, Margin = new Thickness(1) };
            slope.SetBinding(Selector.SelectedIndexProperty, new Binding(band + nameof(InputBandModel.nSlpoe)) { Mode = BindingMode.TwoWay });
            slope.DropDownClosed += (s, e) => _model.BindFilterSlopeClickCommand.Execute(i);
            Put(bands, slope, 5, column);

            // The band index is the CommandParameter. The text reads Bypass while bBypass is true
            // and On otherwise.
            var bypass = new RegButton { Command = _model.BindFilterBypassClickCommand, CommandParameter = i };
            bypass.SetBinding(ContentControl.ContentProperty, new Binding(band + nameof(InputBandModel.bBypass)) { Converter = new BoolTextConverter("Bypass", "On") });
            Put(bands, bypass, 6, column);
        }

        private RegTextBoxNumber NumberBox(string name, string path, double min, double max, double step,
            System.Windows.Input.ICommand lostFocus, System.Windows.Input.ICommand keyDown)
        {
            // Every field shares the model's ArrowUp and ArrowDown commands. Only the LostFocus
            // and KeyDown commands differ per quantity.
            var box = new RegTextBoxNumber
            {
                Name = name, MinValue = min, MaxValue = max, Step = step, Margin = new Thickness(1),
                ArrowUpCommand = _model.ArrowUpCommand, ArrowDownCommand = _model.ArrowDownCommand,
                LostFocusCommand = lostFocus, KeyDownCommand = keyDown,
            };
            // Typed text reaches the band through the LostFocus/Enter/arrow commands, so "1." is not written back as "1" while typing.
            box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            return box;
        }

        /// <summary>
        /// Confirmed: the model flattens the EQ and tells the window to send it.
        /// </summary>
        public void HandleFlattenConfirmResult(bool confirmed)
        {
            // An unconfirmed result does nothing.
            if (confirmed) _model.FlattenClickCommand.Execute(null);
        }

        /// <summary>
        /// A refresh from the main window for this editor's device or group redraws the curves.
        /// </summary>
        private void Refresh(object param)
        {
            var device = _model.DeviceModel;
            if (device == null) return;
            // A long matches the device's virtual ID; a device whose virtual ID is 0 also matches
            // its group ID, so id 5 matches a grouped device with nGroupID 5. A BindFilter with
            // nGroupID -1 targets one device by virtual ID, and otherwise targets its group. A
            // DeviceModel is compared with ==, and any other parameter is ignored.
            bool mine = param switch
            {
                long id => id == device.nVirtualID || (device.nVirtualID == 0 && id == device.nGroupID),
                BindFilter filter => filter.nGroupID == -1 ? filter.nVirtualID == device.nVirtualID : filter.nGroupID == device.nGroupID,
                DeviceModel model => model == device,
                _ => false,
            };
            // Runs on this control's dispatcher. UpdateBiquad comes first so the redraw uses the
            // recomputed series.
            if (mine) Dispatcher.BeginInvoke(() => { _model.UpdateBiquad(); DrawCurves(); });
        }

        /// <summary>
        /// For example, X = MinLogF maps to 0 and X = MaxLogF to the full width. Y = 18 maps to the
        /// top, 0 to half height and -18 to the bottom, and Y = 24 is clamped to the top. A null X
        /// or Y counts as 0, which puts the point left of the canvas.
        /// </summary>
        private Point ToCanvas(ObservablePoint p) => new Point(
            ((p.X ?? 0) - MinLogF) / (MaxLogF - MinLogF) * _chart.ActualWidth,
            (MaxDb - Math.Clamp(p.Y ?? 0, -MaxDb, MaxDb)) / (2 * MaxDb) * _chart.ActualHeight);

        /// <summary>
        /// Band fills are drawn down to 0 dB in their series' colours, the sum curve as a line.
        /// </summary>
        private void DrawCurves()
        {
            // The canvas is cleared on every call, so each draw rebuilds all the shapes.
            _chart.Children.Clear();
            if (_model.EQChartModel?.Series == null || _chart.ActualWidth <= 0) return;
            double zero = _chart.ActualHeight / 2;
            // The 0 dB baseline lies at half height, where ToCanvas puts Y = 0.
            _chart.Children.Add(new Line { X1 = 0, X2 = _chart.ActualWidth, Y1 = zero, Y2 = zero, Stroke = Brushes.DimGray });
            var series = _model.EQChartModel.Series.ToList();
            for (int i = 0; i < series.Count; i++)
            {
                // Skips anything that is not a LineSeries of ObservablePoint, hidden series, and
                // values that are not an ObservablePoint sequence.
                if (series[i] is not LineSeries<ObservablePoint> line || !line.IsVisible || line.Values is not IEnumerable<ObservablePoint> values) continue;
                var points = new PointCollection(values.Select(ToCanvas));
                if (points.Count == 0) continue;
                // A filled series is closed down to the baseline by appending (last X, zero) and
                // then (first X, zero). An unfilled one is drawn as a white line.
                if (line.Fill is SolidColorPaint fill)
                {
                    // Copies the SkiaSharp colour channels, alpha included, into a WPF Color.
                    var color = Color.FromArgb(fill.Color.Alpha, fill.Color.Red, fill.Color.Green, fill.Color.Blue);
                    points.Add(new Point(points[^1].X, zero));
                    points.Add(new Point(points[0].X, zero));
                    _chart.Children.Add(new Polygon { Points = points, Fill = new SolidColorBrush(color) });
                }
                else
                {
                    _chart.Children.Add(new Polyline { Points = points, Stroke = Brushes.White, StrokeThickness = 2 });
                }
            }
        }

        /// <summary>
        /// May run on a worker thread (ClearControls), so the timer is stopped on its own thread.
        /// </summary>
        public void Dispose()
        {
            // Stop is queued on the timer's dispatcher, so it runs after Dispose has returned.
            _redrawTimer.Dispatcher.BeginInvoke(new Action(_redrawTimer.Stop));
            // This undoes the four WndMessager registrations made in the constructor.
            WndMessager.Unregister(this);
        }

        private sealed class BoolTextConverter : IValueConverter
        {
            private readonly string _true, _false;

            public BoolTextConverter(string whenTrue, string whenFalse)
            {
                _true = whenTrue;
                _false = whenFalse;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
                => value is bool b && b ? _true : _false;

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
        }
    }
}
