/*
 * Builds the group expanders and device tiles of the main window, and fills the settings panels
 * when a group or device is picked. AddExpanderGroup makes one expander per group, and a press on
 * its header runs SelectGroup. CreateDraggableDevice registers a new DeviceModel in
 * CCommonInfo.lstDevices and mainModel.EQMainModels and wires the tile's press, move and drop
 * handlers. A press on a tile selects it through SelectDevice and also records dragSourceDevice
 * and _startPoint, which Device_MouseMove needs before it starts a drag. RemoveDeviceTile undoes
 * what creation added, and OpenDeviceSettings turns the dialog's result into one of three send
 * calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using MELVILIX.DIComm;
using MELVILIX.UIDevice;
using MELVILIX.VMModel;

namespace TNetManager
{
    /// <summary>
    /// Group expanders, device tiles and the settings panels of the selected group or device.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 分组
        /// <summary>
        /// Adds the expander "expander"+name with its device panel; nothing happens when the group
        /// is shown already. Clicking its header selects the group.
        /// </summary>
        private void AddExpanderGroup(string szGroupName)
        {
            string expanderName = "expander" + szGroupName;
            // The expander name is the duplicate key, so "Free" becomes "expanderFree" and two
            // groups with the same name share one expander.
            if (ExpanderContainer.Items.OfType<Expander>().Any(x => x.Name == expanderName)) return;

            // "Free" is not in lstGroup, so group is null here: the Tag falls back to 0 and the
            // header shows the raw name.
            var group = CCommonInfo.lstGroup.Find(p => p.szGroupName == szGroupName);
            var panel = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 24 };
            SetupExpanderPanel(panel);
            var expander = new Expander
            {
                Name = expanderName,
                IsExpanded = true,
                Content = panel,
                DataContext = group,
                Tag = group?.nGroupID ?? 0,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 6),
            };
            // The count is kept as a numeric string, because SelectGroup parses it with
            // Convert.ToInt32.
            expander.SetDeviceCount("0");

            // The header holds no StackPanel: FindStackPanelByGroupId takes the first one it finds.
            var count = new TextBlock { Margin = new Thickness(10, 0, 0, 0), Opacity = 0.7 };
            // The binding reads this expander's attached DeviceCount, so calling
            // SetDeviceCount("3") later makes the header read "3 device(s)".
            count.SetBinding(TextBlock.TextProperty, new Binding { Path = new PropertyPath(ExpanderExtensions.DeviceCountProperty), Source = expander, StringFormat = "{0} device(s)" });
            // A transparent background, unlike a null one, makes the whole panel hit-testable, so
            // a press between the two texts still reaches the handler.
            var header = new DockPanel { Background = Brushes.Transparent };
            header.Children.Add(new TextBlock { Text = group?.szGroupRemark ?? szGroupName, FontWeight = FontWeights.Bold });
            header.Children.Add(count);
            // The header sits in the toggle button, which captures the mouse: only the tunnelling press reaches it.
            header.PreviewMouseLeftButtonDown += async (s, e) => await SelectGroup(expander);
            expander.Header = header;

            ExpanderContainer.Items.Add(expander);
        }

        /// <summary>
        /// Shows the settings and the EQ of the group (the Free panel is no group).
        /// </summary>
        private async Task SelectGroup(Expander expander)
        {
            if (expander.DataContext is not GroupModel group) return;
            foreach (var item in ExpanderContainer.Items.OfType<Expander>())
            {
                // Only the clicked expander ends up selected; every other expander is set to
                // false.
                ExpanderExtensions.SetIsSelected(item, item == expander);
            }
            // The device selection is dropped before the panels are rebuilt, so a group and a
            // device are never selected together; SelectDevice does the reverse.
            CCommonInfo.DeviceSelected = null;
            ClearControls();
            ClearGroupControlsForUI();
            SetUIAndSelectionState(group);
            // The device count comes from the expander's attached property, not from
            // group.nDeviceNum.
            await AddBasicControls(group.szGroupRemark, group.nGroupID.ToString(), Convert.ToInt32(expander.GetDeviceCount()), group);
            // The EQ model is fetched by group ID only after the basic controls are in place, and
            // the EQ control is added last.
            var eqGroupMainModel = await ProcessEQModel(group.nGroupID);
            await AddEQControl(eqGroupMainModel);
        }
        #endregion

        #region 设备
        /// <summary>
        /// A tile for a new device model. A loaded device keeps its virtual ID; any other gets the
        /// next one, which also serves as the bus ID of a device added offline. A device found
        /// online is online at once, with the address it answered from.
        /// </summary>
        private ucDevice CreateDraggableDevice(int nGroupID, string szDeviceName, bool bNew, int? nDeviceOnlineID = null, bool? bopenload = null, int? nOpenLoadVirtualID = null)
        {
            // With bopenload true and nOpenLoadVirtualID 7, the ID stays 7. Otherwise, if the
            // highest existing virtual ID is 4, the tile gets 5; a load with no ID also takes the
            // next one.
            int nVirtualID = bopenload == true && nOpenLoadVirtualID != null ? nOpenLoadVirtualID.Value : GetMaxVirtualID() + 1;
            // The show name falls back to the internal name when the model is not in
            // lstDeviceMode.
            var model = new DeviceModel
            {
                nVirtualID = nVirtualID,
                nDeviceID = nDeviceOnlineID ?? nVirtualID,
                szDeviceName = szDeviceName,
                szDeviceNameShow = CCommonInfo.lstDeviceMode.FirstOrDefault(p => p.szModeName == szDeviceName)?.szModeNameShow ?? szDeviceName,
                nGroupID = nGroupID,
                nHPF = InitHPFDefault(szDeviceName),
            };
            // A loaded device stays offline even when an online ID is passed.
            if (nDeviceOnlineID != null && bopenload != true)
            {
                model.bOnline = true;
                model.dtUDPTime = DateTime.Now;
                // When no found device has that ID, the address is left as an empty string.
                model.szIpAddress = CCommonInfo.lstTCPFindDevices.FirstOrDefault(d => d.DeviceId == nDeviceOnlineID)?.szIpAddress ?? "";
            }
            // The model joins both lists before the tile exists; RemoveDeviceTile takes it out of
            // both.
            CCommonInfo.lstDevices.Add(model);
            mainModel.EQMainModels.Add(new EQMainModel { DeviceModel = model });

            var device = new ucDevice(model, CCommonInfo.currentCompany);
            // The press handler uses the tunnelling event, so it runs before the tile's inner
            // controls can handle the click.
            device.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Device_PreviewMouseLeftButtonDown));
            device.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(Device_MouseMove));
            device.AddHandler(UIElement.DropEvent, new DragEventHandler(Device_Drop));
            // Menu clicks find their tile through the menu's PlacementTarget; see DeviceFromMenu.
            device.ContextMenu = (ContextMenu)FindResource("DeviceContextMenu");
            return device;
        }

        /// <summary>
        /// Selects the tile and remembers it as the drag source.
        /// </summary>
        private async void Device_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ucDevice device) return;
            dragSourceDevice = device;
            // GetPosition(null) measures against the window, as Device_MouseMove does, so the
            // difference between the two is the real mouse offset.
            _startPoint = e.GetPosition(null);
            // The drag source is recorded before this await, so a drag can start while the
            // selection is still loading.
            await SelectDevice(device.DataContext as DeviceModel);
        }

        /// <summary>
        /// Starts dragging the tile once the mouse has moved far enough with the button down.
        /// </summary>
        private void Device_MouseMove(object sender, MouseEventArgs e)
        {
            // Only the tile recorded at the press can start a drag, so a button held from
            // elsewhere and moved over another tile does nothing.
            if (e.LeftButton != MouseButtonState.Pressed || sender is not ucDevice device || device != dragSourceDevice) return;
            Vector moved = _startPoint - e.GetPosition(null);
            // A drag starts once either axis passes its threshold: with 4 px thresholds, a move of
            // (5, 0) starts one and (3, 3) does not.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The dragged tile itself is the payload, stored under the ucDevice type.
            DragDrop.DoDragDrop(device, new DataObject(typeof(ucDevice), device), DragDropEffects.Move);
        }

        /// <summary>
        /// Detaches the three tile-menu click handlers from each menu item; removing a handler that
        /// is not attached does nothing, so this can run repeatedly.
        /// </summary>
        private void RemoveContextMenuEvents(ContextMenu contextMenu)
        {
            foreach (var item in contextMenu.Items.OfType<MenuItem>())
            {
                item.Click -= RemoveDeviceBtn_Click;
                item.Click -= MenuInsertBMA2GroupUnit_Click;
                item.Click -= DeviceNetworkSettings_Click;
            }
        }

        /// <summary>
        /// The tile whose context menu raised the click.
        /// </summary>
        private static ucDevice DeviceFromMenu(object sender)
            => (sender as MenuItem)?.Parent is ContextMenu menu ? menu.PlacementTarget as ucDevice : null;

        /// <summary>
        /// Takes the device off the link, out of its group panel and out of the project.
        /// </summary>
        private async Task RemoveDeviceTile(ucDevice tile)
        {
            if (tile.DataContext is not DeviceModel model) return;
            // Only online TCP devices with a bus ID are disconnected and dropped from the long
            // connection; serial and offline tiles just leave the project.
            if (model.bOnline && model.nDeviceID != null && CCommonInfo.communicationMode == CommunicationMode.TCP)
            {
                await SendDisConnectDeviceAsync(model.nDeviceID.Value, false);
                await CCommonInfo.TcpLongManager.RemoveDeviceAsync((uint)model.nDeviceID.Value);
            }
            await RemoveDevice(tile);
            // Parent is read before the removal, because afterwards it would be null.
            var panel = tile.Parent as StackPanel;
            panel?.Children.Remove(tile);
            // The Free panel's count moves by a delta, while a group panel is recounted from the
            // panel itself.
            if (model.nGroupID == 0) UpdateDeviceCountForFreeContainer(-1);
            else UpdateDeviceCountForContainer(panel);
            CCommonInfo.lstDevices.Remove(model);
            var eqModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == model);
            if (eqModel != null) mainModel.EQMainModels.Remove(eqModel);
            if (CCommonInfo.DeviceSelected == model)
            {
                CCommonInfo.DeviceSelected = null;
                ClearControls();
                gdContainer.Visibility = Visibility.Collapsed;
            }
            // Dispose comes last, after every list has let go of the tile and its model.
            tile.Dispose();
        }

        /// <summary>
        /// Shows the device's settings and, over the serial link, reads its EQ (QUERYEQ).
        /// </summary>
        private async Task SelectDevice(DeviceModel device)
        {
            if (device == null) return;
            ClearControls();
            ClearGroupControlsForUI();
            // Exactly one device ends up with bSelected true.
            foreach (var d in CCommonInfo.lstDevices) d.bSelected = d == device;
            foreach (var item in ExpanderContainer.Items.OfType<Expander>()) ExpanderExtensions.SetIsSelected(item, false);
            CCommonInfo.DeviceSelected = device;
            mainModel.bDeviceSelected = true;
            mainModel.bGroupSelected = false;
            gdContainer.Visibility = Visibility.Visible;

            gdIDGroup.Children.Add(_controlPool.GetIDGroupControl(null, device.szDeviceNameShow, device.nDeviceID?.ToString(), 1));
            gdStatus.Children.Add(_controlPool.GetDeviceStatusControl(device));
            gdOutput.Children.Add(_controlPool.GetDeviceOutputControl(device));
            gdGain.Children.Add(_controlPool.GetDeviceGainControl(device));
            gdDelay.Children.Add(_controlPool.GetDeviceDelayControl(device));
            // Type "SA" gets the mode and high/low-pass panels; every other type, including a name
            // missing from the list, gets the air and high-pass panels.
            if (CCommonInfo.GetDeviceModelTypeByName(device.szDeviceName) == "SA")
            {
                gdMode.Children.Add(_controlPool.GetDeviceModeControl(device));
                gdHighLowPass.Children.Add(_controlPool.GetDeviceHighLowPassControl(device));
            }
            else
            {
                gdAir.Children.Add(_controlPool.GetDeviceAirControl(device));
                gdHighPass.Children.Add(_controlPool.GetDeviceHighPassControl(device));
            }
            gdOperBtn.Children.Add(_controlPool.GetDeviceOperControl(device, new RelayCommand<DeviceModel>(OpenDeviceSettings)));

            // The EQ control appears only for a model that has its EQMainModel, which
            // CreateDraggableDevice adds.
            var eqMainModel = mainModel.EQMainModels.FirstOrDefault(p => p.DeviceModel == device);
            if (eqMainModel != null)
            {
                await AddEQControl(eqMainModel);
            }
            // Over the serial link, an online device's EQ is read by moving mainStep to QUERYEQ
            // rather than by sending here; TCP mode leaves the step alone.
            if (CCommonInfo.communicationMode != CommunicationMode.TCP && device.bOnline)
            {
                mainStep = MAINSTEP.QUERYEQ;
            }
        }

        private void DeviceNetworkSettings_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceFromMenu(sender)?.DataContext is DeviceModel model) OpenDeviceSettings(model);
        }

        /// <summary>
        /// The device's ID, DHCP or static address, sent through the short connection.
        /// </summary>
        private void OpenDeviceSettings(DeviceModel device)
        {
            // A device with no bus ID cannot be addressed, so no dialog opens.
            if (device == null || device.nDeviceID == null) return;
            var setModel = new DeviceSetModel { nDeviceID = device.nDeviceID.Value, szIP = device.szIpAddress };
            // Cancelling the dialog sends nothing; setModel holds the edits only when it returns
            // true.
            if (new SysDeviceSetWin(setModel) { Owner = this }.ShowDialog() != true) return;
            // nOldDeviceID addresses the device as it is now, and nNewDeviceID carries the ID
            // chosen in the dialog.
            var setting = new SetDeviceSystem
            {
                nOldDeviceID = device.nDeviceID.Value,
                nNewDeviceID = setModel.nDeviceID,
                szIP = setModel.szIP,
                szNetMask = setModel.szNetMask,
                szGateWay = setModel.szGateWay,
            };
            switch (setModel.nSetType)
            {
                case SysDeviceSetWin.SET_ID:
                    SendChangeDeviceID(setting);
                    break;
                // This guarded case must stay above the plain SET_NETWORK case, because the switch
                // takes the first match; a network set without DHCP falls through to static. Any
                // other nSetType sends nothing.
                case SysDeviceSetWin.SET_NETWORK when setModel.nIPMode == SysDeviceSetWin.IPMODE_DHCP:
                    SendSetDeviceDHCP(setting);
                    break;
                case SysDeviceSetWin.SET_NETWORK:
                    SendSetDeviceSTATIC(setting);
                    break;
            }
        }
        #endregion
    }
}
