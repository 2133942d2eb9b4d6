/*
 * Dialog that shows and edits monitor settings held in static CCommonInfo fields: a
 * Celsius/Fahrenheit flag, an air temperature and an upper temperature limit, with both
 * temperatures stored in Celsius. The radio buttons write the unit flag at once and redraw every
 * field in that unit. Air temperature edits are parsed back to Celsius on Enter or lost focus, and
 * the sound speed is recomputed from the stored value. The OK button converts the limit to
 * Celsius, rejects values outside 0–100 °C, and stores it only when valid, closing with a true
 * DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using System.Globalization;

namespace TNetManager
{
    /// <summary>
    /// Interaction logic for SysMonitorSetting.xaml
    /// </summary>
    public partial class SysMonitorSetting : Window
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SysMonitorSetting()
        {
            InitializeComponent();
        }

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeShow();
        }

        private void InitializeShow()
        {
            // Set checkbox selection based on current unit
            if (CCommonInfo.bCurrentIsCentigrade)
            {
                // The unit choice comes from the shared flag, so the dialog opens in whatever unit
                // was last selected.
                rdSSD.IsChecked = true; // ℃
            }
            else
            {
                rdHSD.IsChecked = true; // ℉
            }

            // Display temperature values in current units
            UpdateUpperTemperatureDisplay();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void rdSSD_Checked(object sender, RoutedEventArgs e)
        {
            // Switch to Centigrade
            CCommonInfo.bCurrentIsCentigrade = true;
            // The flag is set before the display updates because UpdateUpperTemperatureDisplay
            // reads it rather than taking a parameter.
            UpdateAirTemperatureDisplay(true);
            UpdateUpperTemperatureDisplay();
            // Sound speed depends only on the stored Celsius value, so switching units leaves the
            // result unchanged.
            UpdateSoundSpeedDisplay();
        }

        private void rdHSD_Checked(object sender, RoutedEventArgs e)
        {
            // Switch to Fahrenheit
            CCommonInfo.bCurrentIsCentigrade = false;
            UpdateAirTemperatureDisplay(false);
            UpdateUpperTemperatureDisplay();
            UpdateSoundSpeedDisplay();
        }

        private void txtAirTemp_LostFocus(object sender, RoutedEventArgs e)
        {
            // Parsing runs before the speed update so the speed reflects the new entry; after
            // invalid text the old value is kept and redisplayed.
            UpdateAirTemperatureFromInput();
            UpdateSoundSpeedDisplay();
        }

        private void txtAirTemp_KeyDown(object sender, KeyEventArgs e)
        {
            // Check if user pressed Enter key
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                UpdateAirTemperatureFromInput();
                UpdateSoundSpeedDisplay();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Commas become dots and parsing uses the invariant culture, so "21,5" reads as 21.5,
        /// though "1,000" becomes "1.000" and reads as 1. In Fahrenheit mode, an entry of 68 is
        /// stored as (68 - 32) / 1.8 = 20.
        /// </summary>
        private void UpdateAirTemperatureFromInput()
        {
            // Get input value
            if (double.TryParse(txtAirTemp.Text.Replace(',', '.'),
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out double inputValue))
            {
                if (CCommonInfo.bCurrentIsCentigrade)
                {
                    CCommonInfo.dAirTemperature = inputValue;
                }
                else
                {
                    // Convert from Fahrenheit to Centigrade for internal storage
                    CCommonInfo.dAirTemperature = (inputValue - 32) / 1.8;
                }
            }
            else
            {
                // If input is invalid, reset to previous value
                UpdateAirTemperatureDisplay(CCommonInfo.bCurrentIsCentigrade);
            }
        }
        /// <summary>
        /// Uses the stored Celsius value; for 20 °C it gives 331.3 + 12.12 = 343.42, shown as
        /// "343.4".
        /// </summary>
        private void UpdateSoundSpeedDisplay()
        {
            // Calculate sound speed based on temperature
            // C = 331.3 + 0.606 * t
            double soundSpeed = 331.3 + 0.606 * CCommonInfo.dAirTemperature;
            txtSpeed.Text = soundSpeed.ToString("F1");
        }

        /// <summary>
        /// The unit label for the upper limit also changes here, so both labels follow one call. F0
        /// shows no decimals, so a stored 20.4 appears as "20", and leaving the field unedited
        /// keeps the exact stored value.
        /// </summary>
        private void UpdateAirTemperatureDisplay(bool bCentigrade)
        {
            // Update temperature based on unit selection
            double temp = CCommonInfo.dAirTemperature;
            if (bCentigrade)
            {
                txtAirTemp.Text = temp.ToString("F0", CultureInfo.CurrentCulture);
                tbAirUnit.Text = "℃";

                tbUpTempUnit.Text = "℃";
            }
            else
            {
                double fTemp = temp * 1.8 + 32;
                txtAirTemp.Text = fTemp.ToString("F0", CultureInfo.CurrentCulture);
                tbAirUnit.Text = "℉";
                tbUpTempUnit.Text = "℉";
            }
        }


        /// <summary>
        /// Converts the Celsius limit for display only; a stored 60 appears as 140 in Fahrenheit
        /// mode.
        /// </summary>
        private void UpdateUpperTemperatureDisplay()
        {
            // Update upper temperature based on unit selection
            if (CCommonInfo.bCurrentIsCentigrade)
            {
                // In Celsius
                string formattedTemp = CCommonInfo.dUpperTemperatureLimit.ToString("F0", CultureInfo.CurrentCulture);
                txtUpTemp.Text = formattedTemp;
            }
            else
            {
                // Convert from Celsius to Fahrenheit for display
                double fahrenheitTemp = CCommonInfo.dUpperTemperatureLimit * 1.8 + 32;
                string formattedTemp = fahrenheitTemp.ToString("F0", CultureInfo.CurrentCulture);
                txtUpTemp.Text = formattedTemp;
            }
        }
        #endregion

        /// <summary>
        /// Parsing follows the same comma rule as the air temperature. The range check is always
        /// done in Celsius after conversion, so an entry of 215 °F becomes about 101.7 °C and is
        /// rejected.
        /// </summary>
        private void btnSelectOk_Click(object sender, RoutedEventArgs e)
        {
            // Get input temperature value
            if (double.TryParse(txtUpTemp.Text.Replace(',', '.'),
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out double inputValue))
            {
                // Always convert everything to Celsius based on the unit selected
                double tempInCelsius;
                if (CCommonInfo.bCurrentIsCentigrade)
                {
                    // Already in Celsius
                    tempInCelsius = inputValue;
                }
                else
                {
                    // Convert from Fahrenheit to Celsius
                    tempInCelsius = (inputValue - 32) / 1.8;
                }

                // Validate temperature range (0-100°C)
                if (tempInCelsius < 0 || tempInCelsius > 100)
                {
                    // The 0–100 °C bounds are restated in the selected unit, giving 32–212 in
                    // Fahrenheit mode.
                    string unit = CCommonInfo.bCurrentIsCentigrade ? "℃" : "℉";
                    double minTemp = CCommonInfo.bCurrentIsCentigrade ? 0 : 32;
                    double maxTemp = CCommonInfo.bCurrentIsCentigrade ? 100 : 212;

                    MessageBox.Show($"The temperature must be within the range of {minTemp}{unit} to {maxTemp}{unit}.");
                    // Returning here leaves the dialog open and the stored limit unchanged so the
                    // user can correct the value.
                    return;
                }

                // Update value and close dialog
                CCommonInfo.dUpperTemperatureLimit = tempInCelsius;
                // Setting DialogResult on a modal window closes it and reports success to the
                // caller.
                this.DialogResult = true;
            }
            else
            {
                // Unparsable text shows this message, leaves the stored limit unchanged and keeps
                // the dialog open.
                MessageBox.Show("Please enter a valid temperature value.");
            }
        }
    }
}
