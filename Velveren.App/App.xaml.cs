/*
 * On launch, registers with the app notification manager, then creates and activates the main
 * window, keeping it in a static property.
 */
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;

namespace Velveren.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Null until OnLaunched assigns it.
        /// </summary>
        public static Window? MainWindow { get; private set; }

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            AppNotificationManager.Default.Register();
            MainWindow = new MainWindow();
            MainWindow.Activate();
        }
    }
}
