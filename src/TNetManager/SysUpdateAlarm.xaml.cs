/*
 * A warning dialog shown before a firmware upgrade. Start sets DialogResult to true and Cancel
 * sets it to false; setting DialogResult ends a dialog opened with ShowDialog.
 */
using System.Windows;

namespace TNetManager
{
    /// <summary>
    /// 固件升级前的警告：Start returns true
    /// </summary>
    public partial class SysUpdateAlarm : Window
    {
        public SysUpdateAlarm()
        {
            InitializeComponent();
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
