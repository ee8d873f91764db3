/*
 * Shows the user's voices and subscription state, and drives downloading, uninstalling and
 * renewing them. On load the page localizes itself, starts a 500 ms refresh timer, fetches the
 * subscription and voice list together, and picks one of three panels (loading, error, ready).
 * Download progress reaches the UI through callbacks that only set a shared flag; the timer tick
 * turns that flag into one state notification per voice. Renewing opens the renewal page in a
 * browser, then polls licensing every 10 seconds until payment is seen or 15 minutes pass.
 * RequestClose lets the main window ask whether closing must wait on a running install.
 */
using LicenseManager3.Logic;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Models;
using LicenseManager3.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;

namespace LicenseManager3.Views
{
    public partial class VoicesPage : Page, IClosable
    {
        /// <summary>
        /// Stays null until a load succeeds, so RenewAction treats null as "nothing loaded yet" and
        /// does nothing.
        /// </summary>
        private SubscriptionInfo _subscription;
        /// <summary>
        /// Starts empty so a timer tick or an uninstall-mode toggle before the first load simply
        /// iterates nothing.
        /// </summary>
        private List<VoiceItem> _voices = new List<VoiceItem>();
        private bool _uninstallMode = false;
        private readonly ILocalizer _localizer;
        private DispatcherTimer _restartBadgeTimer;
        /// <summary>
        /// Set by download callbacks and cleared by the timer tick on the UI thread; volatile so a
        /// write made on whatever thread a callback runs on is seen by the tick.
        /// </summary>
        private volatile bool _downloadRefreshPending;
        private DispatcherTimer _downloadRefreshTimer;

        public VoicesPage(ILocalizer localizer)
        {
            InitializeComponent();
            Loaded += OnLoaded;
            _localizer = localizer;
        }


        #region Data loading

        /// <summary>
        /// Localize runs first so the loading text is already translated when the loading panel
        /// appears; the refresh timer starts before loading so callbacks from reattached downloads
        /// are flushed as soon as they arrive.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            Localize();
            StartDownloadRefreshTimer();
            await LoadAsync();
        }

        private async void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            ShowPanel(PanelLoading);

            // load data
            var success = await TryLoadDataAsync();
            // TryLoadDataAsync has already shown the error panel with its message; the Retry
            // button calls LoadAsync again.
            if (!success) return;

            // reattach downloads that are still running
            var isAlreadyDownloading = false;
            foreach (var voice in _voices)
            {
                // The |= keeps the flag true once any voice reports a reattached download. If a
                // reattached download ends with the voice Installed, the restart badge is posted
                // through the Dispatcher so it is shown on the UI thread.
                isAlreadyDownloading |= AppService.ReattachDownload(voice, stateChanged: () =>
                {
                    _downloadRefreshPending = true;
                    if (voice.State == VoiceState.Installed)
                    {
                        Dispatcher.BeginInvoke(ShowRestartBadge);
                    }
                });
            }

            // subscription badge + per-voice inactivity
            ApplySubscriptionBadge(_subscription);
            // With an expired subscription every installed voice is shown as Inactive; this runs
            // before binding so the lists show that state, and the row button of an Inactive voice
            // leads to renewal.
            if (_subscription.Status == SubscriptionStatus.Expired)
            {
                foreach (var v in _voices.Where(v => v.State == VoiceState.Installed))
                    v.State = VoiceState.Inactive;
            }

            // voice lists
            BindVoiceLists();
            lblOfflineNotice.Visibility = LicensingManager.Instance.IsVoiceListOffline ? Visibility.Visible : Visibility.Collapsed;

            // smart download: start the first Available voice (skip if already downloading)
            var firstAvailable = _voices.FirstOrDefault(v => v.State == VoiceState.Available);
            ShowReadyPanel();

            // no smart download in case of unpaid user
            if (_subscription.Status == SubscriptionStatus.Expired) return;

