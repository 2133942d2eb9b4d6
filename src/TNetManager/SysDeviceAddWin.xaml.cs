/*
 * A dialog for choosing how many devices of one model to add and which group gets them. The caller
 * reads szDeviceName, nDeviceNum and nGroupID after Add has set DialogResult to true.
 */
using System.Windows;

namespace TNetManager
{
    /// <summary>
    /// 添加设备：how many devices of a model, and into which group (0 = Free)
    /// </summary>
    public partial class SysDeviceAddWin : Window
    {
        public string szDeviceName { get; }
        public int nDeviceNum { get; private set; }
        public int nGroupID { get; private set; }

        public SysDeviceAddWin(string devicetype)
        {
            InitializeComponent();
            szDeviceName = devicetype;
            // The label shows the szModeNameShow of the first lstDeviceMode entry whose szModeName
            // equals the type string. If no entry matches, or its show name is null, the raw type
            // string is shown.
            tbModel.Text = CCommonInfo.lstDeviceMode.FirstOrDefault(p => p.szModeName == devicetype)?.szModeNameShow ?? devicetype;
            // The counts run from 1 to 64 inclusive, so index 0 preselects a count of 1.
            cbCount.ItemsSource = Enumerable.Range(1, 64).ToList();
            cbCount.SelectedIndex = 0;
            // Key 0 is a fixed Free entry placed ahead of every group in lstGroup, which are keyed
            // by nGroupID. Index 0 therefore preselects Free.
            cbGroup.ItemsSource = new[] { new KeyValuePair<int, string>(0, "Free") }
                .Concat(CCommonInfo.lstGroup.Select(g => new KeyValuePair<int, string>(g.nGroupID, g.szGroupRemark)))
                .ToList();
            cbGroup.SelectedIndex = 0;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            nDeviceNum = (int)cbCount.SelectedItem;
            nGroupID = (int)cbGroup.SelectedValue;
            DialogResult = true;
        }
    }
}
