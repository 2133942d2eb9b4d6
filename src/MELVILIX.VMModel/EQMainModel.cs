/*
 * Holds the state and command handlers behind one equaliser view of eight bands, plus a test-tone
 * switch and a device on/off EQ switch. Each band, test-switch or flatten command updates local
 * state where needed and then sends a message through WeakReferenceMessenger.Default, tagged with
 * DeviceModel's nVirtualID and nGroupID and the zero-based band index. The band handlers also ask
 * EQChartModel to redraw, passing the band's index plus one; EQClick and UpdateBiquad pass 0.
 * Typed Freq, Gain and Q values are clamped and formatted by the LostFocus, Enter-key and arrow
 * handlers, then applied by the matching change method. The text boxes must be named with a prefix
 * and a one-based band number, such as txtGain3.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MELVILIX.BLCommand;
using MELVILIX.UIComponent.Controls;
using NLog;

namespace MELVILIX.VMModel
{
    /// <summary>
    /// EQ主视图模型
    /// </summary>
    public partial class EQMainModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Records arrow clicks, the values they produce, text that cannot be parsed, and errors
        /// caught in AdjustValue.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public DeviceModel DeviceModel { get; set; }
        /// <summary>
        /// Kept out of JSON serialization, so serialized output carries the bands and DeviceModel
        /// but not the chart, which is built with a reference to this model.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public EQChartModel EQChartModel { get; set; }

        /// <summary>
        /// InitBind runs first, with every band bypassed, so the band list already exists when the
        /// chart model is built from this instance.
        /// </summary>
        public EQMainModel()
        {
            InitBind(true);
            DeviceModel = new DeviceModel();
            // 确保传递this参数
            EQChartModel = new EQChartModel(this);
        }

        private bool bpasteeq = false;
        public bool bPasteEQ
        {
            get => bpasteeq;
            set => SetProperty(ref bpasteeq, value);
        }

        private ObservableCollection<InputBandModel> lstinputband = new ObservableCollection<InputBandModel>();
        /// <summary>
        /// Per-band state. Handlers index it from zero, while nBandNo starts at 1. InitBind
        /// replaces the whole collection, which raises a change notification for the property.
        /// </summary>
        public ObservableCollection<InputBandModel> lstInputBand
        {
            get => lstinputband;
            set => SetProperty(ref lstinputband, value);
        }

        private bool beq = false;
        /// <summary>
        /// EQClick sends this value to the device as it stands and does not flip it.
        /// </summary>
        public bool bEQ
        {
            get => beq;
            set => SetProperty(ref beq, value);
        }

        private bool btestswitch = false;
        /// <summary>
        /// Flipped by TestSwitchClick before the new state is sent.
        /// </summary>
        public bool bTestSwitch
        {
            get => btestswitch;
            set => SetProperty(ref btestswitch, value);
        }

        private int ntestvolume = 80;
        public int nTestVolume
        {
            get => ntestvolume;
            set => SetProperty(ref ntestvolume, value);
        }

        public bool bsuppressevents = false;

        public bool bSuppressEvents
        {
            get => bsuppressevents;
            set => SetProperty(ref bsuppressevents, value);
        }

        /// <summary>
        /// Builds eight bands at 62, 125, 250 and so on up to 8000, each with type 0, Q 1.41, slope
        /// 1 and gain 0. All of them share the given bypass state. This replaces any values already
        /// edited.
        /// </summary>
        public void InitBind(bool bbypass)
        {
            lstInputBand = new ObservableCollection<InputBandModel>
            {
                new InputBandModel{nBandNo=1,nBandType=0,dFreq=62.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=2,nBandType=0,dFreq=125.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=3,nBandType=0,dFreq=250.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=4,nBandType=0,dFreq=500.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=5,nBandType=0,dFreq=1000.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=6,nBandType=0,dFreq=2000.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=7,nBandType=0,dFreq=4000.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass},
                new InputBandModel{nBandNo=8,nBandType=0,dFreq=8000.0,dQ=1.41,nSlpoe=1,dGain=0,bBypass=bbypass}
            };
        }

        /// <summary>
        /// Redraws the chart with argument 0 and sends the current bEQ as a button-click command on
        /// point 0.
        /// </summary>
        [RelayCommand]
        private void EQClick()
        {
            EQChartModel.ChangeChartUI(0);
            BindFilter stbindfilter = new BindFilter();
            stbindfilter.nVirtualID = DeviceModel.nVirtualID;
            stbindfilter.nGroupID = DeviceModel.nGroupID;
            stbindfilter.nPointIndex = 0;
            stbindfilter.commandValue = bEQ;
            WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdButtonClick, stbindfilter));
        }

        /// <summary>
        /// Toggles first, so the message carries the new state. For example, false becomes true and
        /// true is sent.
        /// </summary>
        [RelayCommand]
        private void TestSwitchClick()
        {
            bTestSwitch = !bTestSwitch;
            TestSwitchParameter testSwitchParameter = new TestSwitchParameter();
            testSwitchParameter.nVirtualID = DeviceModel.nVirtualID;
            testSwitchParameter.bTest = bTestSwitch;
            WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.eTestSwitch, testSwitchParameter));
        }

        /// <summary>
        /// Sends the flat command for point 0 with the constant value true. No local band values
        /// are reset here.
        /// </summary>
        [RelayCommand]
        private void FlattenClick()
        {
            BindFilter stbindfilter = new BindFilter();
            stbindfilter.nVirtualID = DeviceModel.nVirtualID;
            stbindfilter.nGroupID = DeviceModel.nGroupID;
            stbindfilter.nPointIndex = 0;
            stbindfilter.commandValue = true;
            WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdFlatClick, stbindfilter));
        }

        /// <summary>
        /// The parameter arrives as object and is converted with Convert.ToInt32. The type already
        /// stored for that band is sent, so the binding must update nBandType before this runs. For
        /// index 2 the chart gets 3 and the message gets point 2.
        /// </summary>
        [RelayCommand]
        private void BindFilterTypeClick(object nbandindex)
        {
            int nindex = Convert.ToInt32(nbandindex);
            EQChartModel.ChangeChartUI(nindex + 1);
            BindFilter stbindfilter = new BindFilter();
            stbindfilter.nVirtualID = DeviceModel.nVirtualID;
            stbindfilter.nGroupID = DeviceModel.nGroupID;
            stbindfilter.nPointIndex = nindex;
            stbindfilter.commandValue = lstInputBand[nindex].nBandType;
            WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdFilterClick, stbindfilter));
        }

        /// <summary>
        /// Sends the band's stored Q unchanged. The same QValueSet command is also sent by
        /// QTextBoxChange after a typed edit.
        /// </summary>
        [RelayCommand]
        private void BindFilterQClick(int nbandindex)
        {
            int nindex = Convert.ToInt32(nbandindex);
            EQChartModel.ChangeChartUI(nindex + 1);
            BindFilter stbindfilter = new BindFilter();
            stbindfilter.nVirtualID = DeviceModel.nVirtualID;
            stbindfilter.nGroupID = DeviceModel.nGroupID;
            stbindfilter.nPointIndex = nindex;
            stbindfilter.commandValue = lstInputBand[nindex].dQ;
            WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdQValueSet, stbindfilter));
        }

        /// <summary>
        /// nindex here is the chart argument, the band index plus one. The list and the point index
        /// still use the zero-based nbandindex.
        /// </summary>
        [RelayCommand]
        private void BindFilterSlopeClick(int nbandindex)
        {
            int nindex = Convert.ToInt32(nbandindex) + 1;
            EQChartModel.ChangeChartUI(nindex);
            BindFilter stbindfilter = new BindFilter();
            stbindfilter.nVirtualID = DeviceModel.nVirtualID;
            stbindfilter.nGroupID = DeviceModel.nGroupID;
            stbindfilter.nPointIndex = nbandindex;
            stbindfilter.commandValue = lstInputBand[nbandindex].nSlpoe;
            WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdSlopefilterClick, stbindfilter));
        }

        /// <summary>
        /// Toggles the band's bypass locally, redraws it, and then sends the new state. For
        /// example, index 0 goes from true to false, the chart gets 1 and the message gets point 0
        /// with false.
        /// </summary>
        [RelayCommand]
        private void BindFilterBypassClick(object nbandindex)
        {
            int nindex = Convert.ToInt32(nbandindex) + 1;
            int npointindex = Convert.ToInt32(nbandindex);
            lstInputBand[npointindex].bBypass = !lstInputBand[npointindex].bBypass;
            EQChartModel.ChangeChartUI(nindex);
            BindFilter stbindfilter = new BindFilter();
            stbindfilter.nVirtualID = DeviceModel.nVirtualID;
            stbindfilter.nGroupID = DeviceModel.nGroupID;
            stbindfilter.nPointIndex = npointindex;
            stbindfilter.commandValue = lstInputBand[npointindex].bBypass;
            WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdDisableClick, stbindfilter));
        }

        #region TextBoxNumber箭头控件特殊处理

        /// <summary>
        /// 在Loaded事件中查找箭头按钮
        /// </summary>
        [RelayCommand]
        private void TextBoxLoaded(TextBox textBox)
        {
            if (textBox == null) return;

            // 查找 StackPanel
            var template = textBox.Template;
            if (template != null)
            {
                var spArrow = template.FindName("spArrow", textBox) as StackPanel;
                if (spArrow != null)
                {
                    var spUpArrow = template.FindName("spUpArrow", textBox) as StackPanel;
                    var spDownArrow = template.FindName("spDownArrow", textBox) as StackPanel;
                }
            }
        }

        /// <summary>
        /// Moves the value up by one Step through AdjustValue, the same path that ArrowDown uses
        /// with -1.
        /// </summary>
        [RelayCommand]
        private void ArrowUp(RegTextBoxNumber textBox)
        {
            if (textBox == null) return;

            Logger.Info("ArrowUp clicked: " + textBox.Name + ", Current Value: " + textBox.Text);
            AdjustValue(textBox, 1);
        }

        [RelayCommand]
        private void ArrowDown(RegTextBoxNumber textBox)
        {
            if (textBox == null) return;

            Logger.Info("ArrowDown clicked: " + textBox.Name + ", Current Value: " + textBox.Text);
            AdjustValue(textBox, -1);
        }

        // 值调整辅助方法
        private void AdjustValue(RegTextBoxNumber textBox, int direction)
        {
            // Any exception is logged and swallowed, including one thrown by the change handlers
            // called at the end, such as int.Parse failing on a badly named box.
            try
            {
                // 解析当前值 - 使用统一的解析方法
                if (!NumberFormatHelper.TryParseDouble(textBox.Text, out double currentValue))
                {
                    Logger.Warn($"无法解析值: {textBox.Name} = '{textBox.Text}'");
                    return;
                }

                // 计算新值
                double step = textBox.Step;
                // direction is +1 or -1. For example, Q "1.41" with Step 0.01 going up gives 1.42.
                // A value of 19.8 with Step 0.5 and MaxValue 20 gives 20.3, which the clamp that
                // follows turns into 20.
                double newValue = currentValue + (step * direction);

                // 应用边界限制
                newValue = Math.Max(textBox.MinValue, Math.Min(textBox.MaxValue, newValue));

                // 根据控件类型获取正确的显示格式
                int decimalPlaces = DetermineDecimalPlaces(textBox);

                // 四舍五入到显示精度
                newValue = Math.Round(newValue, decimalPlaces);

                // 格式化值 - 使用统一的格式化方法
                textBox.Text = NumberFormatHelper.FormatDouble(newValue, decimalPlaces);

                // Logs at two decimals whatever precision is displayed.
                Logger.Info($" {textBox.Name}: {currentValue:F2} → {newValue:F2}");

                // 触发业务逻辑更新
                string controlPurpose = GetControlType(textBox.Name);
                // Only names starting with txtFreq, txtGain or txtQ reach a handler. Other names
                // get the new text, but nothing is stored or sent.
                switch (controlPurpose)
                {
                    case "Freq":
                        FreqTextBoxChange(textBox);
                        break;
                    case "Gain":
                        GainTextBoxChange(textBox);
                        break;
                    case "Q":
                        QTextBoxChange(textBox);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AdjustValue 错误: " + textBox.Name);
            }
        }

        // 获取控件类型的辅助方法
        private string GetControlType(string controlName)
        {
            // Matches prefixes with case-sensitive ordinal comparison and returns an empty string
            // when none match, which AdjustValue's switch ignores.
            if (controlName.StartsWith("txtFreq")) return "Freq";
            if (controlName.StartsWith("txtGain")) return "Gain";
            if (controlName.StartsWith("txtQ")) return "Q";
            return string.Empty;
        }

        /// <summary>
        /// 确定控件应该使用的小数位数
        /// </summary>
        private int DetermineDecimalPlaces(RegTextBoxNumber textBox)
        {
            // Checks name substrings in order Gain, Q, Freq. Because the match is case-sensitive,
            // txtFreq1 does not match "Q" and falls through to Freq. A null name is treated as
            // empty and goes to the Step rule.
            string name = textBox.Name ?? "";

            // 优先根据控件名称判断
            if (name.Contains("Gain")) return 1;  // Gain固定1位
            if (name.Contains("Q")) return 2;      // Q固定2位
            if (name.Contains("Freq")) return 0;   // Freq固定0位

            // 根据Step值推断：
            // Step >= 1 → 0位小数（Freq）
            // Step >= 0.1 → 1位小数（Gain）
            // Step < 0.1 → 2位小数（Q）
            if (textBox.Step >= 1) return 0;
            // Fallback by Step. For example, Step 5 gives 0 places, Step 0.5 gives 1, and Step
            // 0.05 gives 2.
            if (textBox.Step >= 0.1) return 1;
            return 2;
        }
        #endregion

        #region 输入框按键事件命令
        /// <summary>
        /// 输入框失去焦点事件处理
        /// </summary>
        [RelayCommand]
        private void FreqTextBoxLostFocus(RegTextBoxNumber textBox)
        {
            // Text that cannot be parsed is left as typed and nothing is sent. The band keeps its
            // previous frequency.
            if (textBox == null) return;

            // 确保值在范围内
            if (!NumberFormatHelper.TryParseDouble(textBox.Text, out double value))
            {
                Logger.Warn($"无法解析Freq值: {textBox.Name} = '{textBox.Text}'");
                return;
            }

            // An out-of-range value is replaced by the nearer bound at 0 decimals. For example,
            // 30000 with MaxValue 20000 becomes "20000" before FreqTextBoxChange reads it.
            if (textBox is RegTextBoxNumber regBox)
            {
                if (value < regBox.MinValue)
                {
                    textBox.Text = NumberFormatHelper.FormatDouble(regBox.MinValue, 0);
                }
                else if (value > regBox.MaxValue)
                {
                    textBox.Text = NumberFormatHelper.FormatDouble(regBox.MaxValue, 0);
                }
            }

            // The change method parses the text again, so it applies the bound written just above
            // and not the value originally typed.
            FreqTextBoxChange(textBox);
        }

        /// <summary>
        /// 输入框按键事件处理
        /// </summary>
        [RelayCommand]
        private void FreqTextBoxKeyDown(KeyEventArgs e)
        {
            // Keys other than Enter are left alone and keep routing.
            if (e == null) return;

            // 只在确认键按下时应用值和失去焦点
            if (e.Key == Key.Enter)
            {
                // OriginalSource is the inner TextBox of the control template. Its TemplatedParent
                // is the RegTextBoxNumber that holds the value and the txtFreqN name.
                var textBox = e.OriginalSource as TextBox;
                if (textBox == null) return;

                // 确保值是有效的
                var parentControl = textBox.TemplatedParent as RegTextBoxNumber;
                if (parentControl != null)
                {
                    if (NumberFormatHelper.TryParseDouble(parentControl.Text, out double value))
                    {
                        // Only reformats, with no clamp. An out-of-range value is then turned back
                        // into the stored band frequency by FreqTextBoxChange's range check.
                        parentControl.Text = NumberFormatHelper.FormatDouble(value, 0);
                    }
                    FreqTextBoxChange(parentControl);
                }
                // 使输入框失去焦点
                Keyboard.ClearFocus();
                // Marking the event handled stops Enter from routing further once the value has
                // been applied and focus cleared.
                e.Handled = true;// 标记事件已处理
            }
        }

        /// <summary>
        /// 输入框失去焦点事件处理
        /// </summary>
        [RelayCommand]
        private void QTextBoxLostFocus(RegTextBoxNumber textBox)
        {
            // Same flow as FreqTextBoxLostFocus, with bounds written at 2 decimals before
            // QTextBoxChange.
            if (textBox == null) return;

            // 确保值在范围内
            if (!NumberFormatHelper.TryParseDouble(textBox.Text, out double value))
            {
                Logger.Warn($"无法解析Q值: {textBox.Name} = '{textBox.Text}'");
                return;
            }

            if (textBox is RegTextBoxNumber regBox)
            {
                if (value < regBox.MinValue)
                {
                    textBox.Text = NumberFormatHelper.FormatDouble(regBox.MinValue, 2);
                }
                else if (value > regBox.MaxValue)
                {
                    textBox.Text = NumberFormatHelper.FormatDouble(regBox.MaxValue, 2);
                }
            }

            QTextBoxChange(textBox);
        }

        /// <summary>
        /// 输入框按键事件处理
        /// </summary>
        [RelayCommand]
        private void QTextBoxKeyDown(KeyEventArgs e)
        {
            // Same flow as FreqTextBoxKeyDown, reformatting to 2 decimals before QTextBoxChange.
            if (e == null) return;

            // 只在确认键按下时应用值和失去焦点
            if (e.Key == Key.Enter)
            {
                var textBox = e.OriginalSource as TextBox;
                if (textBox == null) return;

                // 确保值是有效的
                var parentControl = textBox.TemplatedParent as RegTextBoxNumber;
                if (parentControl != null)
                {
                    if (NumberFormatHelper.TryParseDouble(parentControl.Text, out double value))
                    {
                        parentControl.Text = NumberFormatHelper.FormatDouble(value, 2);
                    }
                    QTextBoxChange(parentControl);
                }

                // 使输入框失去焦点
                Keyboard.ClearFocus();
                e.Handled = true;// 标记事件已处理
            }
        }
        /// <summary>
        /// 输入框失去焦点事件处理
        /// </summary>
        [RelayCommand]
        private void GainTextBoxLostFocus(RegTextBoxNumber textBox)
        {
            // Same flow as FreqTextBoxLostFocus, with bounds written at 1 decimal before
            // GainTextBoxChange.
            if (textBox == null) return;

            // 确保值在范围内
            if (!NumberFormatHelper.TryParseDouble(textBox.Text, out double value))
            {
                Logger.Warn($"无法解析Gain值: {textBox.Name} = '{textBox.Text}'");
                return;
            }

            if (textBox is RegTextBoxNumber regBox)
            {
                if (value < regBox.MinValue)
                {
                    textBox.Text = NumberFormatHelper.FormatDouble(regBox.MinValue, 1);
                }
                else if (value > regBox.MaxValue)
                {
                    textBox.Text = NumberFormatHelper.FormatDouble(regBox.MaxValue, 1);
                }
            }

            GainTextBoxChange(textBox);
        }

        /// <summary>
        /// 输入框按键事件处理
        /// </summary>
        [RelayCommand]
        private void GainTextBoxKeyDown(KeyEventArgs e)
        {
            // Same flow as FreqTextBoxKeyDown, reformatting to 1 decimal before GainTextBoxChange.
            if (e == null) return;

            // 只在确认键按下时应用值和失去焦点
            if (e.Key == Key.Enter)
            {
                var textBox = e.OriginalSource as TextBox;
                if (textBox == null) return;

                // 确保值是有效的
                var parentControl = textBox.TemplatedParent as RegTextBoxNumber;
                if (parentControl != null)
                {
                    if (NumberFormatHelper.TryParseDouble(parentControl.Text, out double value))
                    {
                        parentControl.Text = NumberFormatHelper.FormatDouble(value, 1);
                    }
                    GainTextBoxChange(parentControl);
                }

                // 使输入框失去焦点
                Keyboard.ClearFocus();
                e.Handled = true;// 标记事件已处理
            }
        }

        /// <summary>
        /// Freq文本框变化处理
        /// </summary>
        private void FreqTextBoxChange(RegTextBoxNumber regTextBox)
        {
            // Shared by the arrows, LostFocus and Enter. This is the one place where a typed
            // frequency is stored in the band and sent to the device.
            if (regTextBox == null) return;

            // Takes the band from the name. For example, txtFreq3 gives index 2. A name with no
            // number makes int.Parse throw, and a number above the band count makes the list
            // indexer throw.
            int nindex = int.Parse(regTextBox.Name.Replace("txtFreq", "")) - 1;

            if (nindex >= 0 && NumberFormatHelper.TryParseDouble(regTextBox.Text, out double value))
            {
                // 再次校验范围
                if (value < regTextBox.MinValue || value > regTextBox.MaxValue)
                {
                    // An out-of-range value restores the text from the band's stored frequency and
                    // returns without sending, so the model and the device keep their earlier
                    // value.
                    regTextBox.Text = NumberFormatHelper.FormatDouble(lstInputBand[nindex].dFreq, 0);
                    return;
                }

                // The band is updated before the redraw, so the chart reads the new frequency.
                lstInputBand[nindex].dFreq = value;
                EQChartModel.ChangeChartUI(nindex + 1);

                BindFilter stbindfilter = new BindFilter
                {
                    nVirtualID = DeviceModel.nVirtualID,
                    nGroupID = DeviceModel.nGroupID,
                    nPointIndex = nindex,
                    commandValue = value
                };
                // The value sent is the parsed double, which may carry more decimals than the 0
                // places shown when it arrives through LostFocus.
                WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdFreqSet, stbindfilter));
            }
        }

        private void GainTextBoxChange(RegTextBoxNumber regTextBox)
        {
            if (regTextBox == null) return;

            // Same naming rule as the Freq path. For example, txtGain8 gives index 7.
            int nindex = int.Parse(regTextBox.Name.Replace("txtGain", "")) - 1;

            if (nindex >= 0 && NumberFormatHelper.TryParseDouble(regTextBox.Text, out double value))
            {
                // 再次校验范围
                if (value < regTextBox.MinValue || value > regTextBox.MaxValue)
                {
                    // Restores the stored gain at 1 decimal and sends nothing.
                    regTextBox.Text = NumberFormatHelper.FormatDouble(lstInputBand[nindex].dGain, 1);
                    return;
                }

                lstInputBand[nindex].dGain = value;
                EQChartModel.ChangeChartUI(nindex + 1);

                BindFilter stbindfilter = new BindFilter
                {
                    nVirtualID = DeviceModel.nVirtualID,
                    nGroupID = DeviceModel.nGroupID,
                    nPointIndex = nindex,
                    commandValue = value
                };
                WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdGainSet, stbindfilter));
            }
        }

        private void QTextBoxChange(RegTextBoxNumber regTextBox)
        {
            if (regTextBox == null) return;

            // For example, txtQ1 gives index 0. Note that the prefix is replaced everywhere in the
            // name, not only at its start.
            int nindex = int.Parse(regTextBox.Name.Replace("txtQ", "")) - 1;

            if (nindex >= 0 && NumberFormatHelper.TryParseDouble(regTextBox.Text, out double value))
            {
                // 再次校验范围
                if (value < regTextBox.MinValue || value > regTextBox.MaxValue)
                {
                    // Restores the stored Q at 2 decimals and sends nothing.
                    regTextBox.Text = NumberFormatHelper.FormatDouble(lstInputBand[nindex].dQ, 2);
                    return;
                }

                lstInputBand[nindex].dQ = value;
                EQChartModel.ChangeChartUI(nindex + 1);

                BindFilter stbindfilter = new BindFilter
                {
                    nVirtualID = DeviceModel.nVirtualID,
                    nGroupID = DeviceModel.nGroupID,
                    nPointIndex = nindex,
                    commandValue = value
                };
                WeakReferenceMessenger.Default.Send(new CommandEQMessage(EQBindFilterCommand.EQBindFilterCmdQValueSet, stbindfilter));
            }
        }

        #endregion

        #region 高通/低通 IIR 系数（串口EQ回读）
        /// <summary>
        /// The high-pass and low-pass biquad coefficients, frequency and on/off state last read back
        /// from the device, by name (HPFA1 .. LPFB2, nHPF, nLPF, bHPF, bLPF).
        /// </summary>
        public Dictionary<string, string> FilterCoefficients { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Each setter stores the raw string under its own key and replaces any earlier value. No
        /// parsing or range check is done.
        /// </summary>
        public void szHPFA1(string value) => FilterCoefficients["HPFA1"] = value;
        public void szHPFA2(string value) => FilterCoefficients["HPFA2"] = value;
        public void szHPFA3(string value) => FilterCoefficients["HPFA3"] = value;
        public void szHPFB0(string value) => FilterCoefficients["HPFB0"] = value;
        public void szHPFB1(string value) => FilterCoefficients["HPFB1"] = value;
        public void szHPFB2(string value) => FilterCoefficients["HPFB2"] = value;
        public void szLPFA1(string value) => FilterCoefficients["LPFA1"] = value;
        public void szLPFA2(string value) => FilterCoefficients["LPFA2"] = value;
        public void szLPFA3(string value) => FilterCoefficients["LPFA3"] = value;
        public void szLPFB0(string value) => FilterCoefficients["LPFB0"] = value;
        public void szLPFB1(string value) => FilterCoefficients["LPFB1"] = value;
        public void szLPFB2(string value) => FilterCoefficients["LPFB2"] = value;
        public void nHPF(string value) => FilterCoefficients["nHPF"] = value;
        public void nLPF(string value) => FilterCoefficients["nLPF"] = value;
        /// <summary>
        /// Booleans are stored through bool.ToString(), so they read back as "True" or "False".
        /// </summary>
        public void bHPF(bool value) => FilterCoefficients["bHPF"] = value.ToString();
        public void bLPF(bool value) => FilterCoefficients["bLPF"] = value.ToString();
        #endregion

        /// <summary>
        /// 参与组下发的频段数
        /// </summary>
        public int GroupCountBMA2 => lstInputBand.Count;

        /// <summary>
        /// Recomputes every band's curve and the sum curve from the current band values.
        /// </summary>
        public void UpdateBiquad()
        {
            // The null-conditional call makes this a no-op once Dispose has cleared EQChartModel.
            EQChartModel?.ChangeChartUI(0);
        }

        #region IDisposable接口实现
        /// <summary>
        /// Set once the first Dispose finishes, so later calls do nothing.
        /// </summary>
        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The chart is disposed and dropped first. The band list is then emptied and
                    // released, and the device reference is cleared.
                    if (EQChartModel != null)
                    {
                        EQChartModel.Dispose();
                        EQChartModel = null;
                    }
                    if (lstInputBand != null)
                    {
                        lstInputBand.Clear();
                        lstInputBand = null;
                    }
                    DeviceModel = null;
                    // Removes every messenger registration for this instance, so no message
                    // handlers registered for it remain after disposal.
                    WeakReferenceMessenger.Default.UnregisterAll(this);
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            // There is no finalizer here, so this only stops finalization for derived types that
            // add one.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
