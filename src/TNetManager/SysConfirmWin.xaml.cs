using System.Windows;

namespace TNetManager
{
    /// <summary>
    /// 提示/确认窗口：OK returns true, Cancel and close return false
    /// </summary>
    public partial class SysConfirmWin : Window
    {
        /// <param name="bOk">show the OK button</param>
        /// <param name="bCancel">show the Cancel button (a yes/no question)</param>
        /// <param name="bClose">show the close button in the title row</param>
        public SysConfirmWin(string title, string message, bool bOk = true, bool bCancel = false, bool bClose = false)
        {
            InitializeComponent();
            Title = title;
            tbTitle.Text = title;
            tbMessage.Text = message;
            btnOk.Visibility = bOk ? Visibility.Visible : Visibility.Collapsed;
            btnCancel.Visibility = bCancel ? Visibility.Visible : Visibility.Collapsed;
            btnClose.Visibility = bClose ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
