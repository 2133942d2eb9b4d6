using System.Windows;

namespace TNetManager
{
    /// <summary>
    /// The start: settings first (brand and link), then the splash, then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The brand and the link must be known before MainWindow is constructed.
            AppSettings.Current = AppSettings.Load(AppSettings.DefaultPath);
            AppSettings.Current.Apply();

            new SysLoading(false).ShowDialog();

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }
}
