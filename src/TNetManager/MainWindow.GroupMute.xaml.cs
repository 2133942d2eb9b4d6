/*
 * Mutes every device in the given set and marks the group muted. Solo flags are cleared, each
 * device's earlier mute state goes into bOldMute, and mute commands for devices not yet muted are
 * appended to the caller's tcpDeviceCommands list. Counts taken before the loop are passed to
 * UpdateGlobalMuteStatus.
 */
using System.Linq;
using System.Windows;
using MELVILIX.BLService;
using MELVILIX.DIComm;
using System;
using System.Collections.Generic;

namespace TNetManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private void HandleGroupMute(IEnumerable<dynamic> lstDevices, dynamic currentGroup,
        List<DeviceCommandInfo> tcpDeviceCommands)
        {
            // These counts are read before the loop changes any flags; oldMuteCount is the size of
            // the whole global device list.
            int oldMuteCount = CCommonInfo.lstDevices.Count;
            int oldSoloCount = CCommonInfo.lstDevices.Count(p => p.nGroupID == 0 && p.bMute);
            int mutedDevices = lstDevices.Count();
            int unmutedDevices = lstDevices.Count(p => p.bMute == true);

            foreach (var device in lstDevices)
            {
                // Enum.Parse throws if szDeviceName is not a DeviceType member.
                var deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), device.szDeviceName);

                if (device.bSolo)
                {
                    device.bSolo = false;
                }

                // With 4 devices and 1 already muted, 4 > 1, so each device keeps its prior mute;
                // if all 4 are muted, 4 > 4 fails and bOldMute is cleared.
                if (mutedDevices > unmutedDevices)
                {
                    device.bOldMute = device.bMute;
                }
                else
                {
                    device.bOldMute = false;
                }

                // Devices that are already muted get no command.
                if (!device.bMute)
                {
                    device.bOldMute = true;
                    device.bMute = true;
                    SendMuteCommand(this, device, deviceType, true, tcpDeviceCommands);
                }
            }

            if (currentGroup != null)
            {
                currentGroup.bGroupSolo = false;
                currentGroup.bGroupMute = true;
            }

            UpdateGlobalMuteStatus(oldMuteCount, mutedDevices, unmutedDevices, oldSoloCount);
        }
    }
}
