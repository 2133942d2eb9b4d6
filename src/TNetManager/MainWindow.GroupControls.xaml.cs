/*
 * Builds the main window's group panel: the ID, output, gain and delay controls are taken from the
 * shared control pool for the chosen group, and model-specific extras are added when its devices
 * call for them. ProcessEQModel finds or creates the group's EQ model in
 * mainModel.EQGroupMainModels, and AddEQControl then places an EQ control bound to that model.
 * SetUIAndSelectionState records the group as selected and clears every device's selection flag.
 * ClearGroupControlsForUI empties the same grids that the builders append to.
 */
using MELVILIX.BLCommand;
using DY.UIControl;
using MELVILIX.VMModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using Window = System.Windows.Window;

namespace TNetManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the fixed ID, output, gain and delay controls for the selected group, then adds
        /// model-specific controls to gdGroupOther only when the current company is TALDEZA.
        /// </summary>
        private async Task AddBasicControls(string curHeader, string curTag, int nDeviceNum, dynamic curGroupSelect)
        {
            // show
            gdGroupOther.Visibility = System.Windows.Visibility.Visible;

            ucIDGroup ucIDGroup = _controlPool.GetIDGroupControl(null, curHeader, curTag, nDeviceNum);
            dynamic ucOutput = _controlPool.GetOperGroupControl(curGroupSelect);
            dynamic ucGain = _controlPool.GetGroupGainControl(curGroupSelect);
            dynamic ucDelay = _controlPool.GetGroupDelayControl(curGroupSelect);

            // Children.Add appends, so a grid that was not cleared first keeps the previous
            // group's control beside the new one.
            gdIDGroup.Children.Add(ucIDGroup);
            gdOutput.Children.Add(ucOutput);
            gdGain.Children.Add(ucGain);
            gdDelay.Children.Add(ucDelay);

            // For any other company only the four basic grids are filled, and gdGroupOther is
            // shown but left empty.
            if (CCommonInfo.currentCompany == Company.TALDEZA)
            {
                // The separate if blocks fix the order in gdGroupOther; a group with both "A" and
                // "SA" devices gets Air, Mode, HighPass, then HighLowPass.
                List<string> modeltypetmp = GetModelTypes(curGroupSelect.nGroupID);
                // Contains on the list is an exact string match, so a device of type "SA" does not
                // make isA true.
                bool isA = modeltypetmp.Contains("A");
                bool isSA = modeltypetmp.Contains("SA");

                if (isA)
                {
                    dynamic ucAir = _controlPool.GetGroupAirControl(curGroupSelect, CCommonInfo.currentCompany);
                    gdGroupOther.Children.Add(ucAir);
                }

                if (isSA)
                {
                    dynamic ucMode = _controlPool.GetGroupModeControl(curGroupSelect);
                    gdGroupOther.Children.Add(ucMode);
                }

                if (isA)
                {
                    dynamic ucHighPass = _controlPool.GetGroupHighPassControl(curGroupSelect);
                    gdGroupOther.Children.Add(ucHighPass);
                }
                if (isSA)
                {
                    dynamic ucHighLowPass = _controlPool.GetGroupHighLowPassControl(curGroupSelect);
                    gdGroupOther.Children.Add(ucHighLowPass);
                }
            }

            await Task.Delay(20);
        }

        /// <summary>
        /// Maps each device in the group to its model type by name and drops null or empty types
        /// and duplicates; a group with no devices yields an empty list.
        /// </summary>
        private List<string> GetModelTypes(int ngroupid)
        {
            return CCommonInfo.lstDevices
                .Where(p => p.nGroupID == ngroupid)
                .Select(device => CCommonInfo.GetDeviceModelTypeByName(device.szDeviceName))
                .Where(type => !string.IsNullOrEmpty(type)) // Filter out any empty or null types
                .Distinct()
                .ToList();
        }

        private async Task<EQMainModel> ProcessEQModel(int currentGroupID)
        {
            EQMainModel eqGroupMainModel = null;
            // There is at most one reused EQ model per group ID; if several match, FirstOrDefault
            // returns the first.
            EQMainModel existingEQGroupMainModel = mainModel.EQGroupMainModels.FirstOrDefault(eq => eq.DeviceModel.nGroupID == currentGroupID);
            if (existingEQGroupMainModel != null)
            {
                // Set the outer variable to the found control, referencing it.
                eqGroupMainModel = existingEQGroupMainModel;

                // The chart refresh runs on the thread pool and is not awaited, so this method
                // returns without waiting for it.
                Task.Run(() => existingEQGroupMainModel.EQChartModel.ChangeChartUI(0));
            }
            else
            {
                // Create a new Device Model for the group.
                var deviceModel = new DeviceModel() { nDeviceID = 0, nVirtualID = 0, nGroupID = currentGroupID };
                eqGroupMainModel = new EQMainModel() { DeviceModel = deviceModel };
                mainModel.EQGroupMainModels.Add(eqGroupMainModel);


                Task.Run(() => eqGroupMainModel.EQChartModel.ChangeChartUI(0));
            }
            await Task.Delay(5); // Allow a brief pause for UI update
            return eqGroupMainModel;
        }

        private async Task AddEQControl(EQMainModel eqGroupMainModel)
        {
            // Events are suppressed only while the control is fetched and attached; the paste flag
            // is copied from the window-level setting first.
            eqGroupMainModel.bsuppressevents = true;
            eqGroupMainModel.bPasteEQ = mainModel.bDevicePasteEQ;
            ucEQ ucEQ = _controlPool.GetEQControl(eqGroupMainModel, UcEQ_FlattenButtonClicked, CCommonInfo.currentCompany);
            gdEQ.Children.Add(ucEQ);
            eqGroupMainModel.bsuppressevents = false;
            await Task.Delay(5); // Allow a brief pause for UI update
        }

        private void SetUIAndSelectionState(dynamic curGroupSelect)
        {
            gdContainer.Visibility = System.Windows.Visibility.Visible;
            // Group and device selection are kept mutually exclusive, so the device flags are
            // cleared here.
            mainModel.bGroupSelected = true;
            mainModel.nSelectedGroupID = curGroupSelect.nGroupID;
            mainModel.bDeviceSelected = false;
            foreach (DeviceModel device in CCommonInfo.lstDevices)
                device.bSelected = false;
        }

        private void ClearGroupControlsForUI()
        {
            // The using block disposes the DeferredOperation even if a Clear call throws.
            using (new DeferredOperation(this)) // Start of a suppressed scope
            {
                gdIDGroup.Children.Clear();
                gdGain.Children.Clear();
                gdDelay.Children.Clear();
                gdOutput.Children.Clear();
                gdEQ.Children.Clear();
                gdOperBtn.Children.Clear();
                gdGroupOther.Children.Clear();
            } // End of suppressed scope
        }

        /// <summary>
        /// Returns the first Expander whose attached IsSelected value is true, skipping items that
        /// are not Expanders; returns null when none is selected.
        /// </summary>
        private Expander GetSelectedExpanderOnly()
        {
            foreach (var item in ExpanderContainer.Items)
            {
                if (item is Expander expander)

                {
                    if (ExpanderExtensions.GetIsSelected(expander))


                    {
                        return expander;

                    }
                }
            }
            return null;
        }
    }
}
