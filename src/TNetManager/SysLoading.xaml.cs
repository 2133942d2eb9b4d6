/*
 * A loading dialog that shows a company-specific background image and a progress bar, in one of
 * two modes chosen at construction. Without bSend it runs a DispatcherTimer that advances the bar
 * on its own and closes the dialog with true at 100. With bSend the caller drives the bar and the
 * message through UpdateProgress and ReceiveMessage. Both of these queue their UI updates on the
 * window's dispatcher, so they can be called from other threads. Unloading the window or pressing
 * the close button stops the timer and detaches the message handler.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MELVILIX.BLCommand;

namespace TNetManager
{
    /// <summary>
    /// SysLoading.xaml 加载窗口
    /// </summary>
    public partial class SysLoading : Window
    {
        public delegate void SendMessageReceivedEventHandler(string message);
        /// <summary>
        /// Raised by ReceiveMessage; the constructor subscribes the window's own handler, and that
        /// handler is what puts the text on screen.
        /// </summary>
        public event SendMessageReceivedEventHandler SendMessageReceived;
        DispatcherTimer timer;
        /// <summary>
        /// True when the caller drives the progress; false makes Window_Loaded start the
        /// self-running timer.
        /// </summary>
        bool bSend;

        public SysLoading(bool bsend)
        {
            bSend = bsend;
            InitializeComponent();

            SendMessageReceived += SysLoading_SendMessageReceived;

            SetLoadingBackground();
        }

        private void SetLoadingBackground()
        {
            string sImageUri = "pack://application:,,,/Images/loading.png";
            // Companies not listed fall to the default image; only some cases switch the bar to
            // BlueProgressBarStyle, and the rest leave the bar's style unchanged.
            switch (CCommonInfo.currentCompany)
            {
                case Company.DY:
                    sImageUri = "pack://application:,,,/Images/loading.png";

                    pgLoad.Style = (Style)FindResource("BlueProgressBarStyle");
                    break;

                case Company.SYLAZO:
                    sImageUri = "pack://application:,,,/Images/loadingpsys.png";
                    break;

                case Company.BRASAVAN:
                    sImageUri = "pack://application:,,,/Images/loadingvento.png";

                    pgLoad.Style = (Style)FindResource("BlueProgressBarStyle");
                    break;

                case Company.CYRITO:
                    sImageUri = "pack://application:,,,/Images/loadingltm.png";

                    pgLoad.Style = (Style)FindResource("BlueProgressBarStyle");
                    break;

                case Company.SYLALIA:
                    sImageUri = "pack://application:,,,/Images/loadingbtb.png";

                    pgLoad.Style = (Style)FindResource("BlueProgressBarStyle");
                    break;

                case Company.PELLELIX:
                    sImageUri = "pack://application:,,,/Images/loadingpellelix.png";

                    pgLoad.Style = (Style)FindResource("BlueProgressBarStyle");
                    break;
                
                case Company.ZALROVEX:
                    sImageUri = "pack://application:,,,/Images/loadingpaxos.png";

                    pgLoad.Style = (Style)FindResource("BlueProgressBarStyle");
                    break;

                default:
                    sImageUri = "pack://application:,,,/Images/loading.png";
                    break;
            }

            BitmapImage logo = new BitmapImage(new Uri(sImageUri));

            gdLoading.Background = new ImageBrush(logo);
        }

        private void SysLoading_SendMessageReceived(string message)
        {
            // BeginInvoke queues the update on the UI thread and returns at once, without blocking
            // the caller.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbMessage.Text = message;
            }), null);
        }

        public void ReceiveMessage(string message)
        {
            SendMessageReceived?.Invoke(message);
        }

        public void UpdateProgress(double progressValue)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                pgLoad.Value = progressValue;
            }), null);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!bSend)
            {
                tbMessage.Text = "Loading, please wait.";

                timer = new DispatcherTimer();

                // Each tick adds 1 to the bar, so from a start of 0 the dialog closes after 100
                // ticks, which takes at least 300 ms.
                timer.Interval = TimeSpan.FromMilliseconds(3);

                timer.Tick += timer1_Tick;
                timer.Start();
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= timer1_Tick;
            }
            // With its own handler detached, later ReceiveMessage calls find no listener and do
            // nothing.
            SendMessageReceived -= SysLoading_SendMessageReceived;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                pgLoad.Value += 1;
                // Only exact equality with 100 ends the run; setting DialogResult closes the
                // dialog, and any exception here is caught and ignored.
                if (pgLoad.Value == 100)
                {
                    this.DialogResult = true;
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Runs the same cleanup as Window_Unloaded, then closes without setting DialogResult, so
        /// ShowDialog does not return true.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= timer1_Tick;
            }
            SendMessageReceived -= SysLoading_SendMessageReceived;
            
            this.Close();
        }
    }
}
