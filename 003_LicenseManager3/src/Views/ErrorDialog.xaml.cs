/*
 * Reports an unexpected exception in a window with a localized message, optional technical
 * details, and buttons to send a report, copy the details or close. The static Show is the entry
 * point. It moves to the UI thread, shows each distinct error once and only one dialog at a time,
 * and logs its own failures instead of throwing. The constructor builds the details text once into
 * _details, which the details view, the send button and the copy button all reuse.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Views
{
    public partial class ErrorDialog : Window
    {
        private const int COPIED_LABEL_MS = 2000;

        /// <summary>
        /// These are static so the guards span every dialog in the process. _isOpen blocks a second
        /// dialog while one is showing, and _shownErrors keeps the signatures already shown.
        /// </summary>
        private static bool _isOpen = false;
        private static readonly HashSet<string> _shownErrors = [];

        private readonly string _details;

        public ErrorDialog(Exception exception, bool isTerminating)
        {
            InitializeComponent();

            _details = BuildDetails(exception);
            txtDetails.Text = _details;

            Localize(isTerminating);
        }

        public static void Show(Exception exception, bool isTerminating = false)
        {
            try
            {
                var app = Application.Current;

                // Nothing is shown once the application is gone or shutting down.
                if (app == null || app.Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                if (!app.Dispatcher.CheckAccess())
                {
                    // Invoke blocks the calling thread until the dialog opened on the UI thread is
                    // closed.
                    app.Dispatcher.Invoke(() => Show(exception, isTerminating));
                    return;
                }

                // The signature is the type name plus the message, so two errors that differ only
                // in stack trace count as one.
                string signature = exception.GetType().FullName + ": " + exception.Message;
                // Because of the short-circuit, a signature that arrives while another dialog is
                // open is not recorded and can still appear later.
                if (_isOpen || !_shownErrors.Add(signature))
                {
                    return;
                }

                _isOpen = true;
                try
                {
                    var dialog = new ErrorDialog(exception, isTerminating);
                    var owner = app.MainWindow;

                    // The main window owns the dialog only when it is loaded and visible.
                    // Otherwise, for example during startup, the dialog is centered on screen.
                    if (owner != null && owner.IsLoaded && owner.IsVisible)
                    {
                        dialog.Owner = owner;
                    }
                    else
                    {
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }

                    dialog.ShowDialog();
                }
                finally
                {
                    // This is reset in finally so a failing dialog does not block later ones. The
                    // failure itself reaches the outer catch and the log.
                    _isOpen = false;
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.LogInfo("Unable to show the error dialog", ex.Message);
            }
        }

        private void Localize(bool isTerminating)
        {
            var localizer = LicensingManager.Instance.Localizer;

            if (localizer != null)
            {
                FlowDirection = localizer.FlowDirection;
            }

            // Each text falls back to built-in English when the localizer is missing, throws, or
            // returns an empty value.
            lblTitle.Text = GetText("ErrorDialog:Title", "An unexpected error occurred");
            Title = lblTitle.Text;

            lblMessage.Text = isTerminating
                ? GetText("ErrorDialog:MessageClosing", "The program has to close. Please send us a report - it helps us find and fix the problem - and start the program again.")
                : GetText("ErrorDialog:Message", "The program keeps working. Please send us a report - it helps us find and fix the problem.");

            tglDetails.Content = GetText("ErrorDialog:Details", "Technical details");
            btnSend.Content = GetText("ErrorDialog:SendReport", "Send report");
            btnCopy.Content = GetText("ErrorDialog:Copy", "Copy details");
            btnClose.Content = GetText("ErrorDialog:Close", "Close");

            // The accessible names reuse the button texts that were just localized.
            System.Windows.Automation.AutomationProperties.SetName(txtDetails, tglDetails.Content.ToString());
            System.Windows.Automation.AutomationProperties.SetName(btnCross, btnClose.Content.ToString());
            btnCross.ToolTip = btnClose.Content;
        }

        private static string GetText(string key, string fallback)
        {
            string? text = null;

            try
            {
                // Exceptions from the localizer are ignored so that a broken localizer cannot stop
                // the dialog from showing.
                text = LicensingManager.Instance.Localizer?[key];
            }
            catch (Exception)
            {
            }

            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        private static string BuildDetails(Exception exception)
        {
            var details = new System.Text.StringBuilder();

            details.AppendLine($"Pelmenex License Manager 2 {Assembly.GetExecutingAssembly().GetName().Version}");
            details.AppendLine($"{WindowsName()} {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}");
            // The timestamp uses the invariant culture so the report format does not depend on the
            // user's locale.
            details.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            details.AppendLine();
            details.Append(exception.ToString());

            return details.ToString();
        }

        private static string WindowsName()
        {
            // Environment.OSVersion is kept when the registry key or its ProductName value is
            // missing, or when reading it throws.
            var version = Environment.OSVersion.ToString();

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                if (key != null)
                {
                    var productName = key.GetValue("ProductName") as string;
                    // ReleaseId is read when DisplayVersion is absent. The result reads as product
                    // name, version, then build in parentheses.
                    var displayVersion = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string;
                    var build = key.GetValue("CurrentBuild") as string;

                    if (!string.IsNullOrEmpty(productName))
                    {
                        version = $"{productName} {displayVersion} (build {build})";
                    }
                }
            }
            catch (Exception)
            {
            }

            return version;
        }

        private void TglDetails_Changed(object sender, RoutedEventArgs e)
        {
            pnlDetails.Visibility = tglDetails.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while sending and after a success, so this dialog sends
            // its report only once. A failed send re-enables it for a retry.
            btnSend.IsEnabled = false;
            btnSend.Content = GetText("ErrorDialog:Sending", "Sending…");

            bool sent;

            try
            {
                var licenseKey = LicensingManager.Instance.GetSavedLicenseKey();
                // The details are HTML-encoded and their line breaks become <br>, which gives an
                // HTML message body.
                var body = "Unexpected error in License Manager<br><br>" +
                    WebUtility.HtmlEncode(_details).Replace(Environment.NewLine, "<br>");

                sent = await LicensingManager.Instance.Ixnotra.SendMessage(licenseKey, body);
            }
            catch (Exception ex)
            {
                LogManager.Instance.LogInfo("Unable to send the error report", ex.Message);
                sent = false;
            }

            // A false result and a thrown exception end the same way: failure text and a
            // re-enabled button.
            if (sent)
            {
                btnSend.Content = GetText("ErrorDialog:Sent", "Report sent ✓");
            }
            else
            {
                btnSend.Content = GetText("ErrorDialog:SendFailed", "Couldn’t send - try again");
                btnSend.IsEnabled = true;
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw, for instance when another process holds the
                // clipboard. The failure is only logged.
                Clipboard.SetText(_details);
                btnCopy.Content = GetText("ErrorDialog:Copied", "Copied ✓");

                // A one-shot timer puts the label back after COPIED_LABEL_MS (2000 ms). Each click
                // starts its own timer.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(COPIED_LABEL_MS) };
                timer.Tick += (s, args) =>
                {
                    timer.Stop();
                    btnCopy.Content = GetText("ErrorDialog:Copy", "Copy details");
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                LogManager.Instance.LogInfo("Unable to copy the error details", ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
