/*
 * Holds one output group's settings as bindable properties and turns the group's button commands
 * into CommandGroupMessage objects sent through WeakReferenceMessenger.Default, so the device work
 * is done by whatever receives those messages. Every setter goes through SetProperty, so views are
 * notified only when a value actually changes. Setting nDelay also recomputes the meter and foot
 * values. A time-based flag guarded by _gainLock lets a caller mark the gain as being edited, so
 * UpdateGainSafely ignores incoming gain values until 100 ms after the last mark. The toggle
 * commands read the current bool state to pick one of a pair of commands.
 */
using System;
using MELVILIX.BLSignal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MELVILIX.BLCommand;

namespace MELVILIX.VMModel
{

        /// <summary>
        /// 分组数据模型，用于管理和显示音频输出分组的配置信息
        /// 主要功能：
        /// 1. 管理组的基本属性(ID、名称、备注等)
        /// 2. 管理音频处理参数(增益、延迟、静音等)
        /// 3. 提供命令响应(实现INotifyPropertyChanged接口实现数据绑定)
        /// </summary>
        public partial class GroupModel : ObservableObject
        {
            private int ngroupid;                    // 组ID
            /// <summary>
            /// This initial name is also what ToString returns until the group is renamed.
            /// </summary>
            private string szgroupname = "Free";     // 组名称，默认为"Free"
            private int ndevicenum;                  // 组内设备数量
            private string szgroupremark = "";       // 系统默认备注
            private string szcustomgroupremark = ""; // 用户自定义备注
            private bool bgroupenable;               // 组启用状态
            private int ngain;                       // 增益值(-100到0)
            /// <summary>
            /// Only UpdateGainSafely derives this from the gain, and it doubles positive gains; the
            /// nGainSlider setter itself stores the value with no conversion.
            /// </summary>
            private int ngainslider;                 // 增益滑块显示值
            /// <summary>
            /// Setting nDelay keeps this value and the two other delay units in step; the meter and
            /// foot values are outputs of the nDelay setter.
            /// </summary>
            private double ndelay;                   // 延迟时间(毫秒)
            private double ndelaym;                  // 延迟时间(米)
            private double ndelayfeet;               // 延迟时间(英尺)
            private bool bgroupsolo;                 // 单独播放状态
            private bool boldgroupsolo;              // 旧的单独播放状态，用于UI动画
            private bool bgroupmute;                 // 静音状态
            private bool boldgroupmute;              // 旧的静音状态，用于UI动画
            private bool bgrouppolarity;             // 极性状态
            public bool baac;                         // AAC频道状态
            private int naac = 1;                     // AAC频道模式，默认为ON
            private int nmode = 1;                    // 输出模式，默认为OFF
            private int nsamode = 0;                     // SA模式
            private bool bmode;                       // 模式状态
            private int nhpfa = 70;                  // HPF A频率，默认为70Hz
            private int nhpfsa = 30;                 // HPF SA频率，默认为30Hz
            private int nlpf = 120;                  // LPF频率，默认为120Hz
            /// <summary>
            /// Becomes true when SetGainModifying runs. ClearGainModifying clears it, or
            /// IsGainBeingModified clears it lazily once GAIN_LOCK_TIME_MS has passed; no timer
            /// resets it.
            /// </summary>
            private bool _isGainBeingModified = false;  // 增益是否正在被修改的标志
            /// <summary>
            /// Every SetGainModifying call refreshes this time; IsGainBeingModified measures the
            /// lock's age from it using DateTime.Now.
            /// </summary>
            private DateTime _lastGainModificationTime = DateTime.MinValue;  // 最后一次修改时间
            /// <summary>
            /// Guards the flag and the timestamp together, so a check and a mark from different
            /// threads cannot interleave between reading and updating them.
            /// </summary>
            private readonly object _gainLock = new object();  // 线程安全锁
            /// <summary>
            /// Window during which a gain mark blocks UpdateGainSafely; for example, a mark at time
            /// t blocks an update at t+50 ms but not one at t+150 ms.
            /// </summary>
            private const int GAIN_LOCK_TIME_MS = 100;  // 锁定时间(毫秒)

            /// <summary>
            /// 组ID属性
            /// </summary>
            public int nGroupID
            {
                get { return ngroupid; }
                set { SetProperty(ref ngroupid, value); }
            }

            /// <summary>
            /// 组名称属性
            /// </summary>
            public string szGroupName
            {
                get { return szgroupname; }
                set { SetProperty(ref szgroupname, value); }
            }

            /// <summary>
            /// 组内设备数量属性
            /// </summary>
            public int nDeviceNum
            {
                get { return ndevicenum; }
                set { SetProperty(ref ndevicenum, value); }
            }

            /// <summary>
            /// 系统默认备注属性
            /// </summary>
            public string szGroupRemark
            {
                get { return szgroupremark; }
                set { SetProperty(ref szgroupremark, value); }
            }

            /// <summary>
            /// 用户自定义备注属性
            /// </summary>
            public string szCustomGroupRemark
            {
                get { return szcustomgroupremark; }
                set { SetProperty(ref szcustomgroupremark, value); }
            }

