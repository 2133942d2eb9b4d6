/*
 * Holds the observable state of one device and turns user actions into CommandDeviceMessage
 * broadcasts on the default WeakReferenceMessenger. Properties notify through SetProperty; nDelay
 * also fills in its metre and foot values, and setting bFind to true flashes the registered button
 * and sends a flash command. Gain, HPF and LPF each have a short, self-expiring edit mark: the
 * SetXModifying methods set it, and the UpdateXSafely methods ignore incoming values while it is
 * younger than 100 ms or until it is cleared. The flash animation needs SetButtonReference to have
 * been given an element whose visual tree holds an Image named PART_FlashImage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MELVILIX.BLCommand;
using MELVILIX.BLSignal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MELVILIX.VMModel
{
    /// <summary>
    /// 设备Model
    /// </summary>
    public partial class DeviceModel : ObservableObject
    {

        /// <summary>
        /// FlashButtonCommand must exist before bFind can be set true, because that setter executes
        /// it; each device gets its own DeviceStateModel.
        /// </summary>
        public DeviceModel()
        {
            // 初始化闪烁按钮命令
            FlashButtonCommand = new RelayCommand(ExecuteFlashButton);

            // 初始化设备状态管理
            DeviceStateModel = new DeviceStateModel();
        }

        // 设备状态管理
        public DeviceStateModel DeviceStateModel { get; set; }

        #region 属性
        // 虚拟ID
        private int nvirtualid = 0;
        /// <summary>
        /// Used as the device key in every command message below except the ID change, which
        /// carries the new ID instead.
        /// </summary>
        public int nVirtualID
        {
            get { return nvirtualid; }
            set { SetProperty(ref nvirtualid, value); }
        }

        // 设备子类型（96 为网络处理器，ucDevice 据此切换样式和 Solo 按钮）
        private int mdevsubtype = 0;
        public int mDevSubType
        {
            get { return mdevsubtype; }
            set { SetProperty(ref mdevsubtype, value); }
        }

        // ID
        private int? ndeviceid = 0;
        public int? nDeviceID
        {
            get { return ndeviceid; }
            set { SetProperty(ref ndeviceid, value); }
        }

        // 显示名称
        private string szdevicenameshow = "";
        public string szDeviceNameShow
        {
            get { return szdevicenameshow; }
            set { SetProperty(ref szdevicenameshow, value); }
        }

        // 设备名称
        private string szdevicename = "";
        public string szDeviceName
        {
            get { return szdevicename; }
            set { SetProperty(ref szdevicename, value); }
        }

        // IP
        private string szipaddress = "";
        public string szIpAddress
        {
            get { return szipaddress; }
            set { SetProperty(ref szipaddress, value); }
        }

        // 状态
        private bool bonline = false;
        public bool bOnline
        {
            get { return bonline; }
            set { SetProperty(ref bonline, value); }
        }

        // 广播时间
        public DateTime? dtudptime = null;
        /// <summary>
        /// The backing field dtudptime is public, so writing it directly skips SetProperty and
        /// raises no change notification; assign through this property when bound views must
        /// refresh.
        /// </summary>
        public DateTime? dtUDPTime
        {
            get { return dtudptime; }
            set { SetProperty(ref dtudptime, value); }
        }

        // 状态管理
        public DateTime? dtOfflineTime { get; set; } = null;
        public DateTime? dtLastCheckTime { get; set; } = null;
        public bool isChecking { get; set; } = false;

        // 闪烁
        // 基本参数数据（串口“发送当前设置”使用）
        public List<byte> Data { get; set; } = new List<byte>();

        // 已准备好闪存保存
        private bool bprepareflash = false;
        public bool bPrepareFlash
        {
            get => bprepareflash;
            set => SetProperty(ref bprepareflash, value);
        }

        private bool bfind = false;
        public bool bFind
        {
            get => bfind;
            set
            {
                // The side effects run only when the value actually changes to true; setting true
                // while it is already true does nothing, so it has to go back to false before
                // another find can flash.
                if (SetProperty(ref bfind, value))
                {
                    if (value)
                    {
                        // 执行绑定的FlashButton
                        FlashButtonCommand.Execute(null);

                        // 闪烁, unless the command above has sent it with its button's flash
                        if (buttonReference == null || !buttonReference.TryGetTarget(out _))
                            WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEFLASH, nVirtualID));
                    }

                }
            }
        }

        // Mute
        private bool bmute = false;
        public bool bMute
        {
            get { return bmute; }
            set { SetProperty(ref bmute, value); }
        }

        // Old Mute
        private bool boldmute = false;
        public bool bOldMute
        {
            get { return boldmute; }
            set { SetProperty(ref boldmute, value); }
        }

        // Solo
        private bool bsolo = false;
        public bool bSolo
        {
            get { return bsolo; }
            set { SetProperty(ref bsolo, value); }
        }

        // Polarity
        private bool bpolarity = false;
        public bool bPolarity
        {
            get { return bpolarity; }
            set { SetProperty(ref bpolarity, value); }
        }

        // GAIN
        private int ngain = 0;
        public int nGain
        {
            get => ngain;
            set => SetProperty(ref ngain, value);
        }

        // Gain Slider
        private int ngainslider = 0;
        public int nGainSlider
        {
            get => ngainslider;
            set => SetProperty(ref ngainslider, value);
        }

        // FIR DELAY
        private double ndelay = 0.0f;
        public double nDelay
        {
            get => ndelay;
            set
            {
                // Metres and feet are recomputed only when the millisecond value changes; writing
                // nDelayM or nDelayFeet directly leaves nDelay untouched.
                if (SetProperty(ref ndelay, value))
                {
                    this.nDelayM = UtilBaseInfo.MillisecondsToMeters(value);
                    this.nDelayFeet = UtilBaseInfo.MillisecondsToFeet(value);
                }
            }
        }

        // FIR DELAY M
        private double ndelaym = 0.0f;
        public double nDelayM
        {
            get => ndelaym;
            set => SetProperty(ref ndelaym, value);
        }

        // FIR DELAY Feet
        private double ndelayfeet = 0.0f;
        public double nDelayFeet
        {
            get => ndelayfeet;
            set => SetProperty(ref ndelayfeet, value);
        }

        // AAC
        private int naac = 1;
        public int nAAC
        {
            get => naac;
            set => SetProperty(ref naac, value);
        }

        // AAC
        public bool baac = false;
        /// <summary>
        /// Like dtudptime and dvolume, the backing field baac is public, so direct writes bypass
        /// change notification.
        /// </summary>
        public bool bAAC
        {
            get => baac;
            set => SetProperty(ref baac, value);
        }

        // Mode
        private int nmode = 1;
        public int nMode
        {
            get => nmode;
            set => SetProperty(ref nmode, value);
        }

        //SAMode
        private int nsamode = 0;
        public int nSAMode
        {
            get => nsamode;
            set => SetProperty(ref nsamode, value);
        }

        // IPMode
        private bool bmode = false;
        public bool bMode
        {
            get => bmode;
            set => SetProperty(ref bmode, value);
        }

        // HPF
        private int nhpf = 30;
        public int nHPF
        {
            get => nhpf;
            set => SetProperty(ref nhpf, value);
        }

        // LPF
        private int nlpf = 120;
        public int nLPF
        {
            get => nlpf;
            set => SetProperty(ref nlpf, value);
        }

        // Volume
        public double dvolume = 0.0f;
        public double dVolume
        {
            get => dvolume;
            set => SetProperty(ref dvolume, value);
        }

        // ID Conflict
        private bool bidconflict = false;
        public bool bIDConflict
        {
            get => bidconflict;
            set => SetProperty(ref bidconflict, value);
        }

        // 是否选中
        private bool bselected = false;
        public bool bSelected
        {
            get => bselected;
            set => SetProperty(ref bselected, value);
        }

        // 组ID
        private int ngroupid = 0;
        public int nGroupID
        {
            get => ngroupid;
            set => SetProperty(ref ngroupid, value);
        }

        #endregion

        #region 修改增益、HPF、LPF的锁定机制
        // 跟踪增益修改状态
        private bool _isGainBeingModified = false;
        /// <summary>
        /// An edit mark older than this many milliseconds counts as released, even if
        /// ClearGainModifying was never called.
        /// </summary>
        private const int GAIN_LOCK_TIME_MS = 100;
        private DateTime _lastGainModificationTime = DateTime.MinValue;
        /// <summary>
        /// Guards the flag and its timestamp together, so a check and a set on different threads
        /// see a matching pair.
        /// </summary>
        private readonly object _gainLock = new object();

        // 锁定方法
        public bool IsGainBeingModified()
        {
            // The check has a side effect: once the window has passed it clears the flag itself. A
            // forgotten ClearGainModifying therefore blocks updates only until about 100 ms after
            // the last SetGainModifying. Example: marked at t=0, a query at t=50 returns true, and
            // a query at t=120 returns false and resets the flag.
            lock (_gainLock)
            {
                if (!_isGainBeingModified)
                    return false;

                // 检查是否已经过了足够的时间
                if ((DateTime.Now - _lastGainModificationTime).TotalMilliseconds > GAIN_LOCK_TIME_MS)
                {
                    _isGainBeingModified = false;  // 自动解锁
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Each call restarts the window, so repeated calls during a drag keep incoming values
        /// blocked until 100 ms after the last one.
        /// </summary>
        public void SetGainModifying()
        {
            lock (_gainLock)
            {
                _isGainBeingModified = true;
                _lastGainModificationTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Releases at once without waiting for the window to run out.
        /// </summary>
        public void ClearGainModifying()
        {
            lock (_gainLock)
            {
                _isGainBeingModified = false;
            }
        }

        // 安全更新方法
        public bool UpdateGainSafely(int newGain)
        {
            // The value is applied only when no edit mark is active and it differs from the
            // current gain; an equal value returns false and raises no notification.
            if (!IsGainBeingModified() && this.nGain != newGain)
            {
                this.nGain = newGain;
                // Positive gains drive the slider at double scale, while zero and negative gains
                // pass through unchanged; for example, 6 gives a slider value of 12 and -10 gives
                // -10.
                if (this.nGain > 0)
                    this.nGainSlider = this.nGain * 2;
                else
                    this.nGainSlider = this.nGain;
                return true;
            }
            // Both remaining paths return false, so a caller cannot tell a blocked value from an
            // unchanged one. This second IsGainBeingModified call can also clear a mark that
            // expired since the first one.
            if (IsGainBeingModified())
            {
                return false;
            }
            return false;
        }

        // 跟踪HPF修改状态
        private bool _isHPFBeingModified = false;
        /// <summary>
        /// Uses the same 100 ms window and self-clearing rule as gain, but with its own flag, so a
        /// gain edit does not block HPF updates.
        /// </summary>
        private const int HPF_LOCK_TIME_MS = 100;
        private DateTime _lastHPFModificationTime = DateTime.MinValue;
        private readonly object _hpfLock = new object();

        // 锁定方法
        public bool IsHPFBeingModified()
        {
            lock (_hpfLock)
            {
                if (!_isHPFBeingModified)
                    return false;

                // 检查是否已经过了足够的时间
                if ((DateTime.Now - _lastHPFModificationTime).TotalMilliseconds > HPF_LOCK_TIME_MS)
                {
                    _isHPFBeingModified = false;  // 自动解锁
                    return false;
                }
                return true;
            }
        }

        public void SetHPFModifying()
        {
            lock (_hpfLock)
            {
                _isHPFBeingModified = true;
                _lastHPFModificationTime = DateTime.Now;
            }
        }

        public void ClearHPFModifying()
        {
            lock (_hpfLock)
            {
                _isHPFBeingModified = false;
            }
        }

        // 安全更新方法
        public bool UpdateHPFSafely(int newHPF)
        {
            // Unlike gain, no derived slider value is set; false means either locked or unchanged.
            if (!IsHPFBeingModified() && this.nHPF != newHPF)
            {
                this.nHPF = newHPF;
                return true;
            }
            if (IsHPFBeingModified())
            {
                return false;
            }
            return false;
        }

        // 跟踪LPF修改状态
        private bool _isLPFBeingModified = false;
        /// <summary>
        /// Independent of the gain and HPF marks; each has its own flag, time and lock object.
        /// </summary>
        private const int LPF_LOCK_TIME_MS = 100;
        private DateTime _lastLPFModificationTime = DateTime.MinValue;
        private readonly object _lpfLock = new object();

        // 锁定方法
        public bool IsLPFBeingModified()
        {
            lock (_lpfLock)
            {
                if (!_isLPFBeingModified)
                    return false;

                // 检查是否已经过了足够的时间
                if ((DateTime.Now - _lastLPFModificationTime).TotalMilliseconds > LPF_LOCK_TIME_MS)
                {
                    _isLPFBeingModified = false;  // 自动解锁
                    return false;
                }
                return true;
            }
        }

        public void SetLPFModifying()
        {
            lock (_lpfLock)
            {
                _isLPFBeingModified = true;
                _lastLPFModificationTime = DateTime.Now;
            }
        }

        public void ClearLPFModifying()
        {
            lock (_lpfLock)
            {
                _isLPFBeingModified = false;
            }
        }

        // 安全更新方法
        public bool UpdateLPFSafely(int newLPF)
        {
            // Applies only when unlocked and different; otherwise returns false without touching
            // nLPF.
            if (!IsLPFBeingModified() && this.nLPF != newLPF)
            {
                this.nLPF = newLPF;
                return true;
            }
            if (IsLPFBeingModified())
            {
                return false;
            }
            return false;
        }
        #endregion

        #region Command
        // 更改ID命令
        [RelayCommand]
        private void ChangeIDClick(int nNewID)
        {
            // The [RelayCommand] generator exposes this as ChangeIDClickCommand. It sends the
            // requested new ID where the other commands put nVirtualID.
            WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICECHANGEID, nNewID));
        }

        // Gain命令
        [RelayCommand]
        private void GainClick()
        {
            // Only the virtual ID is sent; the gain value itself is not part of the message.
            WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICESETGAIN, nVirtualID));
        }

        // HighPass命令
        [RelayCommand]
        private void HighPassClick()
        {
            WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEHP, nVirtualID));
        }

        // LowPass命令
        [RelayCommand]
        private void LowPassClick()
        {
            WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICELP, nVirtualID));
        }

        // 静音命令
        [RelayCommand]
        private void MuteClick()
        {
            // Sends the opposite of the current state and does not change bMute itself; with bMute
            // true, the device is asked to unmute.
            if (this.bMute)
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEMUTEOFF, nVirtualID));
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEMUTEON, nVirtualID));
            }
        }

        // Solo命令
        [RelayCommand]
        private void SoloClick()
        {
            // Same toggle pattern as mute: the message asks for the opposite of the current bSolo.
            if (this.bSolo)
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICESOLOOFF, nVirtualID));
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICESOLOON, nVirtualID));
            }
        }

        // 极性命令
        [RelayCommand]
        private void PolarityClick()
        {
            // Unlike mute and solo, this sends the state that matches bPolarity (true gives ON,
            // false gives OFF), so it reports the value already in the property rather than
            // toggling from it.
            if (this.bPolarity)
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEPOLARITYON, nVirtualID));
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEPOLARITYOFF, nVirtualID));
            }
        }

        // AAC命令
        [RelayCommand]
        private void AACClick()
        {
            // Follows the polarity pattern and sends the state that bAAC already holds.
            if (this.bAAC)
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEAACON, nVirtualID));
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEAACOFF, nVirtualID));
            }
        }

        // 模式命令
        [RelayCommand]
        private void ModeClick()
        {
            // Follows the polarity pattern, driven by the boolean bMode and not by the integer
            // nMode.
            if (this.bMode)
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEMODEON, nVirtualID));
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEMODEOFF, nVirtualID));
            }
        }

        // 按钮引用
        private WeakReference<FrameworkElement>? buttonReference;

        // 设置按钮引用的方法
        public void SetButtonReference(FrameworkElement button)
        {
            // Held weakly so the model does not keep the view element alive; a later call replaces
            // the earlier element.
            this.buttonReference = new WeakReference<FrameworkElement>(button);
        }

        // 闪烁FlashButton
        public IRelayCommand FlashButtonCommand { get; }

        // 执行闪烁按钮的方法
        private void ExecuteFlashButton()
        {
            // 检查引用是否存在并获取目标对象
            if (buttonReference != null && buttonReference.TryGetTarget(out var button))
            {
                // 在UI线程上执行动画
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke waits until the animation has started on the UI thread, so
                    // this path can be reached from a background thread; Application.Current must
                    // exist.
                    FlashButton(button);
                });
                // Sent only when a live button was found; the bFind setter covers the other case
                // itself.
                WeakReferenceMessenger.Default.Send(new CommandDeviceMessage(DeviceCommand.DEVICEFLASH, nVirtualID));
            }
        }

        // 闪烁按钮的方法
        public void FlashButton(FrameworkElement button)
        {
            // 获取模板中的 Image
            var flashImage = FindVisualChild<Image>(button, "PART_FlashImage");

            // Returns without animating when no Image named PART_FlashImage exists below the
            // button, for example before its template has been applied. Otherwise each cycle fades
            // opacity from 0 to 1 and back in 300 ms, so 20 cycles last about 6 s. The default
            // HoldEnd fill then leaves the image at opacity 0, and a new BeginAnimation replaces
            // one that is still running.
            if (flashImage == null) return;

            // 创建快速闪烁动画
            var animation = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(150),  // 极短的动画时长
                AutoReverse = true,  // 自动反转，实现闪烁效果
                RepeatBehavior = new RepeatBehavior(20)  // 重复20次
            };

            // 直接应用动画
            flashImage.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its own descendants, so a
        /// match deep under an earlier child wins over a later sibling. Returns null for null input
        /// or when nothing matches.
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            if (obj == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                // Both the type and the Name must match; an element with the right name but the
                // wrong type is skipped, but its subtree is still searched.
                if (child is T element && element.Name == name)
                {
                    return element;
                }

                // Recursion depth follows the depth of the visual tree below the starting element.
                var result = FindVisualChild<T>(child, name);
                if (result != null)
                    return result;
            }

            return null;
        }
        #endregion
    }
}
