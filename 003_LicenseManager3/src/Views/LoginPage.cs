/*
 * Runs the sign-in screen, where the user supplies either an email and password or an activation
 * code. Connect turns credentials into a key through IxnotraManager and writes it into the code
 * box. The key in that box is then checked, and activation through LicensingManager follows.
 * Activation repeats after connection errors while the user agrees to retry, and the app shuts
 * down if they decline. Success navigates to the Voices page. Failure shows the error banner, and
 * an expired license can add a renew link there. _renewAction links ShowError, HideError and the
 * link click, so the link always acts on the banner currently shown.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Logic;
using LicenseManager3.Services;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Infrastructure;
using System.Windows.Threading;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Documents;
using LicenseManager3.Models;
using System.Threading.Tasks;

namespace LicenseManager3.Views;

/// <summary>
/// Login / Connect screen with Email/Password and Activation Code sections.
/// </summary>
public partial class LoginPage : Page
{
    #region Fields

    private readonly ILocalizer _localizer;
    /// <summary>
    /// Renew details for the banner on screen. ShowError sets it, HideError clears it, and
    /// RenewLink_Click reads it.
    /// </summary>
    private SubscriptionInfo _renewAction;

    #endregion

    #region Constructor

    public LoginPage(ILocalizer localizer)
    {
        InitializeComponent();

        _localizer = localizer;

        // Focus is deferred to Loaded because a control takes keyboard focus only once it is in a
        // live visual tree. The handler runs on every Loaded, so text and state are refreshed each
        // time the page is shown.
        Loaded += (_, _) =>
        {
            Localize();
            UpdateUiState();
            TbEmail.Focus();
        };
    }

    #endregion

    #region Titlebar Drag

    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        Window.GetWindow(this)?.DragMove();
    }

    #endregion

    #region Private Methods

    private void Localize()
    {
        // The language comes from the OS UI culture, and every culture other than Hebrew maps to
        // English.
        bool hebrew = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "he";
        _localizer.CurrentLanguage = hebrew ? "he" : "en";
        FlowDirection = _localizer.FlowDirection;

        TopHeader.Localize(_localizer);

        lblHeading.Text = _localizer["Login:Heading"];
        lblSubtitle.Text = _localizer["Login:Subtitle"];
        lblEmail.Text = _localizer["Login:Email"];
        lblPassword.Text = _localizer["Login:Password"];
        BtnForgotPassword.Content = _localizer["Login:ForgotPassword"];
        lblOr.Text = _localizer["Login:Or"];
        lblUseActivationCode.Text = _localizer["Login:UseActivationCode"];
        lblActivationCode.Text = _localizer["Login:ActivationCode"];
        PlaceholderCode.Text = _localizer["Login:ActivationCodePlaceholder"];
        lblActivationCodeHint.Text = _localizer["Login:ActivationCodeHint"];
        BtnConnect.Content = _localizer["Login:Connect"];
        lblConnecting.Text = _localizer["Login:Connecting"];
    }

    private void InputChanged(object sender, RoutedEventArgs e)
    {
        UpdateUiState();
    }

    private void UpdateUiState()
    {
        // Placeholders hide on any character, spaces included, while the checks below ignore
        // whitespace. So an email of "   " hides its placeholder but does not count as filled.
        PlaceholderEmail.Visibility = string.IsNullOrEmpty(TbEmail.Text) ? Visibility.Visible : Visibility.Collapsed;
        PlaceholderPassword.Visibility = string.IsNullOrEmpty(PbPassword.Password) ? Visibility.Visible : Visibility.Collapsed;
        PlaceholderCode.Visibility = string.IsNullOrEmpty(TbCode.Text) ? Visibility.Visible : Visibility.Collapsed;

        bool credentialsFilled = !string.IsNullOrWhiteSpace(TbEmail.Text) && !string.IsNullOrWhiteSpace(PbPassword.Password);
        bool codeFilled = !string.IsNullOrWhiteSpace(TbCode.Text);
        // Example: email "a@b" with an empty password and empty code disables Connect, while a
        // code "X" alone enables it.
        BtnConnect.IsEnabled = credentialsFilled || codeFilled;

        // After an error, hide it as soon as the input is usable again.
        if (ErrorBanner.Visibility == Visibility.Visible && BtnConnect.IsEnabled)
            HideError();
    }

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "UI event handler")]
    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        string email = TbEmail.Text;
        string password = PbPassword.Password;
        // Clear any stale error/renew state on every attempt.
        HideError();

        // Set by any failure in the credential step so the activation step below is skipped.
        bool doNotTryToActivate = false;
        string clKey = TbCode.Text;

        // Credentials provided without an activation code - validate against the server first.
        if (string.IsNullOrWhiteSpace(clKey) && !string.IsNullOrWhiteSpace(email))
        {
            // Reached only when the code box is blank and an email is given; an empty password
            // stops here without a server call.
            if (string.IsNullOrEmpty(password))
            {
                doNotTryToActivate = true;
                ShowError(_localizer["Login:PasswordRequired"]);
            }
            else
            {
                SetBusy(true);
                try
                {
                    // The found key is written into TbCode because ValidateLicenseKey reads the
                    // box, not clKey, so the box is the hand-off between the two steps.
                    clKey = await IxnotraManager.Instance.GetKeyByEmailPassword(email, password);
                    if (!string.IsNullOrWhiteSpace(clKey))
                        TbCode.Text = clKey;
                    else
                    {
                        doNotTryToActivate = true;
                        SetBusy(false);
                        ShowError(_localizer["Login:WrongEmailOrPassword"]);
                    }
                }
                catch (ApiConnectionException)
                {
                    doNotTryToActivate = true;
                    SetBusy(false);
                    ShowError(_localizer["Login:ConnectionError"]);
                }
            }
        }

        // Validation reads TbCode.Text, so a code typed by the user takes priority and credentials
        // are then ignored.
        if (!doNotTryToActivate && ValidateLicenseKeyWithTrial())
        {
            SetBusy(true);
            // Yielding at Background priority lets the busy state render before activation begins.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            await StartActivation(clKey);
        }
    }

    private async Task StartActivation(string licenseKey)
    {
        // Only an ApiConnectionException followed by a retry choice loops. Every other outcome
        // breaks, and other exceptions escape to the async void caller.
        while (true)
        {
            try
            {
                string error = await LicensingManager.Instance.Activate(licenseKey);

                // The renew lookup runs only when the error is exactly "License expired".
                SubscriptionInfo renewAction = error == "License expired" ? (await GetRenewAction(licenseKey)) : null;

                // UI updates go through the application dispatcher so they run on the UI thread
                // whichever thread the await resumed on.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        SetBusy(false);
                        ShowError(error, renewAction);
                    }
                    else
                    {
                        App.Navigator.GoTo(PageKey.Voices);
                    }
                });
                break;
            }
            catch (ApiConnectionException)
            {
                bool retry = Application.Current.Dispatcher.Invoke(() =>
                {
                    AskConnectionRetry askConnectionRetry = new AskConnectionRetry();
                    askConnectionRetry.Owner = Window.GetWindow(this);
                    // ShowDialog returns a nullable bool, and a dialog closed without a result
                    // becomes false, which counts as declining.
                    return askConnectionRetry.ShowDialog().GetValueOrDefault();
                });

                if (retry == false)
                {
                    // Shutdown is requested, then the loop ends so no further attempt is made.
                    Application.Current.Shutdown();
                    break;
                }
            }
        }
    }

    private bool ValidateLicenseKeyWithTrial()
    {
        bool isValid = ValidateLicenseKey(true);
        return isValid;
    }

    /// <summary>
    /// Returns false only for a blank key. The trial literal passes only when withTrial is true,
    /// and any other non-blank key passes with no format check. Example: "  " with withTrial true
    /// fails and shows KeyRequired.
    /// </summary>
    private bool ValidateLicenseKey(bool withTrial = false)
    {
        bool isValid = true;
        string lKey = TbCode.Text;

        // Keep the Hebrew trial-key exemption.
        if (lKey == "נסיון" && withTrial == true)
        {
            HideError();
        }
        else if (string.IsNullOrWhiteSpace(lKey))
        {
            // Clears the busy state set by the credential step, so the user can correct the input.
            SetBusy(false);
            ShowError(_localizer["Login:KeyRequired"]);
            isValid = false;
        }
        else
        {
            HideError();
        }

        return isValid;
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        BrowserHelper.StartChrome("https://app.vendor.example/v3/Personalize/PasswordRecovery");
    }

    private void SetBusy(bool busy)
    {
        // Leaving busy enables Connect regardless of the inputs until the next UpdateUiState.
        BtnConnect.IsEnabled = !busy;
        LoginProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        TbEmail.IsEnabled = !busy;
        PbPassword.IsEnabled = !busy;
        TbCode.IsEnabled = !busy;
    }

    private async Task<SubscriptionInfo> GetRenewAction(string licenseKey)
    {
        SubscriptionInfo renewAction;
        try
        {
            // The key is transformed before the lookup. Any failure is logged and yields null, so
            // the expired error still appears, only without a link.
            renewAction = await AppService.GetRenewAction(await LicensingManager.Instance.TransformKey(licenseKey));
        }
        catch (Exception ex)
        {
            LogManager.Instance.LogInfo("Login - unable to get the renew action", ex.Message);
            renewAction = null;
        }

        // Details without a renew action are dropped so the banner shows no dead link.
        return renewAction?.HasRenewAction == true ? renewAction : null;
    }

    private void RenewLink_Click(object sender, RoutedEventArgs e)
    {
        SubscriptionInfo renewAction = _renewAction;
        if (renewAction == null)
            return;

        // A URL wins over a message. With neither, the click does nothing.
        if (!string.IsNullOrEmpty(renewAction.RenewUrl))
        {
            BrowserHelper.StartChrome(renewAction.RenewUrl);
        }
        else if (!string.IsNullOrEmpty(renewAction.RenewMessage))
        {
            LocalizedMessageBox.Show(_localizer, renewAction.RenewMessage, _localizer["Voices:RenewTitle"],
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ShowError(string message, SubscriptionInfo renewAction = null)
    {
        // Stored before the banner is built so the link reads the action that belongs to this
        // message.
        _renewAction = renewAction;

        // Build the banner text with an optional inline "Renew License" link.
        ErrorText.Inlines.Clear();
        // Clearing first keeps messages from earlier attempts from piling up in the banner.
        ErrorText.Inlines.Add(new Run(message));
        if (renewAction != null)
        {
            var link = new Hyperlink(new Run(_localizer["Login:RenewLicense"]))
            {
                Foreground = (Brush)FindResource("LightBlueBrush"),
                FontWeight = FontWeights.SemiBold
            };
            // A new link is made on each call, and Clear discards the previous one together with
            // the old inlines.
            link.Click += RenewLink_Click;
            ErrorText.Inlines.Add(new Run(" · "));
            ErrorText.Inlines.Add(link);
        }

        ErrorBanner.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorBanner.Visibility = Visibility.Collapsed;
        // Clearing here makes a stale link click after the banner hides do nothing.
        _renewAction = null;
    }

    #endregion
}
