using System.Windows;
using MELVILIX.VMModel;

namespace TNetManager
{
    /// <summary>
    /// 设备设置：ID, DHCP or a static address, on a DeviceSetModel. nSetType tells the caller
    /// which one to send.
    /// </summary>
    public partial class SysDeviceSetWin : Window
    {
        public const int SET_ID = 0;
        public const int SET_NETWORK = 1;
        public const int IPMODE_DHCP = 0;
        public const int IPMODE_STATIC = 1;

        private readonly DeviceSetModel _model;

        public SysDeviceSetWin(DeviceSetModel model)
        {
            InitializeComponent();
            _model = model;
            DataContext = model;
            if (model.nIPMode == IPMODE_DHCP) rbDhcp.IsChecked = true; else rbStatic.IsChecked = true;
        }

        /// <summary>
        /// The wheel would hand the field itself to DeviceSetModel's arrow commands, which take
        /// the arrow panel; the ID changes through the arrows and typing only.
        /// </summary>
        private void IdPanel_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        private void rbDhcp_Checked(object sender, RoutedEventArgs e)
        {
            _model.nIPMode = IPMODE_DHCP;
            gdStatic.IsEnabled = false;
        }

        private void rbStatic_Checked(object sender, RoutedEventArgs e)
        {
            _model.nIPMode = IPMODE_STATIC;
            gdStatic.IsEnabled = true;
        }

        private void btnChangeID_Click(object sender, RoutedEventArgs e)
        {
            if (_model.nDeviceID < 1)
            {
                tbError.Text = "The ID must be 1 or more.";
                return;
            }
            _model.nSetType = SET_ID;
            DialogResult = true;
        }

        private void btnNetwork_Click(object sender, RoutedEventArgs e)
        {
            if (_model.nIPMode == IPMODE_STATIC)
            {
                try
                {
                    NetworkValidator.ConvertNetworkSettingsToBytes(_model.szIP, _model.szNetMask, _model.szGateWay);
                }
                catch (FormatException ex)
                {
                    tbError.Text = ex.Message;
                    return;
                }
            }
            _model.nSetType = SET_NETWORK;
            DialogResult = true;
        }
    }
}