            // Automatic download needs all three conditions. For example, with voices A Installed
            // and B Available nothing starts; with only B and C Available and no running download,
            // B starts.
            var isAnythingInstalled = _voices.Any(v => v.State == VoiceState.Installed);
            if (firstAvailable != null && !isAnythingInstalled && !isAlreadyDownloading)
            {
                LogManager.Instance.LogInfo("Start downloading process", firstAvailable.SourceVoice.StorageUrl);
                // LoadAsync does not finish until this download finishes, because the call is
                // awaited.
                await StartDownloadAsync(firstAvailable);
            }

        }

        private async Task<bool> TryLoadDataAsync()
        {
            try
            {
                // Both requests start before either is awaited, so they run in parallel. If one
                // fails, awaiting WhenAll throws that task's exception, which selects the matching
                // catch below.
                var subTask = AppService.GetSubscription();
                var voiceTask = AppService.GetVoices();
                await Task.WhenAll(subTask, voiceTask);

                // Fields are assigned only after both tasks succeed, so a failed retry leaves the
                // previously loaded values in place.
                _subscription = subTask.Result;
                _voices = voiceTask.Result;
                return true;
            }
            catch (ApiConnectionException ex)
            {
                LogManager.Instance.LogError("VoicesPage -> unable to load voices (connection)", ex.Message);
                ShowErrorPanel(_localizer["Voices:CantConnect"]);
                return false;
            }
            catch (Exception ex)
            {
                LogManager.Instance.LogError("VoicesPage -> unable to load voices", ex);
                ShowErrorPanel(_localizer["Voices:CantLoad"]);
                return false;
            }
        }

        private void ShowErrorPanel(string message)
        {
            lblLoadError.Text = message;
            ShowPanel(PanelError);
        }

        #endregion


        #region Localization & styling

        private void Localize()
        {
            this.FlowDirection = _localizer.FlowDirection;

            lblSwitchAccountOrRemove.Text = _localizer["Voices:SwitchAccountOrRemove"];
            lblLinkDeactivate.Text = _localizer["Voices:LinkDeactivate"];
            lblLoadingVoices.Text = _localizer["Voices:LoadingVoices"];
            BtnRenew.Content = _localizer["Voices:BtnRenew"];
            lblGenericVoices.Text = _localizer["Voices:GenericVoices"];
            lblPersonalVoices.Text = _localizer["Voices:PersonalVoices"];
            lblYouHaventCreatedYet.Text = _localizer["Voices:YouHaventCreatedYet"];
            lblCreatingPersonalVoice.Text = _localizer["Voices:CreatingPersonalVoice"];
            lblLearnMore.Text = _localizer["Voices:LearnMore"];
            lnkLearnMore.NavigateUri = new Uri(_localizer["Voices:LearnMoreUrl"]);
            lblYourVoiceIsNowAvailable.Text = _localizer["Voices:YourVoiceIsNowAvailable"];
            lblYouMayNeed.Text = _localizer["Voices:YouMayNeed"];
            lblRestartYouAac.Text = _localizer["Voices:RestartYouAac"];
            lblFirst.Text = _localizer["Voices:First"];
            lblVoicesTitle.Text = _localizer["Voices:Title"];
            lblUninstallMode.Text = _localizer["Voices:UninstallVoice"];
            lblOfflineNotice.Text = _localizer["Voices:OfflineNotice"];
            BtnRetry.Content = _localizer["Voices:Retry"];
            // The deactivation footer is hidden only when the current language code is "he".
            DeactivateFooter.Visibility = (_localizer.CurrentLanguage == "he") ? Visibility.Collapsed : Visibility.Visible;

            TopHeader.Localize(_localizer);
            TopMenu.Localize(_localizer);
        }


        // Detect TextBlocks that are being trimmed (doesn't fit their control width) 
        // and prevent their ToolTip from showing if the text does fit them
        private void TrimmedText_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Measures the whole text with the TextBlock's own font, size, flow direction and DPI,
            // then compares the result with the width it actually has on screen.
            if (sender is not TextBlock tb) return;
            var ft = new FormattedText(
                tb.Text,
                CultureInfo.CurrentCulture,
                tb.FlowDirection,
                new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                tb.FontSize,
                tb.Foreground,
                VisualTreeHelper.GetDpi(tb).PixelsPerDip);
            // Marking ToolTipOpening handled stops the tooltip, so it appears only when the text
            // is wider than the block and is therefore cut off.
            if (ft.Width <= tb.ActualWidth)
                e.Handled = true;
        }

        private string FormatDate(DateTime? date)
        {
            // A missing date gives an empty string, so the placeholder in the badge text is
            // replaced by nothing.
            if (!date.HasValue) return string.Empty;
            if (_localizer.CurrentLanguage == "he")
                return date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            // The invariant culture keeps the month abbreviation the same whatever the machine's
            // culture is; Hebrew uses the numeric day/month/year form instead.
            return date.Value.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        }

        internal static ImageSource FindImage(string key)
        {
            return (ImageSource)Application.Current.FindResource(key);
        }

        private void ApplySubscriptionBadge(SubscriptionInfo sub)
        {
            // Reset on each call, because the Active branch may move the badge to the right and a
            // later call must not inherit that.
            BadgeBorder.HorizontalAlignment = HorizontalAlignment.Stretch;

            switch (sub.Status)
            {
                case SubscriptionStatus.Active:
                case SubscriptionStatus.ExpiringSoon:
                    BadgeBorder.Background = new SolidColorBrush(Color.FromRgb(0xD1, 0xFA, 0xE5));
                    BadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xA7, 0xF3, 0xD0));
                    BadgeIcon.Source = FindImage("Img.BadgeSubscribed");
                    BadgeTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x06, 0x5F, 0x46));
                    BadgeTitle.Text = _localizer["LicenseBadge:LicenseActive"];
                    BadgeAction.Visibility = Visibility.Collapsed;
                    BadgeSubtitle.Visibility = Visibility.Collapsed;
                    // TimeSpan.Days truncates, so 180.9 days counts as 180. With no expiry
                    // renewDays is 0, so the renew line is still shown, with an empty date.
                    var renewDays = sub.Expiry.HasValue ? (sub.Expiry.Value - DateTime.Now).Days : 0;
                    // For example, an expiry 200 days away gives empty text, so the renew line is
                    // hidden and the badge sits on the right; 30 days away shows the line and
                    // stretches the badge.
                    BadgeRenew.Text = renewDays > 180 ? string.Empty : _localizer["Voices:BadgeRenew_Subscribed"].Replace("{sub.Expiry}", FormatDate(sub.Expiry));
                    var hasRenew = !string.IsNullOrEmpty(BadgeRenew.Text);
                    BadgeRenew.Visibility = hasRenew ? Visibility.Visible : Visibility.Collapsed;
                    BadgeBorder.HorizontalAlignment = hasRenew ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
                    break;

                case SubscriptionStatus.Trial:
                    BadgeBorder.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xF3, 0xC7));
                    BadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFD, 0xE6, 0x8A));
                    BadgeIcon.Source = FindImage("Img.BadgeTrial");
                    BadgeTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));
                    // Placeholders in the localized strings are replaced as plain text, so the
                    // resource must contain "{sub.DaysLeft}" exactly as written here.
                    BadgeTitle.Text = _localizer["Voices:BadgeTitle_Trial"].Replace("{sub.DaysLeft}", sub.DaysLeft.ToString());
                    BadgeSubtitle.Text = _localizer["Voices:BadgeSubtitle_Trial"].Replace("{sub.Expiry}", FormatDate(sub.Expiry));
                    BadgeSubtitle.Foreground = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));
                    BadgeSubtitle.Visibility = Visibility.Visible;
                    BadgeAction.Content = _localizer["Voices:BadgeAction_UpgradeNow"];
                    BadgeAction.Tag = new SolidColorBrush(Color.FromRgb(0xFD, 0xE6, 0x8A));
                    BadgeAction.Foreground = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));
                    BadgeAction.Visibility = sub.HasRenewAction ? Visibility.Visible : Visibility.Collapsed;
                    break;

                case SubscriptionStatus.Expired:
                    BadgeBorder.Background = new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
                    BadgeBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFE, 0xCA, 0xCA));
                    BadgeIcon.Source = FindImage("Img.BadgeExpired");
                    BadgeTitle.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B));
                    BadgeTitle.Text = _localizer["Voices:BadgeTitle_Expired"];
                    BadgeSubtitle.Text = _localizer["Voices:BadgeSubtitle_Expired"];
                    BadgeSubtitle.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B));
                    BadgeSubtitle.Visibility = Visibility.Visible;
                    BadgeAction.Content = _localizer["Voices:BadgeAction_RenewNow"];
                    BadgeAction.Tag = new SolidColorBrush(Color.FromRgb(0xFE, 0xCA, 0xCA));
                    BadgeAction.Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x1B, 0x1B));
                    BadgeAction.Visibility = sub.HasRenewAction ? Visibility.Visible : Visibility.Collapsed;
                    BtnRenew.Visibility = sub.HasRenewAction ? Visibility.Visible : Visibility.Collapsed;
                    // The whole voice list is greyed out and stops taking input while the
                    // subscription is expired.
                    VoiceListBorder.IsEnabled = false;
                    VoiceListBorder.Opacity = 0.5;
                    break;
            }
        }

        #endregion


        #region Voice list

        private void BindVoiceLists()
        {
            // Personal voices keep the order they came in; only the generic list is re-sorted.
            var personal = _voices.Where(v => v.IsPersonal).ToList();
            var other = _voices.Where(v => !v.IsPersonal).ToList();

            // order non-personal by language group size (descending), with stable sub-sorting
            var countByLanguage = other.GroupBy(v => v.Language).ToDictionary(g => g.Key, g => g.Count());
            // Example: en has 3 voices, de has 3 and fr has 1. The order becomes de, en (tied on
            // 3, then ordered by name), then fr, with each group sorted by voice name.
            other = other.OrderByDescending(v => countByLanguage[v.Language])
                         .ThenBy(v => v.Language, StringComparer.CurrentCultureIgnoreCase)
                         .ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                         .ToList();

            VoiceListPersonal.ItemsSource = personal;
            VoiceListOther.ItemsSource = other;
            NoPersonalVoiceMsg.Visibility = personal.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Hide empty sections and switch both lists to the compact template
            // when personal and generic voices share the page width.
            UpdateColumnLayout(personal.Count > 0, other.Count > 0);
        }

        /// <summary>
        /// The compact template is used only when both sections are shown side by side; a single
        /// section gets the full template.
        /// </summary>
        private void UpdateColumnLayout(bool hasPersonal, bool hasGeneric)
        {
            SetColumnVisible(hasPersonal, LabelColPersonal, ListColPersonal, lblPersonalVoices, PersonalColumn);
            SetColumnVisible(hasGeneric, LabelColGeneric, ListColGeneric, lblGenericVoices, GenericColumn);

            var compact = hasPersonal && hasGeneric;
            var template = (DataTemplate)FindResource(compact ? "VoiceItemTemplateCompact" : "VoiceItemTemplate");
            VoiceListPersonal.ItemTemplate = template;
            VoiceListOther.ItemTemplate = template;
        }

        private static void SetColumnVisible(bool visible,
            ColumnDefinition labelColumn, ColumnDefinition listColumn,
            UIElement label, UIElement column)
        {
            // A star width lets a visible column share the free space, and zero width collapses a
            // hidden one, so the remaining section fills the page.
            var width = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            labelColumn.Width = width;
            listColumn.Width = width;
            label.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshVoiceLists()
        {
            // Rebuilds the item views so changes this page makes to State or UninstallAllowed
            // appear without rebinding the lists.
            VoiceListPersonal.Items.Refresh();
            VoiceListOther.Items.Refresh();
        }

        // Uninstall button (uninstall-mode only)
        private async void VoiceUninstall_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement clickedButton) return;
            // The row's VoiceItem travels in the button's Tag.
            if (clickedButton.Tag is not VoiceItem voice) return;

            var messageText =
                _localizer["Voices:WouldYouLikeToUninstall"]
                    .Replace("{voice.Name}", voice.Name);

            if (LocalizedMessageBox.Show(_localizer,
                    messageText,
                    _localizer["Voices:UninstallVoice"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await LicensingManager.Instance.DeleteVoice(voice.SourceVoice);
            // Setting Available also tells a download still running for this voice (see
            // StartDownloadAsync) not to mark it failed.
            voice.State = VoiceState.Available;
            RefreshVoiceLists();
        }

        #endregion


        #region Interactions

        private void LearnMore_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Handled stops the Hyperlink from navigating inside the page; the link opens in the
            // external browser instead.
            BrowserHelper.StartChrome(e.Uri.AbsoluteUri); 
            e.Handled = true;
        }

        #endregion


        #region Downloads

        private async Task StartDownloadAsync(VoiceItem voice)
        {
            // The state is changed and announced before the download call, and the Background
            // yield lets the UI draw the new state before the download begins.
            voice.MarkDownloadStarted();
            HideRestartBadge();
            voice.NotifyDownloadStateChanged();
            await Dispatcher.Yield(DispatcherPriority.Background);

            // The callback only raises the pending flag; the refresh timer does the actual
            // notification on the UI thread, at most once per tick.
            var success = await AppService.DownloadVoice(voice, stateChanged: () => { _downloadRefreshPending = true; });
            if (success)
            {
                ShowRestartBadge();
            }
            else if (voice.State != VoiceState.Available) // unless the user uninstalled the voice meanwhile or the failure is already marked
            {
                // A voice that the user uninstalled during the download is already Available and
                // keeps that state.
                voice.MarkDownloadFailed();
            }

            // A final notification, so the end state shows even if no more callbacks arrive.
            voice.NotifyDownloadStateChanged();
        }

        /// <summary>
        /// Refreshes the voices' download state at a fixed interval whenever a change was flagged.
        /// </summary>
        private void StartDownloadRefreshTimer()
        {
            if (_downloadRefreshTimer != null)
            {
                // Only the first call creates the timer and subscribes to Unloaded, so loading the
                // page again never adds a second tick handler.
                _downloadRefreshTimer.Start(); // restarted when the page is loaded again
                return;
            }
            _downloadRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _downloadRefreshTimer.Tick += (s, e) =>
            {
                if (!_downloadRefreshPending) return;
                // The flag is cleared before notifying, so a callback that fires during the loop
                // sets it again and is handled on the next tick.
                _downloadRefreshPending = false;
                foreach (var voice in _voices)
                    voice.NotifyDownloadStateChanged();
            };
            _downloadRefreshTimer.Start();
            // Stopping on Unloaded means the tick does not run while the page is away; the next
            // Loaded starts it again through the branch above.
            Unloaded += (s, e) => _downloadRefreshTimer?.Stop();
        }

        #endregion


        #region "Restart" badge

        private void ShowRestartBadge()
        {
            RestartBadge.Visibility = Visibility.Visible;
            // Each call stops the previous timer and starts a new one, so the badge always stays 5
            // seconds after the latest success and an older tick cannot hide it early.
            _restartBadgeTimer?.Stop();
            _restartBadgeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _restartBadgeTimer.Tick += (s, e) =>
            {
                HideRestartBadge();
            };
            _restartBadgeTimer.Start();
        }

        private void HideRestartBadge()
        {
            _restartBadgeTimer?.Stop();
            // Cleared so a later ShowRestartBadge or HideRestartBadge has no stale timer to stop.
            _restartBadgeTimer = null;
            RestartBadge.Visibility = Visibility.Collapsed;
        }

        #endregion


        #region UI state

        // Row action button (Prepare / Activate)
        private async void VoiceAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clickedButton) return;
            if (clickedButton.Tag is not VoiceItem voiceItem) return;

            // Only Available and Inactive rows act; clicks in any other state do nothing.
            switch (voiceItem.State)
            {
                case VoiceState.Available:
                    await StartDownloadAsync(voiceItem);
                    break;
                case VoiceState.Inactive:
                    BtnRenew_Click(sender, e);
                    break;
            }
        }


        private void ShowPanel(UIElement panel)
        {
            // Exactly one of the three panels is visible after this call.
            PanelLoading.Visibility = Visibility.Collapsed;
            PanelReady.Visibility = Visibility.Collapsed;
            PanelError.Visibility = Visibility.Collapsed;
            panel.Visibility = Visibility.Visible;
        }

        private void ShowReadyPanel()
        {
            ShowPanel(PanelReady);
        }

        #endregion


        #region Renew

        private async void BtnRenew_Click(object sender, RoutedEventArgs e)
        {
            await RenewAction(BtnRenew);
        }

        private async void BadgeAction_Click(object sender, RoutedEventArgs e)
        {
            await RenewAction(BadgeAction);
        }

        private async Task RenewAction(Button btn)
        {
            var sub = _subscription;

            // Nothing to renew before a subscription has loaded.
            if (sub == null) return;
            if (!string.IsNullOrEmpty(sub.RenewUrl))
            {
                // The button is turned back on in finally even if starting the browser throws, so
                // it cannot stay disabled.
                btn.IsEnabled = false;
                try { BrowserHelper.StartChrome(sub.RenewUrl); }
                finally { btn.IsEnabled = true; }
                // Awaited, so the click handler stays pending for as long as polling runs.
                await PollForLicenseUpdate();
            }
            else if (!string.IsNullOrEmpty(sub.RenewMessage))
            {
                LocalizedMessageBox.Show(_localizer, sub.RenewMessage ?? string.Empty, _localizer["Voices:RenewTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // do nothing. This shouldn't happen anyway.
                LogManager.Instance.LogInfo("Renew clicked, but there is no renew action", null);
            }
        }

        private async Task PollForLicenseUpdate()
        {
            // 15 minutes at one check per 10 seconds gives up to 90 checks; the timeout cancels
            // the token and ends the loop.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));

            while (!cts.IsCancellationRequested)
            {
                // The delay throws when the token is cancelled, which ends polling quietly.
                try { await Task.Delay(TimeSpan.FromSeconds(10), cts.Token); }
                catch (OperationCanceledException) { return; }

                // The cached activation is cleared before each check so IsPaid reflects the
                // purchase made in the browser.
                LicensingManager.Instance.Cryptlex.ResetActivationCache();
                var isPaid = await LicensingManager.Instance.IsPaid();
                if (isPaid)
                {
                    LicensingManager.Instance.SyncActivation();

                    _subscription = await AppService.GetSubscription();
                    // Only the badge is applied again; voice states and lists stay as they were.
                    ApplySubscriptionBadge(_subscription);
                    return;
                }
            }
        }

        #endregion


        #region Deactivate

        private void LinkDeactivate_Click(object sender, RoutedEventArgs e)
        {
            // Deactivation happens in the dialog; this only opens its confirmation.
            DeactivateDlg.OpenDeactivationConfirmation(_localizer);
        }

        #endregion

        #region Uninstall mode

        /// <summary>
        /// Toggles the uninstall mode.
        /// In uninstall mode every voice is allowed to show its Uninstall button.
        /// </summary>
        public void ToggleUninstallMode()
        {
            // Each call flips the mode and writes the new value to every loaded voice, then
            // refreshes so Uninstall buttons appear or disappear.
            _uninstallMode = !_uninstallMode;
            foreach (var v in _voices)
                v.UninstallAllowed = _uninstallMode;
            RefreshVoiceLists();
        }

        private void UninstallMode_Click(object sender, RoutedEventArgs e)
        {
            ToggleUninstallMode();
        }

        #endregion


        /// <summary>Gates the main window close: busy installs must be confirmed.</summary>
        public bool RequestClose(Action confirmClose)
        {
            // True lets the window close at once when no install is running.
            if (!AppService.IsAnyInstallationInProgress)
                return true;

            // Confirming shuts down the application; cancelling hides the dialog and shows the
            // main window's buttons again. False tells the caller not to close yet.
            DeactivateDlg.OpenAbortDownloadingConfirmation(_localizer, () => Application.Current.Shutdown(), () =>
            {
                DeactivateDlg.Visibility = Visibility.Collapsed;
                (Window.GetWindow(this) as MainWindow)?.SetWindowButtonsVisible(true);
            });
            return false;
        }
    }
}
