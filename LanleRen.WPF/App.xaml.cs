using System.Windows;
using LanleRen.Core.Security;

namespace LanleRen.WPF
{
    /// <summary>
    /// The program starts behind the licence check: MainWindow opens only once a saved licence
    /// loads or the activation window accepts a code. Until then ShutdownMode is explicit, so
    /// closing the activation window cannot end the program early by being its first window;
    /// declining activation shuts down here.
    /// </summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            if (!ActivationLicenseService.TryLoadActiveLicense(out _, out var reason))
            {
                var activation = new Dialogs.ActivationWindow(reason);
                if (activation.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
    }
}