            /// <summary>
            /// 组启用状态属性
            /// </summary>
            public bool bGroupEnable
            {
                get { return bgroupenable; }
                set { SetProperty(ref bgroupenable, value); }
            }

            /// <summary>
            /// Plain notifying property: writing it directly bypasses the modification lock and
            /// leaves nGainSlider unchanged, whereas UpdateGainSafely updates both.
            /// </summary>
            public int nGain
            {
                get { return ngain; }
                set { SetProperty(ref ngain, value); }
            }

            /// <summary>
            /// 增益滑块显示值
            /// </summary>
            public int nGainSlider
            {
                get { return ngainslider; }
                set { SetProperty(ref ngainslider, value); }
            }

            /// <summary>
            /// 延迟时间属性(毫秒)
            /// 设置时自动计算对应的米和英尺值
            /// </summary>
            public double nDelay
            {
                get { return ndelay; }
                set
                {
                    // The conversions run only when the value differs from the current one,
                    // because SetProperty returns false for an equal value; writing nDelayM or
                    // nDelayFeet directly does not feed back into nDelay.
                    if (SetProperty(ref ndelay, value))
                    {
                        nDelayM = UtilBaseInfo.MillisecondsToMeters(value);
                        nDelayFeet = UtilBaseInfo.MillisecondsToFeet(value);
                    }
                }
            }

            /// <summary>
            /// 延迟时间属性(米)
            /// </summary>
            public double nDelayM
            {
                get { return ndelaym; }
                set { SetProperty(ref ndelaym, value); }
            }

            /// <summary>
            /// 延迟时间属性(英尺)
            /// </summary>
            public double nDelayFeet
            {
                get { return ndelayfeet; }
                set { SetProperty(ref ndelayfeet, value); }
            }

            /// <summary>
            /// Any code that turns the group into text, such as a list control with no item
            /// template, shows the group name.
            /// </summary>
            public override String ToString()
            {
                return szGroupName;
            }

            /// <summary>
            /// 单独播放状态属性
            /// </summary>
            public bool bGroupSolo
            {
                get { return bgroupsolo; }
                set
                {
                    SetProperty(ref bgroupsolo, value);
                }
            }
            /// <summary>
            /// 旧的单独播放状态属性
            /// </summary>
            public bool bOldGroupSolo
            {
                get { return boldgroupsolo; }
                set { SetProperty(ref boldgroupsolo, value); }
            }

            /// <summary>
            /// 静音状态属性
            /// </summary>
            public bool bGroupMute
            {
                get { return bgroupmute; }
                set { SetProperty(ref bgroupmute, value); }
            }

            /// <summary>
            /// 旧的静音状态属性
            /// </summary>
            public bool bOldGroupMute
            {
                get => boldgroupmute;
                set { SetProperty(ref boldgroupmute, value); }
            }

            /// <summary>
            /// 极性状态属性
            /// </summary>
            public bool bGroupPolarity
            {
                get { return bgrouppolarity; }
                set { SetProperty(ref bgrouppolarity, value); }
            }

            /// <summary>
            /// The default of 1 comes from the field initializer; no setter here links nAAC to
            /// bAAC.
            /// </summary>
            public int nAAC
            {
                get { return naac; }
                set { SetProperty(ref naac, value); }
            }

            public bool bAAC
            {
                get { return baac; }
                set { SetProperty(ref baac, value); }
            }

            /// <summary>
            /// nMode, nSAMode and bMode are separate values, and none of their setters updates the
            /// others.
            /// </summary>
            public int nMode
            {
                get { return nmode; }
                set { SetProperty(ref nmode, value); }
            }
            public int nSAMode
            {
                get => nsamode;
                set
                {
                    SetProperty(ref nsamode, value);                   
                }
            }
            public bool bMode
            {
                get { return bmode; }
                set { SetProperty(ref bmode, value); }
            }

            /// <summary>
            /// The three filter frequencies default to 70, 30 and 120 from the field initializers;
            /// the setters store any int without a range check.
            /// </summary>
            public int nHPFA
            {
                get { return nhpfa; }
                set { SetProperty(ref nhpfa, value); }
            }

            public int nHPFSA
            {
                get { return nhpfsa; }
                set { SetProperty(ref nhpfsa, value); }
            }

            public int nLPF
            {
                get { return nlpf; }
                set { SetProperty(ref nlpf, value); }
            }

            // 判断是否正在修改增益值的方法
            public bool IsGainBeingModified()
            {
                // Reads the flag and possibly resets it under the lock, so the expiry check and
                // the reset happen as one step.
                lock (_gainLock)
                {
                    // 如果没有标记为正在修改，直接返回false
                    if (!_isGainBeingModified)
                        return false;

                    // 如果上次修改时间超过了锁定时间，自动解除锁定
                    if ((DateTime.Now - _lastGainModificationTime).TotalMilliseconds > GAIN_LOCK_TIME_MS)
                    {
                        // Expiry takes effect lazily here: the flag stays true in memory until
                        // some caller asks, and this call is what clears it.
                        _isGainBeingModified = false;
                        return false;
                    }

                    return true;
                }
            }

