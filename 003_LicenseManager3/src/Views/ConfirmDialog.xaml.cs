/*
 * Shows a confirmation overlay inside a page. Open fills it from localized strings and stores two
 * callbacks. The public Open methods hide the main window's minimize/close bar, set texts and flow
 * direction, and make the control visible with focus on the cancel button. Confirm disables its
 * button and then runs the confirm callback. Cancel can come from the cancel button, an Escape
 * press or a click on the bare overlay; it collapses the dialog, runs the cancel callback and
 * moves focus to the first tab stop of the enclosing page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Services;

namespace LicenseManager3.Views
{
    public partial class ConfirmDialog : UserControl
    {
        /// <summary>
        /// Each Open replaces these, so they hold only the most recent request's callbacks.
        /// </summary>
        private Action? _onConfirm;
        private Action? _onCancel;

        public ConfirmDialog()
        {
            InitializeComponent();

            Overlay.MouseLeftButtonDown += (s, e) =>
            {
                // Only clicks that land on the overlay itself cancel. Clicks on the dialog content
                // inside it have a different original source.
                if (e.OriginalSource == Overlay)
                {
                    Cancel_Click(s, e);
                }
            };

            PreviewKeyDown += ConfirmDialog_PreviewKeyDown;
        }

        private void ConfirmDialog_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && Visibility == Visibility.Visible)
            {
                Cancel_Click(this, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancel_Click only collapses the dialog, so bringing back the hidden window buttons is
        /// left to the callbacks passed in.
        /// </summary>
        public void OpenAbortDownloadingConfirmation(ILocalizer localizer, Action onConfirm, Action? onCancel = null)
        {
            (Window.GetWindow(this) as MainWindow)?.SetWindowButtonsVisible(false);

            Open(
                localizer["AbortDownloadConfirmation:Title"],
                localizer["AbortDownloadConfirmation:Message"],
                localizer["AbortDownloadConfirmation:ConfirmLabel"],
                localizer["AbortDownloadConfirmation:CancelLabel"],
                onConfirm,
                onCancel,
                localizer.FlowDirection);
        }

        public void OpenDeactivationConfirmation(ILocalizer localizer)
        {
            (Window.GetWindow(this) as MainWindow)?.SetWindowButtonsVisible(false);

            Open(
                localizer["DeactivationConfirmation:Title"],
                localizer["DeactivationConfirmation:Message"],
                localizer["DeactivationConfirmation:ConfirmLabel"],
                localizer["DeactivationConfirmation:CancelLabel"],
                async () =>
                {
                    var error = await LicensingManager.Instance.Deactivate();

                    // An empty or whitespace error string means success and leads to the login
                    // page.
                    if (string.IsNullOrWhiteSpace(error))
                    {
                        App.Navigator.GoTo(PageKey.Login);
                    }
                    else
                    {
                        // The localized template's {error} and {key} placeholders are filled with
                        // the returned error and the masked current key.
                        var errorMessage = localizer["DeactivationConfirmation:Failed"]
                            .Replace("{error}", error)
                            .Replace("{key}", LicensingManager.Instance.GetMaskedCurrentKey());

                        LocalizedMessageBox.Show(
                            localizer,
                            errorMessage,
                            localizer["DeactivationConfirmation:ErrorTitle"],
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        // Confirm_Click disabled the button, so it is re-enabled here to allow
                        // another try after a failure.
                        BtnConfirm.IsEnabled = true;
                        BtnConfirm.Focus();
                    }
                },
                () =>
                {
                    Visibility = Visibility.Collapsed;
                    (Window.GetWindow(this) as MainWindow)?.SetWindowButtonsVisible(true);
                },
                localizer.FlowDirection);
        }

        private void Open(string title, string message, string confirmText, string cancelText, Action onConfirm,
            Action? onCancel = null, FlowDirection direction = FlowDirection.LeftToRight)
        {
            TxtTitle.Text = title;
            TxtMessage.Text = message;

            BtnConfirm.Content = confirmText;
            BtnCancel.Content = cancelText;
            BtnConfirm.IsEnabled = true;

            _onConfirm = onConfirm;
            _onCancel = onCancel;

            // The X button's screen-reader name falls back to the cancel label when there is no
            // localizer or no close text.
            var closeText = LicensingManager.Instance.Localizer?["Window:Close"];
            System.Windows.Automation.AutomationProperties.SetName(BtnX, string.IsNullOrEmpty(closeText) ? cancelText : closeText);

            FlowDirection = direction;
            Visibility = Visibility.Visible;

            // Focus is queued at Input priority so it runs after the control has become visible. A
            // collapsed element cannot take focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Func<bool>)(() => BtnCancel.Focus()));
        }

        public void Close()
        {
            Visibility = Visibility.Collapsed;
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            BtnConfirm.IsEnabled = false;
            // Yielding at Background priority lets the disabled state render before the callback
            // runs. The disabled button also blocks a second click in the meantime.
            await Dispatcher.Yield(DispatcherPriority.Background);
            _onConfirm?.Invoke();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
            _onCancel?.Invoke();
            FocusFirstControlOfHostPage();
        }

        private void FocusFirstControlOfHostPage()
        {
            DependencyObject? current = VisualTreeHelper.GetParent(this);

            // Walks up the visual tree to the nearest Page. If the dialog is not inside one, focus
            // is left unchanged.
            while (current != null && current is not Page)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            if (current != null)
            {
                FindFirstTabStop(current)?.Focus();
            }
        }

        /// <summary>
        /// Searches depth-first, in child order, for the first visible, enabled, focusable tab-stop
        /// Control, skipping this dialog's own subtree. Any element that does not qualify is
        /// searched into, and the loop ends as soon as a result is found.
        /// </summary>
        private Control? FindFirstTabStop(DependencyObject parent)
        {
            Control? result = null;
            int count = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count && result is null; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (ReferenceEquals(child, this))
                {
                    continue;
                }

                if (child is UIElement element && !element.IsVisible)
                {
                    continue;
                }

                // ScrollViewer is itself a focusable Control, so it is excluded and the controls
                // inside it are searched instead.
                if (child is Control control &&
                    child is not ScrollViewer &&
                    control.Focusable &&
                    control.IsTabStop &&
                    control.IsEnabled)
                {
                    result = control;
                }
                else
                {
                    result = FindFirstTabStop(child);
                }
            }

            return result;
        }
    }
}
