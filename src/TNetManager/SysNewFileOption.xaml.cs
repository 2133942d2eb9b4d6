using System.Windows;

namespace TNetManager
{
    /// <summary>
    /// Interaction logic for SysNewFileOption.xaml
    /// </summary>
    public partial class SysNewFileOption : Window
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SysNewFileOption()
        {
            InitializeComponent();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            // True means create a new file; the caller reads it from ShowDialog.
            this.DialogResult = true;
        }

        private void btnConnectUnit_Click(object sender, RoutedEventArgs e)
        {
            // False means connect to a unit. Closing with the X returns false as well, so the
            // caller also watches this button.
            this.DialogResult = false;
        }
    }
}