            // 标记增益值正在被修改的方法
            public void SetGainModifying()
            {
                lock (_gainLock)
                {
                    // Each call restarts the 100 ms window, so repeated marks keep the lock held
                    // without a gap.
                    _isGainBeingModified = true;
                    _lastGainModificationTime = DateTime.Now;
                }
            }

            // 取消增益值修改标志的方法
            public void ClearGainModifying()
            {
                lock (_gainLock)
                {
                    // Releases the lock at once instead of waiting for the window to expire.
                    _isGainBeingModified = false;
                }
            }

            // 安全地更新增益值，避免与GUI交互冲突
            public bool UpdateGainSafely(int newGain)
            {
                // 如果不是正在修改中，并且值有变化，才更新
                if (!IsGainBeingModified() && nGain != newGain)
                {
                    // Slider mapping traced: newGain 5 gives nGainSlider 10, newGain -20 gives
                    // -20, and 0 gives 0.
                    nGain = newGain;
                    // 增益的更新 滑块位置也要相应更新
                    if (nGain > 0)
                        nGainSlider = nGain * 2; // 如果增益大于0，滑块位置是增益的2倍
                    else
                        nGainSlider = nGain;
                    // True tells the caller that both properties were written; false covers both a
                    // held lock and an unchanged value.
                    return true;
                }
                else
                {
                    // Here the call clears the flag if its window has passed; its return value is
                    // not needed.
                    IsGainBeingModified();
                }
                return false;
            }

            /// <summary>
            /// 组增益命令
            /// </summary>
            [RelayCommand]
            private void GroupGainClick()
            {
                // The generated GroupGainClickCommand sends the group's own nGroupID as an int,
                // whereas the commands below send the ID as a string.
                WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_GAIN, nGroupID));
            }

            /// <summary>
            /// 组静音切换命令
            /// 处理组级别的静音状态切换，包括UI状态更新和状态同步
            /// </summary>
            /// <param name="nGroupID">组ID，用于标识要处理的组</param>
            [RelayCommand]
            private void GroupMuteClick(int nGroupID)
            {
                // The ID comes from the command parameter, which hides the nGroupID property
                // inside this method. If the current bGroupMute is true it sends GROUP_MUTE,
                // otherwise GROUP_NORMAL.
                if (bGroupMute)
                {
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_MUTE, nGroupID.ToString()));
                }
                else
                {
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_NORMAL, nGroupID.ToString()));
                }
            }

            /// <summary>
            /// 组独奏切换命令
            /// 处理组级别的独奏状态切换，包括每个组内设备的独奏状态切换
            /// </summary>
            /// <param name="nGroupID">组ID，用于标识要处理的组</param>
            [RelayCommand]
            private void GroupSoloClick(int nGroupID)
            {
                // Same pattern as mute: bGroupSolo true sends GROUP_SOLO, false sends
                // GROUP_NORMAL_SOLO, with the parameter as the ID string.
                if (bGroupSolo)
                {
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_SOLO, nGroupID.ToString()));
                }
                else
                {
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_NORMAL_SOLO, nGroupID.ToString()));
                }
            }

            /// <summary>
            /// 组极性切换命令
            /// 处理组级别的极性切换，包括每个组内设备的极性切换
            /// </summary>
            /// <param name="nGroupID">组ID，用于标识要处理的组</param>
            [RelayCommand]
            private void GroupPolarityClick(int nGroupID)
            {
                // bGroupPolarity true sends GROUP_INVERT_PHASE, false sends GROUP_NORMAL_PHASE,
                // again using the parameter as the ID.
                if (bGroupPolarity)
                {
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_INVERT_PHASE, nGroupID.ToString()));
                }
                else
                {
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_NORMAL_PHASE, nGroupID.ToString()));
                }
            }

            /// <summary>
            /// This command takes no parameter, so the ID sent is the group's nGroupID property as
            /// a string; bAAC true sends GROUP_AAC_OFF and false sends GROUP_AAC_ON.
            /// </summary>
            [RelayCommand]
            private void AACClick()
            {
                if (bAAC)
                {
                    // 发送关闭AAC命令到ViewModel
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_AAC_OFF, nGroupID.ToString()));
                }
                else
                {
                    // 发送打开AAC命令到ViewModel
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_AAC_ON, nGroupID.ToString()));
                }
            }

            /// <summary>
            /// Also uses the nGroupID property: bMode true sends GROUP_HPF_SCHOOL, false sends
            /// GROUP_HPF_AP.
            /// </summary>
            [RelayCommand]
            private void ModeClick()
            {
                if (bMode)
                {
                    // 发送关闭模式命令到ViewModel
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_HPF_SCHOOL, nGroupID.ToString()));
                }
                else
                {
                    // 发送打开模式命令到ViewModel
                    WeakReferenceMessenger.Default.Send<CommandGroupMessage>(new CommandGroupMessage(GroupCommand.GROUP_HPF_AP, nGroupID.ToString()));
                }
            }
        }
}
