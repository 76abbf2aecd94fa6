/*
 * Allows one instance of this WPF app: startup creates a named system mutex, and only the process
 * that created it opens the main window, while later launches show a notice and shut down.
 */
using System.Threading;
using System.Windows;

namespace CarePayrollFactoryAdmin
{
    public class App : Application
    {
        private static Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            const string mutexName = "CarePayrollFactoryAdminUniqueMutex";
            // createdNew is false when another process already created this name.
            _mutex = new Mutex(true, mutexName, out bool createdNew);

            if (!createdNew)
            {
                MessageBox.Show(
                    "CarePayrollFactoryAdmin is already running.",
                    "Instance Running",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown();
                return;
            }

            MainWindow win = new MainWindow();
            win.Show();
        }

        /// <summary>
        /// WPF requires its UI thread to be a single-threaded apartment.
        /// </summary>
        [System.STAThread]
        public static void Main()
        {
            App app = new App();
            app.Run();
        }
    }
}
