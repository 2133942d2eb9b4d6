/*
 * Applies a loaded configuration to the window and to the connected devices, and sends a device's
 * eight EQ bands. ApplyConfigurationData works in three stages in order: it copies group settings
 * and adds group expanders, then places each device card in the expander whose name is built from
 * its group, then copies EQ bands into the matching EQMainModel and sends them to online devices.
 * Both methods build TCP commands in the same way from TCPEqTransMap. In serial mode they send one
 * band at a time through SendEQBandCommand instead. They share the groups, devices and
 * communication mode held in CCommonInfo.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MELVILIX.DIComm;
using MELVILIX.VMModel;
using MELVILIX.BLService;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using Expander = System.Windows.Controls.Expander;
using MessageBox = System.Windows.MessageBox;

namespace TNetManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends all eight bands of one device. In TCP mode each band gives one command per
        /// TCPEqTransMap entry, and its command ID is the entry's base plus the band index: a base
        /// of 0x20 at band 3 gives 0x23. The sum is cast to byte, so it wraps past 255, and 0xFE +
        /// 3 gives 0x01.
        /// </summary>
        private async Task SendEQBandCommandforAll(EQMainModel targetGroupEQModel, DeviceModel targetDevice)
        {
            // 创建统一批量发送列表
            var allCommands = new List<DeviceCommandInfo>();
            
            // lstInputBand must hold at least eight entries, or the indexer throws.
            for (int nBand = 0; nBand < 8; nBand++)
            {
                InputBandModel inputBandModel = targetGroupEQModel.lstInputBand[nBand];
                // Enum.Parse throws ArgumentException when the device name is not a DeviceType
                // member. The parsed value is used only by the serial branch.
                DeviceType devType = (DeviceType)Enum.Parse(typeof(DeviceType), targetDevice.szDeviceName);

                if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                {
                 
                    // 收集当前通道的EQ命令
                    foreach (var kvp in TCPEqTransMap)
                    {
                        var (baseCmdType, commandBuilder) = kvp.Value;
                
                        // 根据频带索引计算实际命令ID
                        byte cmdType = (byte)((byte)baseCmdType + nBand);
                
                        // 添加到统一批量命令列表
                        allCommands.Add(new DeviceCommandInfo
                        {
                            DeviceId = (ushort)targetDevice.nDeviceID,
                            PacketType = PacketType.OUTPUT1,
                            CmdType = cmdType,
                            CmdData = commandBuilder(inputBandModel),
                            IPDestination = targetDevice.szIpAddress
                        });
                    }
                }
                else
                {
                    // In serial mode each band is sent at once, with a 50 ms pause after it.
                    SendEQBandCommand((uint)targetDevice.nDeviceID, devType, nBand, inputBandModel);
                    await Task.Delay(50); // 保留串口发送延迟
                }
            }

            if (allCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                // 优化时间延迟窗口和批量发送
                const int MAX_BATCH_SIZE = 10; // 每批发送数量
    
                // Commands go out in chunks of ten. With three map entries there are 24 commands,
                // sent as chunks of 10, 10 and 4 at i = 0, 10 and 20.
                for (int i = 0; i < allCommands.Count; i += MAX_BATCH_SIZE)
                {
                    var batch = allCommands.Skip(i).Take(MAX_BATCH_SIZE).ToList();
                    
                    // 批量提交发送任务
                    try
                    {
                        // Runs on a worker thread so the blocking batch send does not freeze the
                        // UI thread.
                        await Task.Run(() => CCommonInfo.TcpLongManager.SendDeviceBatchCommands(batch));
                        
                        // The delay runs only between chunks. After the last chunk (i = 20: 30 <
                        // 24 is false) the method returns without waiting.
                        if (i + MAX_BATCH_SIZE < allCommands.Count)
                            await Task.Delay(CHART_DELAY);
                    }
                    catch (Exception)
                    {
                        // The first failure drops all remaining chunks. The exception is
                        // swallowed, so the caller sees a normal completion.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it or catch its exceptions. Group
        /// expanders must exist before the device stage, which looks them up by name.
        /// </summary>
        private async void ApplyConfigurationData(CCommonInfo.ConfigurationData configData)
        {
            if (configData == null)
            {
                MessageBox.Show("The imported  configuration file has an incorrect format or is damaged！", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // One ID per device is taken, so a group with three devices is processed three times.
            int[] groupIDs = configData.lstDevices.Select(p => p.nGroupID).ToArray();
            if (groupIDs != null)
            {
                foreach (var group in groupIDs)
                {
                    // Group 0 is the "Free" pool handled in the device stage, so it has no group
                    // settings to copy.
                    if (group != 0)
                    {
                        GroupModel groupModelTmp =
                            CCommonInfo.lstGroup.FirstOrDefault(p => p.nGroupID == group);
                        if (groupModelTmp != null)
                        {
                            AddExpanderGroup(groupModelTmp.szGroupName);
                        }

                        // Loaded values are matched to the live group by ID. The settings are
                        // copied only when the group exists in both lists.
                        var groupModelLoad = configData.lstGroup.FirstOrDefault(p => p.nGroupID == group);

                        if (groupModelTmp != null && groupModelLoad != null)
                        {
                            // 将 configData.lstGroup 中的属性值赋给 CCommonInfo.lstGroup 中的属性
                            
                            groupModelTmp.bGroupMute = groupModelLoad.bGroupMute;
                            groupModelTmp.bGroupSolo = groupModelLoad.bGroupSolo;
                            groupModelTmp.nGain = groupModelLoad.nGain;
                            // The slider doubles positive gains and keeps zero or negative ones: a
                            // gain of 5 gives 10, and a gain of -6 gives -6.
                            if (groupModelTmp.nGain > 0)
                            {
                                groupModelTmp.nGainSlider = groupModelTmp.nGain * 2;
                            }
                            else
                            {
                                groupModelTmp.nGainSlider = groupModelTmp.nGain;
                                
                            }
                            
                            groupModelTmp.nDelay = groupModelLoad.nDelay;
                            groupModelTmp.bGroupPolarity = groupModelLoad.bGroupPolarity;
                            groupModelTmp.nDelay = groupModelLoad.nDelay;
                            groupModelTmp.nDeviceNum = groupModelLoad.nDeviceNum;
                            
                            
                        }
                        
                    }
                }
            }



            if (configData.lstDevices != null)
            {
                foreach (var newDevice in configData.lstDevices)
                {
                    // Each device in the file becomes a card in the expander of its group.
                    string szDeviceNameTmp = newDevice.szDeviceName;
                    int nGroupID = newDevice.nGroupID;
                    bool bAddMaster = true;

                    // A device of a group ID that is not in CCommonInfo.lstGroup (a damaged file)
                    // is skipped; its EQ entry below is then reported as not found.
                    var szGroupName = nGroupID == 0 ? "Free" : CCommonInfo.lstGroup.Find(p => p.nGroupID == nGroupID)?.szGroupName;
                    if (szGroupName == null) continue;
                    // An expander is found by name, so group "Stage" maps to "expanderStage" and
                    // devices with ID 0 map to "expanderFree".
                    string szExpanderName = "expander" + szGroupName;
                    Expander targetExpander = null;
                    foreach (var item in ExpanderContainer.Items)
                    {
                        if (item is Expander expander && expander.Name == szExpanderName)
                        {
                            targetExpander = expander;
                            if (targetExpander.Content is StackPanel panel)
                            {
                               
                                // bAddMaster is never changed, so nDeviceNum is always 1. The
                                // file's device and virtual IDs are passed through for the
                                // open-load path.
                                AddDeviceToExpander(
                                        container: panel,
                                        nGroupID: nGroupID,
                                        szDeviceName: szDeviceNameTmp,
                                        nDeviceNum: bAddMaster ? 1 : -1,
                                        bNew: true, // 添加时选中整个卡片
                                        nDeviceOnlineID: newDevice.nDeviceID,
                                        bopenload: true,
                                        nOpenLoadVirtualID: newDevice.nVirtualID
                                    );
                               

                            }

                            // Only the first expander with a matching name is used.
                            break;
                        }
                    }
                    
                    // 设置设备数量
                    if (szGroupName == "Free")
                    {
                        // The count covers the whole file, not the devices added so far. With four
                        // Free devices, "4" is set again on each of those iterations.
                        targetExpander.SetDeviceCount(Math.Max(0, configData.lstDevices.Count(p => p.nGroupID == 0)).ToString());
                    }
                    else
                    {
                        // The group ID is found again from the name. It equals nGroupID when group
                        // names are unique.
                        int nCurGroupID =
                            CCommonInfo.lstGroup.Find(p => p.szGroupName == szGroupName).nGroupID;
                        var devicesInGroup = configData.lstDevices.Count(p => p.nGroupID == nCurGroupID);
                        targetExpander.SetDeviceCount(devicesInGroup.ToString());
                    }

                }
            }


            // 更新EQ参数
            if (configData.lstEQMianModel != null)
            {
                // Each EQ entry in the file is applied to the live EQ model of its device.
                foreach (var item in configData.lstEQMianModel)
                {
                    bool bEQTrigger = item.bEQ;
                    var targetDevice = item.DeviceModel;
                    EQMainModel curEQDevice = null;

                    // A device with an ID is matched by ID. Without one, it is matched with the ==
                    // operator of DeviceModel.
                    if (targetDevice.nDeviceID != null)
                    {

                        curEQDevice = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel.nDeviceID == targetDevice.nDeviceID);
                    }
                    else
                    {
                        curEQDevice = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == targetDevice);
                    }

                 

                    // An entry that has no live model shows an error and is skipped. The remaining
                    // entries still load.
                    if (curEQDevice == null)
                    {
                        MessageBox.Show($"设备 {targetDevice.szDeviceNameShow} ID: {targetDevice.nDeviceID} 的配置未找到！", "错误",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        continue;
                    }

                    var sourceBands = item.lstInputBand;
                    if (sourceBands != null)
                    {
                        // Bands are copied by index as the same objects. A file with more bands
                        // than the live list throws.
                        for (int i = 0; i < sourceBands.Count; i++)
                        {
                            curEQDevice.lstInputBand[i] = sourceBands[i];
                        }
                    }

                    // When no live device matches, the DeviceModel from the file is the fallback,
                    // so its bOnline and IP come from the file.
                    DeviceModel targetDeviceModel =
                        CCommonInfo.lstDevices.FirstOrDefault(p => p == curEQDevice.DeviceModel, targetDevice);

                    // Offline devices still get their models updated; only sending is skipped.
                    if (targetDeviceModel.bOnline)
                    {
                        // 每个设备通道8段EQ与分频
                        // 创建统一批量发送列表
                        var allCommands = new List<DeviceCommandInfo>();
           
                        // This loop repeats the command building of SendEQBandCommandforAll. Here
                        // TCP uses TcpShortManager with one unchunked call, and serial mode sends
                        // without delays.
                        for (int nBand = 0; nBand < 8; nBand++)
                        {
                            InputBandModel inputBandModel = curEQDevice.lstInputBand[nBand];
                            DeviceType devType = (DeviceType)Enum.Parse(typeof(DeviceType),
                                targetDeviceModel.szDeviceName);
                            
                            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                            {
                          
                                // 收集当前通道的EQ命令
                                foreach (var kvp in TCPEqTransMap)
                                {
                                    var (baseCmdType, commandBuilder) = kvp.Value;
            
                                    // 根据频带索引计算实际命令ID
                                    byte cmdType = (byte)((byte)baseCmdType + nBand);
            
                                    // 添加到统一批量命令列表
                                    allCommands.Add(new DeviceCommandInfo
                                    {
                                        DeviceId = (ushort)targetDeviceModel.nDeviceID,
                                        PacketType = PacketType.OUTPUT1,
                                        CmdType = cmdType,
                                        CmdData = commandBuilder(inputBandModel),
                                        IPDestination = targetDeviceModel.szIpAddress
                                    });
                                }
                            }
                            else
                            {
                                SendEQBandCommand((uint)targetDeviceModel.nDeviceID, devType, nBand,
                                    inputBandModel);
                            }
                        }

                        if (allCommands.Count > 0 && CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            // 优化批量发送
                            await CCommonInfo.TcpShortManager.SendDeviceBatchCommands(allCommands);
            
                        }
                    }

                    // 发送EQ开关命令
                    if (bEQTrigger != curEQDevice.bEQ)
                    {
                        // 执行eq开关操作
                        curEQDevice.bEQ = bEQTrigger;

                        if (targetDeviceModel.bOnline)
                        {
                            DeviceType devType = (DeviceType)Enum.Parse(typeof(DeviceType),
                                targetDeviceModel.szDeviceName);

                            SendDeviceCommand((uint)targetDeviceModel.nDeviceID, devType,
                                DeviceCmdType.EQ
                                , DeviceCmdTypeData.CreateEqSwitchData(bEQTrigger)); 
                            
                            
                        }
                    }

                    // 设置UIlist的eq按键
                    UpdateDeviceCommandFromFileLoad(item.DeviceModel, true);

                    // The filter update runs on a worker thread. Awaiting it makes the entries run
                    // one after another.
                    await Task.Run(curEQDevice.UpdateBiquad);
                }
            }
        }
    }
}
