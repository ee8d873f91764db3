/*
 * Hosts the application's page frame. The constructor hands the frame to the navigator, lets the
 * user drag the window by pressing anywhere on it, and shows the assembly version. Each navigation
 * hides the minimize/close bar on the splash page, shows it elsewhere, and reapplies the localized
 * screen-reader names of those buttons. When the current page implements IClosable, a close
 * request goes to that page, which may veto it and finish the close later through a callback.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Navigation;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Models;
using LicenseManager3.Views;

namespace LicenseManager3
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only the IClosable callback sets this, so the second Close call skips the page's veto.
        /// It is never reset afterwards.
        /// </summary>
        private bool _forceClose = false;

        public MainWindow()
        {
            InitializeComponent();

            App.Navigator.Attach(MainFrame);

            MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is down, so the press is checked first.
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };

            VersionText.Text = $"v{GetAppVersion()}";
        }

        private static string GetAppVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;

            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "?";
        }

        private void MainFrame_ContentRendered(object sender, EventArgs e)
        {
            var name = MainFrame.Content?.GetType().Name ?? "unknown";
            LogManager.Instance.LogInfo("Frame content RENDERED", name ?? "");
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MainFrame_Navigated(object sender, NavigationEventArgs e)
        {
            var isSplash = MainFrame.Content is SplashPage;
            WindowButtonsBar.Visibility = isSplash ? Visibility.Collapsed : Visibility.Visible;

            LocalizeWindowButtons();
        }

        private void LocalizeWindowButtons()
        {
            var localizer = LicensingManager.Instance.Localizer;

            // With no localizer yet, the buttons keep whatever names they already had.
            if (localizer != null)
            {
                AutomationProperties.SetName(BtnMinimize, localizer["Window:Minimize"]);
                AutomationProperties.SetName(BtnCloseWindow, localizer["Window:Close"]);
            }
        }

        public void SetWindowButtonsVisible(bool visible)
        {
            WindowButtonsBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_forceClose)
            {
                base.OnClosing(e);
                return;
            }

            // If RequestClose returns false, this attempt is cancelled. The page later calls the
            // callback, which sets _forceClose and closes again without asking.
            if (MainFrame.Content is IClosable closable &&
                !closable.RequestClose(() => { _forceClose = true; Close(); }))
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }
    }
}
