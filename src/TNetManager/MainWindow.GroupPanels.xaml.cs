/*
 * Manages the window's group panels: it tears down the parameter grids, moves device tiles between
 * group expanders by drag and drop, and handles the toolbar actions that add devices or groups, go
 * offline and save the project. Groups appear as Expanders named "expander" plus the group name,
 * with "Free" standing for group 0. Each Expander's StackPanel holds the ucDevice tiles for that
 * group. Moving a tile rewrites the DeviceModel's nGroupID in CCommonInfo.lstDevices. The
 * expander's device count is then recounted from lstDevices or from the panel's children, or
 * adjusted by a fixed step, and the group's mute state is pushed to the device. Group lookups by
 * name or ID go through CCommonInfo.lstGroup.
 */
using MELVILIX.BLService;
using PacketType = MELVILIX.BLService.TCPWACommunication.PacketType;
using MELVILIX.DIComm;
using MELVILIX.UIDevice;
using MELVILIX.VMModel;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;



namespace TNetManager
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Empties each parameter grid, disposing every child that implements IDisposable before
        /// removing it. Children are disposed inside each loop and the grid is cleared only
        /// afterwards, because changing Children while foreach enumerates it would throw.
        /// </summary>
        private void ClearControls()
        {
            foreach (var child in gdAir.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdAir.Children.Clear();

            foreach (var child in gdMode.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdMode.Children.Clear();

            foreach (var child in gdHighPass.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdHighPass.Children.Clear();

            foreach (var child in gdHighLowPass.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdHighLowPass.Children.Clear();

            foreach (var child in gdStatus.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdStatus.Children.Clear();

            foreach (var child in gdOutput.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdOutput.Children.Clear();

            foreach (var child in gdGain.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdGain.Children.Clear();

            foreach (var child in gdDelay.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdDelay.Children.Clear();

            foreach (var child in gdGroupOther.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdGroupOther.Children.Clear();

            foreach (var child in gdOperBtn.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdOperBtn.Children.Clear();

            foreach (var child in gdIDGroup.Children)
            {
                if (child is IDisposable disposableElement)
                {
                    disposableElement.Dispose();
                }
            }
            gdIDGroup.Children.Clear();


            // The EQ grid gets separate handling: its first ucEQ child is found so its
            // FlattenButtonClicked handler can be detached and the control disposed under a time
            // limit.
            DY.UIControl.ucEQ existingEQ = null;
            foreach (var child in gdEQ.Children)
            {
                if (child is DY.UIControl.ucEQ eq)
                {
                    existingEQ = eq;
                    break;
                }
            }

            if (existingEQ != null)
            {
              
                // The handler is detached and the grid cleared only when the first child is itself
                // a ucEQ. In that case the Remove call below finds nothing left and has no effect.
                if (gdEQ.Children.Count > 0)
                {
                    var menuPanel = gdEQ.Children[0] as DY.UIControl.ucEQ;
                    if (menuPanel != null)
                    {
                        menuPanel.FlattenButtonClicked -= UcEQ_FlattenButtonClicked;
                        gdEQ.Children.Clear();
                    }
                }
                // Exceptions from removal or disposal are swallowed so teardown still reaches the
                // final Clear.
                try
                {
                  gdEQ.Children.Remove(existingEQ);
                    if (existingEQ is IDisposable disposable)
                    {
                        DisposeSafelyWithTimeout(disposable);
                    }
                }
                catch (Exception)
                {
                }
            }
            // Also covers the cases where no ucEQ was found or it was not the first child.
            gdEQ.Children.Clear();

            // Asks for a generation-0 collection; Optimized mode lets the runtime skip it if it
            // judges the collection not worthwhile.
            GC.Collect(0, GCCollectionMode.Optimized);

         
        }


        /// <summary>
        /// Runs Dispose on a thread-pool thread and blocks the caller for at most 5000 ms. If
        /// disposal takes longer, the caller goes on while Dispose keeps running in the background.
        /// Exceptions thrown by Dispose are swallowed, and the Wait result is ignored, so a timeout
        /// passes silently.
        /// </summary>
        private void DisposeSafelyWithTimeout(IDisposable disposable)
        {
            Task.Run(() =>
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception) { }
            }).Wait(5000);
        }


        /// <summary>
        /// 处理设备拖放
        /// </summary>
        private void Device_Drop(object sender, DragEventArgs e)
        {
            // Reorders the dragged tile relative to the tile it is dropped on, within one
            // StackPanel or across two. Nothing moves unless both tiles exist, differ and sit
            // directly in StackPanels.
            var targetDevice = sender as ucDevice;
            if ((dragSourceDevice is not null) && (targetDevice is not null) && dragSourceDevice != targetDevice)
            {
                var sourceContainer = dragSourceDevice.Parent as StackPanel;
                var targetContainer = targetDevice.Parent as StackPanel;

                if (sourceContainer is not null && targetContainer is not null)
                {
                    // Both indexes are taken before the source is removed. Only the same-container
                    // branch has to correct for the shift that removal causes.
                    int sourceIndex = sourceContainer.Children.IndexOf(dragSourceDevice);
                    int targetIndex = targetContainer.Children.IndexOf(targetDevice);

                    bool isSameContainer = sourceContainer == targetContainer;

                    try
                    {
                        if (sourceContainer.Children.Contains(dragSourceDevice))
                        {
                            sourceContainer.Children.Remove(dragSourceDevice);
                        }

                        int destinationIndex;
                        // Across containers the tile is placed right after the target. Example:
                        // target at index 2 gives destination 3, capped at the child count.
                        if (!isSameContainer)
                        {
                            destinationIndex = targetIndex + 1;
                            if (destinationIndex > targetContainer.Children.Count)
                            {
                                destinationIndex = targetContainer.Children.Count;
                            }
                        }
                        else
                        {
                            // The target's index is read again after removal. Example: source 1
                            // and target 3 leave the target at 2, so destination 3 puts the tile
                            // after it. Source 4 and target 1 leave the target at 1, so
                            // destination 1 puts the tile before it.
                            int actualTargetIndex = targetContainer.Children.IndexOf(targetDevice);
                            if (sourceIndex < targetIndex)
                            {
                                destinationIndex = actualTargetIndex + 1;
                            }
                            else
                            {
                                destinationIndex = actualTargetIndex;
                            }

                            if (destinationIndex > targetContainer.Children.Count)
                            {
                                destinationIndex = targetContainer.Children.Count;
                            }
                        }

                        // Insertion and the group update happen only if the tile is not already in
                        // the target. UpdateDeviceGroup then rewrites nGroupID and refreshes
                        // counts and mute state.
                        if (!targetContainer.Children.Contains(dragSourceDevice))
                        {
                            targetContainer.Children.Insert(destinationIndex, dragSourceDevice);
                            UpdateDeviceGroup(dragSourceDevice, targetContainer);
                        }

                    }
                    catch (Exception)
                    {
                        // A failure still marks the event handled, so handlers further up the
                        // route do not process the same drop.
                        e.Handled = true;
                    }
                }
            }

            // The drag source is cleared after every drop, so a later drop without a new drag
            // start moves nothing.
            dragSourceDevice = null;
            e.Handled = true;
        }


        /// <summary>
        /// Sets the device's nGroupID from the expander that owns the target panel (0 if none is
        /// found). It then refreshes the device count of both the old and new expanders and applies
        /// the new group's mute state.
        /// </summary>
        private void UpdateDeviceGroup(MELVILIX.UIDevice.ucDevice device, StackPanel targetContainer)
        {
            DeviceModel dvModel = device.DataContext as DeviceModel;
            if (dvModel != null)
            {
                int oldGroupId = dvModel.nGroupID;
                int newGroupId = GetGroupIdFromContainer(targetContainer);
                dvModel.nGroupID = newGroupId;

                // The old group's count is refreshed only when the ID really changed. The panel
                // lookup comes first, and the expander-level recount is used when no StackPanel is
                // found.
                if (oldGroupId != newGroupId)
                {
                    StackPanel sourceContainer = FindStackPanelByGroupId(oldGroupId);
                    if (sourceContainer != null)
                    {
                        UpdateExpanderDeviceCount(sourceContainer);
                    }
                    else
                    {
                        UpdateExpanderDeviceCountByGroupId(oldGroupId);
                    }
                }

                if (targetContainer != null)
                {
                    UpdateExpanderDeviceCount(targetContainer);

                    UpdateMuteStateByGroupId(dvModel, newGroupId);
                }


            }
        }

        /// <summary>
        /// Copies the group's bGroupMute into the device and, if the device is online, sends the
        /// matching mute command. TCP mode sends an OUTPUT1 Mute packet to the device's IP address;
        /// other modes use SendDeviceCommand with CreateMuteData. Group 0 (Free) and null devices
        /// are skipped, and so is an unknown group ID.
        /// </summary>
        private void UpdateMuteStateByGroupId(DeviceModel device, int newGroupId)
        {
            if (newGroupId == 0 || device == null)
                return;

            var groupModel = CCommonInfo.lstGroup.FirstOrDefault(p => p.nGroupID == newGroupId);
            if (groupModel != null)
            {
                device.bMute = groupModel.bGroupMute;

                // Enum.Parse throws if szDeviceName is not the name of a DeviceType member. The
                // parsed type is used only by the non-TCP sends.
                DeviceType dType = (DeviceType)Enum.Parse(typeof(DeviceType), device.szDeviceName);
                if (device.bOnline)
                {
                    if (device.bMute)
                    {
                        // In TCP mode the mute state goes in the one-byte payload: 0x00
                        // (MuteStatus.Mute) for muted. The unmuted branch below sends 0xFF.
                        if(CCommonInfo.communicationMode==CommunicationMode.TCP)
                        { byte[] cmdData = new byte[1];
                            // The nullable device ID is read with .Value and narrowed to ushort
                            // for the packet.
                            CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)device.nDeviceID.Value, PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mute, cmdData, device.szIpAddress);
                        }
                        else SendDeviceCommand((ushort)device.nDeviceID.Value, dType, DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(true));
                    }
                    else
                    {
                        // 0xFF is the payload for the unmuted state.
                        if (CCommonInfo.communicationMode == CommunicationMode.TCP)
                        {
                            byte[] cmdData = new byte[] {0xFF };
                            CCommonInfo.TcpShortManager.SendDeviceCommand((ushort)device.nDeviceID.Value, PacketType.OUTPUT1, (byte)TCPWACommunication.OutputCmdType.Mute, cmdData, device.szIpAddress);

                        }
                        else SendDeviceCommand((ushort)device.nDeviceID.Value, dType, DeviceCmdType.MUTE, DeviceCmdTypeData.CreateMuteData(false));
                    }
                }
            }
        }


        /// <summary>
        /// Recounts a group's devices when only its ID is known. It locates the expander through
        /// FindParentExpanderByGroupId and counts lstDevices by nGroupID.
        /// </summary>
        private void UpdateExpanderDeviceCountByGroupId(int groupId)
        {
            Expander parentExpander = FindParentExpanderByGroupId(groupId);
            if (parentExpander != null)
            {
                string currentGroupName = parentExpander.Name.Replace("expander", "");
                int deviceCount;

                // The Free expander, or ID 0, counts devices with nGroupID 0. Other groups also
                // store the count in the group's nDeviceNum; an ID with no matching group leaves
                // the label unchanged.
                if (currentGroupName == "Free" || groupId==0)
                {
                    deviceCount = CCommonInfo.lstDevices.Count(d => d.nGroupID == 0);
                    parentExpander.SetDeviceCount(deviceCount.ToString());
                }
                else
                {
                    var group = CCommonInfo.lstGroup.Find(p => p.nGroupID == groupId);
                    if (group != null)
                    {
                        deviceCount = CCommonInfo.lstDevices.Count(d => d.nGroupID == group.nGroupID);
                        group.nDeviceNum = deviceCount;
                        parentExpander.SetDeviceCount(deviceCount.ToString());
                    }
                }
            }
        }


        /// <summary>
        /// Returns the first StackPanel in depth-first visual order under the group's expander, or
        /// null when no expander matches.
        /// </summary>
        private StackPanel FindStackPanelByGroupId(int groupId)
        {
            Expander parentExpander = FindParentExpanderByGroupId(groupId);
            if (parentExpander != null)
            {
                return FindVisualChild<StackPanel>(parentExpander, sp => true);
            }
            return null;
        }

        /// <summary>
        /// Searches the whole main window's visual tree depth-first and returns the first Expander
        /// that matches the ID. Matching is tried in order: the "Free" name for ID 0, a group whose
        /// szGroupName equals the name with "expander" removed, a GroupModel DataContext, and then
        /// a Tag that parses to the ID.
        /// </summary>
        private Expander FindParentExpanderByGroupId(int groupId)
        {
            return FindVisualChild<Expander>(Application.Current.MainWindow, exp =>
            {
                // Replace removes every occurrence of "expander", not only a prefix. A null Name
                // becomes "", which matches only a group whose szGroupName is "".
                string expName = exp.Name?.Replace("expander", "") ?? "";

                if (groupId == 0 && expName == "Free")
                    return true;

                var group = CCommonInfo.lstGroup.Find(p => p.szGroupName == expName);
                if (group != null && group.nGroupID == groupId)
                    return true;

                if (exp.DataContext is GroupModel groupModel && groupModel.nGroupID == groupId)
                    return true;

                if (exp.Tag != null && int.TryParse(exp.Tag.ToString(), out int tagGroupId) && tagGroupId == groupId)
                    return true;

                return false;
            });
        }

        /// <summary>
        /// Pre-order depth-first search. A child of type T that fails the predicate still has its
        /// descendants searched. A null predicate accepts the first T found, and the search returns
        /// null when nothing matches.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent, Func<T, bool> predicate = null) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                {
                    if (predicate == null || predicate(result))
                        return result;
                }

                var childResult = FindVisualChild<T>(child, predicate);
                if (childResult != null)
                    return childResult;
            }

            return null;
        }

        /// <summary>
        /// Maps a panel to a group ID through the name of its enclosing expander. For example,
        /// "expanderA" gives "A", which is looked up in lstGroup. "Free", an unknown name, a
        /// missing expander and a null container all yield 0.
        /// </summary>
        private int GetGroupIdFromContainer(StackPanel container)
        {
            if (container == null)
                return 0;

            Expander parentExpander = FindParentExpander(container);
            if (parentExpander != null)
            {
                string expanderName = parentExpander.Name;
                string groupName = expanderName.Replace("expander", "");

                if (groupName == "Free")
                {
                    return 0;
                }
                else
                {
                    var group = CCommonInfo.lstGroup.Find(p => p.szGroupName == groupName);
                    if (group != null)
                    {
                        return group.nGroupID;
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Walks up the visual tree starting from the parent, so the element passed in is never
        /// returned itself. Calls that pass a StackPanel bind to the more specific overload further
        /// down instead.
        /// </summary>
        private Expander FindParentExpander(DependencyObject child)
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                parent = VisualTreeHelper.GetParent(parent);
                if (parent is Expander expander)
                {
                    return expander;
                }
            }
            return null;
        }


        /// <summary>
        /// Changes only nGroupID. Unlike UpdateDeviceGroup, it refreshes no counts and sends no
        /// mute command.
        /// </summary>
        private void UpdateDeviceGroupID(ucDevice device, int newGroupID)
        {
            DeviceModel dvModel = device.DataContext as DeviceModel;
            if (dvModel != null)
            {
                dvModel.nGroupID = newGroupID;
            }
        }

        /// <summary>
        /// Recounts the group that owns the panel from lstDevices rather than from the panel's
        /// children. For a non-Free group it also stores the count in nDeviceNum. No expander, or a
        /// name not found in lstGroup, leaves the label unchanged.
        /// </summary>
        private void UpdateExpanderDeviceCount(StackPanel panel)
        {
            if (panel == null)
                return;

            Expander parentExpander = FindParentExpander(panel);
            if (parentExpander != null)
            {
                string expanderName = parentExpander.Name;
                string groupName = expanderName.Replace("expander", "");
                int deviceCount;

                if (groupName == "Free")
                {
                    deviceCount = CCommonInfo.lstDevices.Count(d => d.nGroupID == 0);
                    parentExpander.SetDeviceCount(deviceCount.ToString());
                    return;
                }
                else
                {
                    var group = CCommonInfo.lstGroup.Find(p => p.szGroupName == groupName);

                    if (group != null)
                    {
                        deviceCount = CCommonInfo.lstDevices.Count(d => d.nGroupID == group.nGroupID);
                        group.nDeviceNum = deviceCount;
                        parentExpander.SetDeviceCount(deviceCount.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Makes a group's StackPanel a drop target with a highlight while a drag is over it. The
        /// DragLeave and PreviewDrop handlers restore the transparent background.
        /// </summary>
        private void SetupExpanderPanel(StackPanel deviceContainer)
        {
            deviceContainer.AllowDrop = true;
            deviceContainer.DragEnter += DeviceContainer_DragEnter;
            deviceContainer.DragOver += DeviceContainer_DragOver;
            deviceContainer.Drop += DeviceContainer_Drop;
            // The highlight also ends when the drag leaves, or drops onto a device tile that takes the drop.
            deviceContainer.DragLeave += (s, e) => deviceContainer.Background = System.Windows.Media.Brushes.Transparent;
            deviceContainer.PreviewDrop += (s, e) => deviceContainer.Background = System.Windows.Media.Brushes.Transparent;
            deviceContainer.Background = System.Windows.Media.Brushes.Transparent;

            // Only a panel that starts empty gets a placeholder Border, so an empty group still
            // offers a drop surface.
            if (deviceContainer.Children.Count == 0)
            {
                var placeholder = new Border
                {
                    Height = 0,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)),
                    Margin = new Thickness(0),
                    Visibility = Visibility.Collapsed
                };

                placeholder.AllowDrop = true;
                // The placeholder forwards its drag events with the panel as sender, so the
                // highlight and the drop land on the panel itself.
                placeholder.DragEnter += (s, e) => DeviceContainer_DragEnter(deviceContainer, e);
                placeholder.DragOver += (s, e) => DeviceContainer_DragOver(deviceContainer, e);
                placeholder.Drop += (s, e) => DeviceContainer_Drop(deviceContainer, e);

                deviceContainer.Children.Add(placeholder);

                // After each layout pass the placeholder is shown when it is the only child and
                // collapsed once tiles are present. Example: placeholder plus two tiles gives 3
                // children, so it collapses.
                deviceContainer.LayoutUpdated += (s, e) =>
                {
                    if (deviceContainer.Children.Count == 1 && deviceContainer.Children[0] == placeholder)
                    {
                        placeholder.Visibility = Visibility.Visible;
                    }
                    else if (deviceContainer.Children.Count > 1)
                    {
                        placeholder.Visibility = Visibility.Collapsed;
                    }
                };
            }
        }

        /// <summary>
        /// Highlights the panel and accepts the drag as Move only when the data carries a
        /// DeviceModel or a ucDevice; any other data gets None.
        /// </summary>
        private void DeviceContainer_DragEnter(object sender, DragEventArgs e)
        {
            if (sender is StackPanel panel)
            {
                // Semi-transparent blue highlight while dragging over the panel. It is reset to
                // Transparent on a drop or when the drag leaves.
                panel.Background = new SolidColorBrush(Color.FromArgb(30, 0, 120, 215));
            }

            if (e.Data.GetDataPresent(typeof(DeviceModel)) ||
                e.Data.GetDataPresent(typeof(ucDevice)))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Repeats the effect choice on every DragOver. Without it the cursor effect could fall
        /// back to the default while the pointer moves inside the panel.
        /// </summary>
        private void DeviceContainer_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(DeviceModel)) ||
                e.Data.GetDataPresent(typeof(ucDevice)))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Moves a dropped ucDevice into this panel, sets its group from the panel's expander name,
        /// updates both expanders' counts and then selects the device. A null sender, or a panel
        /// with no Expander ancestor, changes nothing.
        /// </summary>
        private async void DeviceContainer_Drop(object sender, DragEventArgs e)
        {
            var panel = sender as StackPanel;
            if (panel != null)
            {
                panel.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (FindParentExpander(panel) is Expander targetExpander)
            {
                string groupName = GetGroupNameFromExpander(targetExpander);
                int targetGroupID = GetGroupIDFromName(groupName);
                if (e.Data.GetDataPresent(typeof(ucDevice)))
                {
                    var device = e.Data.GetData(typeof(ucDevice)) as ucDevice;
                    if (device != null)
                    {
                        // The old group ID is read before it is overwritten; the count updates
                        // below need it.
                        int oldGroupID = ((DeviceModel)(device.DataContext)).nGroupID;
                        var sourceContainer = device.Parent as StackPanel;
                        if (sourceContainer != null && sourceContainer != panel)
                        {
                            sourceContainer.Children.Remove(device);
                        }
                        ((DeviceModel)(device.DataContext)).nGroupID = targetGroupID;

                        // The tile is added only if it has left its old parent. A drop back onto
                        // its own panel keeps the tile where it is.
                        if (device.Parent != panel)
                        {
                            panel.Children.Add(device);
                        }
                        // The Free counter is stepped by ±1, while a group panel is recounted from
                        // its children. Example: Free to a group gives Free −1 and the group
                        // recount; a drop within Free gives −1 then +1, a net 0. A null source
                        // container makes the recount do nothing.
                        if (oldGroupID == 0)
                        {
                            UpdateDeviceCountForFreeContainer(-1);
                        }
                        else
                        {
                            UpdateDeviceCountForContainer(sourceContainer);
                        }

                        if (targetGroupID == 0)
                        {
                            UpdateDeviceCountForFreeContainer(1);
                        }
                        else
                        {
                            UpdateDeviceCountForContainer(panel);
                        }
                        // The event is marked handled only after SelectDevice completes.
                        await SelectDevice(device.DataContext as DeviceModel);
                        e.Handled = true;
                    }
                }
                else if (e.Data.GetDataPresent(typeof(DeviceModel)))
                {
                }
            }
        }

        /// <summary>
        /// Checks the panel itself first and then its ancestors. A null panel returns null at once.
        /// </summary>
        private Expander FindParentExpander(StackPanel panel)
        {
            DependencyObject parent = panel;
            while (parent != null && !(parent is Expander))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as Expander;
        }

        /// <summary>
        /// Strips only a leading "expander". Any name without that prefix is treated as "Free".
        /// </summary>
        private string GetGroupNameFromExpander(Expander expander)
        {
            if (expander.Name.StartsWith("expander"))
            {
                return expander.Name.Substring("expander".Length);
            }
            return "Free";
        }

        /// <summary>
        /// An unknown group name maps to 0, the Free group ID.
        /// </summary>
        private int GetGroupIDFromName(string groupName)
        {
            GroupModel groupModel = CCommonInfo.lstGroup.Find(p => p.szGroupName == groupName);
            if (groupModel == null)
            {
                return 0;
            }
            return groupModel.nGroupID;
        }

        /// <summary>
        /// Counts the panel's children minus one, floored at 0; the subtracted child is the
        /// placeholder Border when one exists. Example: placeholder plus three tiles shows 3.
        /// </summary>
        private void UpdateDeviceCountForContainer(StackPanel container)
        {
            Expander parentExpander = FindParentExpander(container);
            if (parentExpander != null)
            {
                int deviceCount = container.Children.Count - 1;
                parentExpander.SetDeviceCount((deviceCount < 0 ? 0 : deviceCount).ToString());
            }
        }

        /// <summary>
        /// Adjusts the Free expander's displayed count by flag instead of recounting. Example: "3"
        /// with −1 shows 2, and "0" with −1 stays 0. Nothing happens if ExpanderContainer has no
        /// "expanderFree" item or its content is not a StackPanel.
        /// </summary>
        private void UpdateDeviceCountForFreeContainer(int flag)
        {
            string groupName = "Free";
            Expander freeExpander = null;
            string expanderName = "expander" + groupName;
            bool found = false;

            foreach (var item in ExpanderContainer.Items)
            {
                if (item is Expander expander && expander.Name == expanderName)
                {
                    freeExpander = expander;
                    found = true;
                    break;
                }
            }

            if (!found || !(freeExpander.Content is StackPanel freeContentPanel))
            {
                return;
            }

            int deviceCount = Convert.ToInt32(freeExpander.GetDeviceCount()) + flag;
            freeExpander.SetDeviceCount((deviceCount < 0 ? 0 : deviceCount).ToString());
        }


        #region 按钮点击事件处理

        /// <summary>
        /// 添加设备到设备列表中
        /// </summary>

        private void OperAddDevice(string devicetype)
        {
            // Opens the add dialog for the chosen device type. After confirmation it checks the
            // device limit, makes sure the target group's expander is set up, adds nDeviceNum
            // tiles to that expander's panel and raises its displayed count by the same amount.
            SysDeviceAddWin sysDeviceAddWin = new SysDeviceAddWin(devicetype);
            bool? result = sysDeviceAddWin.ShowDialog();
            if ((bool)result)
            {
                // The limit is checked against the devices already listed plus the new ones, so a
                // batch cannot push the total past 64.
                if (CCommonInfo.lstDevices.Count + sysDeviceAddWin.nDeviceNum > 64)
                {
                    SysConfirmWin sysConfirmWin = new SysConfirmWin("Hint", "Exceeded the maximum number of supported devices by the system", true, false, false);
                    sysConfirmWin.ShowDialog();
                    return;
                }
                string szDeviceName = sysDeviceAddWin.szDeviceName;
                int nDeviceNum = sysDeviceAddWin.nDeviceNum;
                int nGroupID = sysDeviceAddWin.nGroupID;

                // Group 0 maps to "Free"; any other ID takes the group's szGroupName from
                // lstGroup.
                string szGroupName = nGroupID == 0
                    ? "Free"
                    : CCommonInfo.lstGroup.Find(p => p.nGroupID == nGroupID).szGroupName;

                string expanderName = "expander" + szGroupName;
                AddExpanderGroup(szGroupName);
                // The expander is found by the "expander" plus group name convention that the name
                // helpers reverse.
                foreach (var item in ExpanderContainer.Items)
                {
                    if (item is Expander expander && expander.Name == expanderName)
                    {
                        Expander targetExpander = expander;

                        if (!(targetExpander.Content is StackPanel contentPanel))
                        {
                            break;
                        }
                        AddDeviceToExpander(contentPanel, nGroupID, szDeviceName, nDeviceNum, true);

                        // Both branches add nDeviceNum to the displayed count instead of
                        // recounting.
                        if (szGroupName == "Free")
                        {
                            int freeDeviceCount = Convert.ToInt32(targetExpander.GetDeviceCount());
                            targetExpander.SetDeviceCount((freeDeviceCount + nDeviceNum).ToString());
                        }
                        else
                        {
                            int deviceCount = Convert.ToInt32(targetExpander.GetDeviceCount());
                            targetExpander.SetDeviceCount((deviceCount + nDeviceNum).ToString());
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 处理设备添加菜单打开点击事件
        /// </summary>
        private void btnDeviceAdd_Click(object sender, RoutedEventArgs e)
        {
            // Opens the popup whose entries call tbDeviceAdd_MouseDown.
            deviceModePopup.IsOpen = true;

        }

        /// <summary>
        /// 处理添加组菜单打开点击事件
        /// </summary>
        private void btnGroupAdd_Click(object sender, RoutedEventArgs e)
        {
            groupPopup.IsOpen = true;

        }

        /// <summary>
        /// 处理增加设备组菜单点击事件
        /// </summary>
        private void tbGroupAdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked TextBlock's text is used directly as the new group's name.
            var textBlock = sender as TextBlock;
            string szGroupName = textBlock.Text;
            AddExpanderGroup(szGroupName);
        }

        /// <summary>
        /// 处理添加设备菜单点击事件
        /// </summary>
        private void tbDeviceAdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked TextBlock's text is passed to the add dialog as the device type.
            var textBlock = sender as TextBlock;
            string szDeviceName = textBlock.Text;
            OperAddDevice(szDeviceName);
        }

        /// <summary>
        /// 切换到离线模式
        /// </summary>
        private async void btnOffline_Click(object sender, RoutedEventArgs e)
        {
            await GoOffLine();
        }
        /// <summary>
        /// 切换到离线模式
        /// </summary>
        private async Task GoOffLine()
        {
            // In TCP mode the device links are shut down in order, with 20 ms pauses between
            // steps. The sequence is: signal off, connect off, remove the devices from
            // TcpShortManager and then TcpLongManager, and finally clear the TCP discovery list.
            if (CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                await SendSignalDeviceAsync(false);
                await Task.Delay(20);
                await SendConnectDeviceAsync(false);
                await Task.Delay(20);
                CCommonInfo.TcpShortManager.RemoveAllDevices();
                await Task.Delay(20);
                CCommonInfo.TcpLongManager.RemoveAllDevices();
                await Task.Delay(20);
                CCommonInfo.lstTCPFindDevices.Clear();
            }

            // Every online device is marked offline. lstFindDevices is cleared when at least one
            // device was online, and repeated clears are harmless.
            foreach (var device in CCommonInfo.lstDevices)
            {
                if (device.bOnline)
                {
                    device.bOnline = false;
                    CCommonInfo.lstFindDevices.Clear();
                }
            }
            // The model flag and mainStep are set last, after any TCP teardown has finished.
            mainModel.bOnLine = false;
            mainStep = MAINSTEP.OFFLINE;
        }

        /// <summary>
        /// 处理设置保存菜单点击事件
        /// </summary>

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveSetting();

        }

        /// <summary>
        /// 保存当前项目信息到文件
        /// </summary>
        /// <returns></returns>
        bool SaveSetting()
        {
            // Returns true only when a file was written. An empty device list, a declined
            // confirmation or a cancelled file dialog all return false.
            bool hasSaved = false;
            if (CCommonInfo.lstDevices.Count == 0)
            {
                SysConfirmWin ConfirmWindow = new SysConfirmWin("Notification", "There is no device, so there is no need to save. ", true, false, false);
                ConfirmWindow.ShowDialog();
                return false;
            }
            string message = $"Would you like to save the  setttings?";
            bool? result = new SysConfirmWin("Notification", message, true, true, true).ShowDialog();
            if ((bool)result)
            {
                var saveFileDialog = new SaveFileDialog();
                // Offers .dy files or all files.
                saveFileDialog.Filter = "文档(*.dy)|*.dy|所有文件(*.*)|*.*";
                if (saveFileDialog.ShowDialog() == true)
                {

                    string filePath = saveFileDialog.FileName;

                    // The saved configuration bundles the device list, the main model's EQ models
                    // and the group list.
                    var configurationData = new CCommonInfo.ConfigurationData
                    {
                        lstDevices = CCommonInfo.lstDevices,
                        lstEQMianModel = mainModel.EQMainModels,
                        lstGroup = CCommonInfo.lstGroup
                    };
                    // The configuration is serialized to JSON with System.Text.Json, passed
                    // through CCommonInfo.EncryptData and written to the chosen path. The path is
                    // then added to the recent-files list and the menu is rebuilt.
                    var jsonString = CCommonInfo.EncryptData(JsonSerializer.Serialize(configurationData));
                    CCommonInfo.SaveToFile(filePath, jsonString);
                    _recentFilesManager.AddFile(filePath);
                    UpdateRecentFilesMenu();
                    hasSaved = true;
                }
                else
                {
                    hasSaved = false;
                }
            }
            return hasSaved;
        }
        #endregion
    }
}
