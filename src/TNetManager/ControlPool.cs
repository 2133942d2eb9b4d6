/*
 * Builds the side-pane settings panels for a group or a device, and the EQ editor. Each method
 * creates a ucSettingPanel bound to the given model and chains rows onto it. Each row names a
 * model property, by nameof or as a literal string. Editable rows also take numeric bounds and a
 * step, and optionally a command. Group and device panels mirror each other but bind different
 * fields: for example, group mode binds nSAMode and the group high-pass rows bind nHPFA or nHPFSA.
 * The builder keeps no state, and every call creates new controls.
 */
using System.Windows;
using DY.UIControl;
using MELVILIX.BLCommand;
using MELVILIX.VMModel;

namespace TNetManager
{
    /// <summary>
    /// 控件池：the group and device settings panels and the EQ editor, bound to their models
    /// </summary>
    public class ControlPool
    {
        #region 组
        public ucIDGroup GetIDGroupControl(object owner, string curHeader, string curTag, int nDeviceNum)
            => new ucIDGroup(curHeader, curTag, nDeviceNum);

        /// <summary>
        /// Each toggle gets nGroupID as its command parameter, so the command learns which group
        /// was clicked without holding a reference to the panel.
        /// </summary>
        public UIElement GetOperGroupControl(GroupModel g)
            => new ucSettingPanel("Output", g)
                .Toggle("Mute", nameof(g.bGroupMute), g.GroupMuteClickCommand, g.nGroupID)
                .Toggle("Solo", nameof(g.bGroupSolo), g.GroupSoloClickCommand, g.nGroupID)
                .Toggle("Polarity", nameof(g.bGroupPolarity), g.GroupPolarityClickCommand, g.nGroupID);

        /// <summary>
        /// The gain bounds are -80 and 12 with a step of 1, the same as the device gain panel.
        /// GroupGainClickCommand runs from this row.
        /// </summary>
        public UIElement GetGroupGainControl(GroupModel g)
            => new ucSettingPanel("Gain", g).Number("Gain (dB)", nameof(g.nGain), -80, 12, 1, g.GroupGainClickCommand);

        /// <summary>
        /// The delay row takes 0 to 1365 in 0.1 steps and gets no command argument. The metre and
        /// foot rows are read-only readings shown with two decimals.
        /// </summary>
        public UIElement GetGroupDelayControl(GroupModel g)
            => new ucSettingPanel("Delay", g)
                .Number("Delay (ms)", nameof(g.nDelay), 0, 1365, 0.1)
                .Reading("Distance (m)", nameof(g.nDelayM), "F2")
                .Reading("Distance (ft)", nameof(g.nDelayFeet), "F2");

        /// <summary>
        /// Only the panel title depends on the brand: TALDEZA shows "Air", every other brand "AAC".
        /// Unlike the device AAC panel, the type row (1 to 15) runs no command.
        /// </summary>
        public UIElement GetGroupAirControl(GroupModel g, Company company)
            => new ucSettingPanel(company == Company.TALDEZA ? "Air" : "AAC", g)
                .Action("AAC", nameof(g.bAAC), g.AACClickCommand)
                .Number("AAC type", nameof(g.nAAC), 1, 15, 1);

        /// <summary>
        /// The group mode row binds nSAMode. When the group mode is sent, devices of model type
        /// "SA" take nSAMode and all others take the group's nMode.
        /// </summary>
        public UIElement GetGroupModeControl(GroupModel g)
            => new ucSettingPanel("Mode", g)
                .Action("Mode", nameof(g.bMode), g.ModeClickCommand)
                .Number("Mode", nameof(g.nSAMode), 0, 2, 1);

        /// <summary>
        /// The single high-pass panel binds nHPFA, and the high/low-pass panel below binds nHPFSA,
        /// so each layout has its own group field.
        /// </summary>
        public UIElement GetGroupHighPassControl(GroupModel g)
            => new ucSettingPanel("High-pass", g).Number("HPF (Hz)", nameof(g.nHPFA), 0, 140, 1);

        /// <summary>
        /// The HPF row spans 0 to 140 and the LPF row 40 to 120, both with a step of 1. Neither row
        /// passes a command.
        /// </summary>
        public UIElement GetGroupHighLowPassControl(GroupModel g)
            => new ucSettingPanel("High/low-pass", g)
                .Number("HPF (Hz)", nameof(g.nHPFSA), 0, 140, 1)
                .Number("LPF (Hz)", nameof(g.nLPF), 40, 120, 1);
        #endregion

