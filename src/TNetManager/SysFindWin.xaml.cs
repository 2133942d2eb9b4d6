/*
 * Shows the result of a device search driven by the main window's find-step event: the running
 * count is mirrored as it arrives, and when the search finishes the progress panel is hidden and
 * either a success panel or a warning panel is shown. Found IDs come from the shared TCP or serial
 * list in CCommonInfo, chosen by the communication mode. A warning appears when no device was
 * found or when IDs repeat. The buttons close the dialog through DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MELVILIX.DIComm;


namespace TNetManager
{
    /// <summary>
    /// SysFindWin.xaml 搜索窗口
    /// </summary>
    public partial class SysFindWin : Window
    {
        /// <summary>
        /// IDs seen so far by CountDuplicateDeviceIds; an ID that fails to be added has already
        /// been seen.
        /// </summary>
        HashSet<int> uniqueIds = new HashSet<int>();
        public SysFindWin(MainWindow mainWindow)
        {
            InitializeComponent();
            mainWindow.MainFindStepChanged -= MainWindow_MainFindStepChanged;
            mainWindow.MainFindStepChanged += MainWindow_MainFindStepChanged;
            // A closed dialog leaves the main window's event.
            Closed += (s, e) => mainWindow.MainFindStepChanged -= MainWindow_MainFindStepChanged;
        }

        /// <summary>
        /// Receives the running count and a finish flag; tbFinding always holds the latest count,
        /// which btnOnLine_Click later reads back.
        /// </summary>
        private void MainWindow_MainFindStepChanged(int nfindcount, bool bfindfinish)
        {
            this.tbFinding.Text = nfindcount.ToString();

            if (bfindfinish)
            {
                this.gdFinding.Visibility = Visibility.Hidden;
                
                int nfind = FoundDeviceIds().Count();
                if (nfind > 0)
                {
                    // Duplicates are checked before success is shown, so a conflict shows the
                    // warning and the success panel stays hidden.
                    if (CountDuplicateDeviceIds() > 0)
                    {
                        // Lists the clashing IDs only.
                        string ids = string.Join(",", FoundDeviceIds().GroupBy(id => id).Where(g => g.Count() > 1).Select(g => g.Key));
                        this.tbAlarmMessage.Text = "ID " + ids + " device confilct";
                        this.gdFindWarning.Visibility = Visibility.Visible;
                        return;
                    }
                    
                    this.tbFindCount.Text = nfind.ToString();
                    this.gdFindSuccess.Visibility = Visibility.Visible;
                }
                else
                {
                    this.tbAlarmMessage.Text = "Find no device";
                    this.gdFindWarning.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// IDs found by the current search: the TCP list over the network, the serial one otherwise.
        /// </summary>
        private static IEnumerable<int> FoundDeviceIds() => CCommonInfo.communicationMode == CommunicationMode.TCP
            ? CCommonInfo.lstTCPFindDevices.Select(d => (int)d.DeviceId)
            : CCommonInfo.lstFindDevices.Select(d => (int)d.DeviceId);

        /// <summary>
        /// Counts extra occurrences, not distinct IDs: for IDs 3, 5, 3, 3 against an empty set, 3
        /// and 5 are added, the next two 3s fail, giving 2.
        /// </summary>
        private int CountDuplicateDeviceIds()
        {
            int count = 0;
            foreach (var id in FoundDeviceIds())
            {
                if (!uniqueIds.Add(id))
                {
                    count++; // Duplicate found
                }
            }
            return count;
        }

        private void btnOnLine_Click(object sender, RoutedEventArgs e)
        {
            // A positive count closes the dialog with true; zero gives false.
            if (Convert.ToInt32(tbFinding.Text) > 0)
            {
                this.DialogResult = true;
            }
            else
            {
                this.DialogResult = false;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
