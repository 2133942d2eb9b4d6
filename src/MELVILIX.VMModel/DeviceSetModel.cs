/*
 * Holds one device's editable network settings as observable properties, and provides two step
 * commands for numeric text boxes. Every property setter goes through SetProperty, so bound views
 * get PropertyChanged only when a value actually changes. The CommunityToolkit source generator
 * turns ArrowUp and ArrowDown into ArrowUpCommand and ArrowDownCommand, which is why the class is
 * partial. A button's StackPanel inside a RegTextBoxNumber template is passed as the command
 * parameter. The command reads that control's Text and Tag, moves the number by the step size and
 * writes the rounded result back, without touching the settings properties.
 */
using System;
using System.Windows.Input;
using System.Windows.Controls;
using MELVILIX.UIComponent.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MELVILIX.VMModel
{
    /// <summary>
    /// 設備設定Model
    /// </summary>
    public partial class DeviceSetModel : ObservableObject
    {
        #region Properties
        /// <summary>
        /// 設定模式
        /// </summary>
        public int nSetType
        {
            get => nsettype;
            // SetProperty compares the old and new values with the default equality comparer, so
            // assigning the mode it already holds raises no notification.
            set => SetProperty(ref nsettype, value);
        }

        /// <summary>
        /// 設備編號
        /// </summary>
        public int nDeviceID
        {
            get => ndeviceid;
            set => SetProperty(ref ndeviceid, value);
        }

        /// <summary>
        /// 連線模式
        /// </summary>
        public int nIPMode
        {
            get => nipmode;
            set => SetProperty(ref nipmode, value);
        }

        /// <summary>
        /// 設備IP
        /// </summary>
        public string szIP
        {
            get => szip;
            set => SetProperty(ref szip, value);
        }

        /// <summary>
        /// 設備MASK
        /// </summary>
        public string szNetMask
        {
            get => sznetmask;
            set => SetProperty(ref sznetmask, value);
        }

        /// <summary>
        /// 設備閘道IP
        /// </summary>
        public string szGateWay
        {
            get => szgateway;
            set => SetProperty(ref szgateway, value);
        }

        #endregion

        #region Field
        private int nsettype;
        private int ndeviceid;
        /// <summary>
        /// Connection mode starts at 1 rather than 0, so a new model reports that mode before any
        /// binding writes it.
        /// </summary>
        private int nipmode = 1;
        /// <summary>
        /// The address strings start empty rather than null, so bound text boxes show blank text.
        /// </summary>
        private string szip = string.Empty;
        private string sznetmask = string.Empty;
        private string szgateway = string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// 建立設備設定VM
        /// </summary>
        public DeviceSetModel()
        {
        }

        #endregion

        /// <summary>
        /// RegTextBoxNumber命令(增加)
        /// </summary>
        /// <param name="sender">事件物件</param>
        [RelayCommand]
        private void ArrowUp(StackPanel sender)
        {
            try
            {
                #region Check data null

                if (sender == null)
                {
                    return;
                }

                #endregion

                // The StackPanel must sit in a RegTextBoxNumber's control template; any other
                // templated parent makes this cast throw, and a null one fails on reading Text.
                // Both exceptions are swallowed below, so the text stays unchanged.
                RegTextBoxNumber oRegTxtBoxNumber = (RegTextBoxNumber)(Control)sender.TemplatedParent;

                //取得Text值
                string szValue = oRegTxtBoxNumber.Text;

                //取得Step模式
                double nStep = Convert.ToDouble(((Control)sender.TemplatedParent).Tag);

                // If Tag matches none of the three steps below, this stays empty and the box's
                // Text is cleared.
                string szOutValue = "";
                // Tag is compared exactly with 1, 0.1 and 0.01; a Tag of "0.1" parses to the same
                // double as the literal, so it matches. Example: Text "2.3" with step 0.1 gives
                // 2.4000000000000004, which rounds to one decimal as "2.4".
                if (nStep == 1)
                {
                    szOutValue = Math.Round(Convert.ToDouble(szValue) + 1, 0).ToString();
                }
                else if (nStep == 0.1)
                {
                    szOutValue = Math.Round(Convert.ToDouble(szValue) + 0.1, 1).ToString();
                }
                else if (nStep == 0.01)
                {
                    szOutValue = Math.Round(Convert.ToDouble(szValue) + 0.01, 2).ToString();
                }

                //輸出
                oRegTxtBoxNumber.Text = szOutValue;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even after the early return or a swallowed exception, so focus always
                // leaves the text box.
                Keyboard.ClearFocus();
            }
        }

        /// <summary>
        /// RegTextBoxNumber命令(減少)
        /// </summary>
        /// <param name="sender">事件物件</param>
        [RelayCommand]
        private void ArrowDown(StackPanel sender)
        {
            try
            {
                #region Check data null

                if (sender == null)
                {
                    return;
                }

                #endregion

                RegTextBoxNumber oRegTxtBoxNumber = (RegTextBoxNumber)(Control)sender.TemplatedParent;

                //取得Text值
                string szValue = oRegTxtBoxNumber.Text;

                //取得Step模式
                double nStep = Convert.ToDouble(((Control)sender.TemplatedParent).Tag);

                string szOutValue = "";
                // Same step rules as ArrowUp, with no lower bound: "0.05" with step 0.01 becomes
                // "0.04" after rounding to two places, and "0" with step 1 becomes "-1".
                if (nStep == 1)
                {
                    szOutValue = Math.Round(Convert.ToDouble(szValue) - 1, 0).ToString();
                }
                else if (nStep == 0.1)
                {
                    szOutValue = Math.Round(Convert.ToDouble(szValue) - 0.1, 1).ToString();
                }
                else if (nStep == 0.01)
                {
                    szOutValue = Math.Round(Convert.ToDouble(szValue) - 0.01, 2).ToString();
                }

                //輸出
                oRegTxtBoxNumber.Text = szOutValue;
            }
            catch (Exception)
            {
            }
            finally
            {
                Keyboard.ClearFocus();
            }
        }
    }
}