        #region 设备
        /// <summary>
        /// Binds to the device's DeviceStateModel rather than to the device. Rows with an empty
        /// label continue the row above, so low/mid/high and signal/clip each read as one labelled
        /// block. The temperature label picks its unit once, when the panel is built, but the
        /// converter checks the unit on every update.
        /// </summary>
        public UIElement GetDeviceStatusControl(DeviceModel d)
            => new ucSettingPanel("Status", d.DeviceStateModel)
                .Reading("Input level (dB)", nameof(DeviceStateModel.nInputLevel))
                .Reading("Output low/mid/high", "nLowLevel")
                .Reading("", "nMidLevel")
                .Reading("", "nHighLevel")
                .Reading(CCommonInfo.bCurrentIsCentigrade ? "Temperature (°C)" : "Temperature (°F)", nameof(DeviceStateModel.nTemperature), "F1", new TemperatureConverter())
                .Reading("Over temperature", nameof(DeviceStateModel.bLimitTemp))
                .Reading("Fan", nameof(DeviceStateModel.nFan))
                .Reading("AC voltage", nameof(DeviceStateModel.nAC))
                .Reading("Tilt (°)", nameof(DeviceStateModel.nTilt))
                .Reading("Signal / clip", nameof(DeviceStateModel.bSIG))
                .Reading("", nameof(DeviceStateModel.bCLIP))
                .Reading("Limit", nameof(DeviceStateModel.bLimit));

        /// <summary>
        /// Mute and Solo are Action rows bound to bMute and bSolo, while polarity is a Toggle row.
        /// </summary>
        public UIElement GetDeviceOutputControl(DeviceModel d)
            => new ucSettingPanel("Output", d)
                .Action("Mute", nameof(d.bMute), d.MuteClickCommand)
                .Action("Solo", nameof(d.bSolo), d.SoloClickCommand)
                .Toggle("Polarity", nameof(d.bPolarity), d.PolarityClickCommand);

        public UIElement GetDeviceGainControl(DeviceModel d)
            => new ucSettingPanel("Gain", d).Number("Gain (dB)", nameof(d.nGain), -80, 12, 1, d.GainClickCommand);

        public UIElement GetDeviceDelayControl(DeviceModel d)
            => new ucSettingPanel("Delay", d)
                .Number("Delay (ms)", nameof(d.nDelay), 0, 1365, 0.1)
                .Reading("Distance (m)", nameof(d.nDelayM), "F2")
                .Reading("Distance (ft)", nameof(d.nDelayFeet), "F2");

        /// <summary>
        /// Both rows share AACClickCommand, so changing the AAC type runs the same command as the
        /// switch.
        /// </summary>
        public UIElement GetDeviceAirControl(DeviceModel d)
            => new ucSettingPanel("AAC", d).Toggle("AAC", nameof(d.bAAC), d.AACClickCommand).Number("AAC type", nameof(d.nAAC), 1, 15, 1, d.AACClickCommand);

        /// <summary>
        /// The switch and the mode number (0 to 2) share ModeClickCommand.
        /// </summary>
        public UIElement GetDeviceModeControl(DeviceModel d)
            => new ucSettingPanel("Mode", d).Toggle("Mode", nameof(d.bMode), d.ModeClickCommand).Number("Mode", nameof(d.nMode), 0, 2, 1, d.ModeClickCommand);

        public UIElement GetDeviceHighPassControl(DeviceModel d)
            => new ucSettingPanel("High-pass", d).Number("HPF (Hz)", nameof(d.nHPF), 0, 140, 1, d.HighPassClickCommand);

        /// <summary>
        /// The HPF and LPF rows run separate commands, matching the separate HP and LP device
        /// commands.
        /// </summary>
        public UIElement GetDeviceHighLowPassControl(DeviceModel d)
            => new ucSettingPanel("High/low-pass", d)
                .Number("HPF (Hz)", nameof(d.nHPF), 0, 140, 1, d.HighPassClickCommand)
                .Number("LPF (Hz)", nameof(d.nLPF), 40, 120, 1, d.LowPassClickCommand);

        /// <summary>
        /// The network-settings row binds no property (null) and passes the device model as the
        /// parameter of the command the caller supplies.
        /// </summary>
        public UIElement GetDeviceOperControl(DeviceModel d, System.Windows.Input.ICommand networkSettings)
            => new ucSettingPanel("Operation", d)
                .Action("Find", nameof(d.bFind), d.FlashButtonCommand)
                .Action("Network settings", null, networkSettings, d);
        #endregion

        /// <summary>
        /// The EQ editor of a device or group model.
        /// </summary>
        public ucEQ GetEQControl(EQMainModel model, EventHandler<FlattenEventArgs> onFlatten, Company company)
        {
            // A new editor is made on each call, and the flatten handler is attached to this
            // instance only.
            var eq = new ucEQ(model);
            eq.FlattenButtonClicked += onFlatten;
            return eq;
        }

        /// <summary>
        /// A temperature kept in °C, shown in the unit chosen in the monitor settings.
        /// </summary>
        private sealed class TemperatureConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Fahrenheit is °C × 1.8 + 32, so 40 °C shows as 104. In Celsius mode the value passes
            /// through unchanged, and a null value converts to 0, which shows as 32 °F.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => CCommonInfo.bCurrentIsCentigrade ? value : System.Convert.ToDouble(value) * 1.8 + 32;

            /// <summary>
            /// Readings are one-way, so nothing is written back to the model.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => System.Windows.Data.Binding.DoNothing;
        }
    }
}
