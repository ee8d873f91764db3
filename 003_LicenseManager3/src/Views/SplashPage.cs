using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Models;
using LicenseManager3.Services;
using System.Globalization;

namespace LicenseManager3.Views;

/// <summary>
/// Translated splash shown while the app checks for updates / activation / voices.
/// It also shows a friendly screen when there is no internet connection at a point that requires it,
/// instead of closing the app.
/// </summary>
public partial class SplashPage : Page
{
    private static readonly TimeSpan SLOW_STARTUP_NOTICE = TimeSpan.FromSeconds(5);
    private DispatcherTimer _slowTimer;

    public SplashPage()
    {
        InitializeComponent();

        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RunStartupAsync();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "UI event handler")]
    private async void BtnRetry_Click(object sender, RoutedEventArgs e)
    {
        await RunStartupAsync();
    }

    /// <summary>
    /// Runs the startup decision (update / login / voices) and routes accordingly.
    /// </summary>
    private async Task RunStartupAsync()
    {
        ShowProgress();

        try
        {
            StatusText.Text = GetText("Splash:CheckingUpdates", "Checking for updates…");
            await App.StartupInitialization;

            // Without a connection the app can't start from here.
            // Show a friendly screen with a retry option instead of closing the app.
            if (!await AppService.CanStartWithoutConnection())
            {
                ShowNoConnection();
                return;
            }

            // Apply the user's UI language before showing further screens.
            ILocalizer localizer = LicensingManager.Instance.Localizer;
            string uiLang = await AppService.GetLanguageForUi();
            localizer.CurrentLanguage = uiLang;

            UpdateInfo updateInfo = await AppService.CheckForUpdates();

            // An update is available - show the update screen.
            if (updateInfo.HasUpdate)
            {
                App.Navigator.GoTo(PageKey.Update, updateInfo);
                return;
            }

            // No saved license - ask the user to sign in or enter an activation code.
            if (!LicensingManager.Instance.IsActivated)
            {
                App.Navigator.GoTo(PageKey.Login);
                return;
            }

            StatusText.Text = GetText("Splash:LoadingVoices", "Loading voices…");
            App.Navigator.GoTo(PageKey.Voices);
        }
        finally
        {
            StopSlowTimer();
        }
    }

    private void ShowProgress()
    {
        ApplySplashLanguage();

        PanelNoConnection.Visibility = Visibility.Collapsed;
        SlowText.Visibility = Visibility.Collapsed;
        ProgressBar.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Visible;

        StopSlowTimer();
        _slowTimer = new DispatcherTimer { Interval = SLOW_STARTUP_NOTICE };
        _slowTimer.Tick += (_, _) =>
        {
            StopSlowTimer();
            SlowText.Text = GetText("Splash:TakingLonger", "Taking longer than usual… checking the internet connection.");
            SlowText.Visibility = Visibility.Visible;
        };
        _slowTimer.Start();
    }

    private void ShowNoConnection()
    {
        StopSlowTimer();

        ProgressBar.Visibility = Visibility.Collapsed;
        StatusText.Visibility = Visibility.Collapsed;
        SlowText.Visibility = Visibility.Collapsed;

        NoConnectionText.Text = LicensingManager.Instance.IsActivated
            ? GetText("Splash:NoConnectionVoices", "Can’t reach our servers. An internet connection is required to load your voices for the first time. Please check your connection and try again.")
            : GetText("Splash:NoConnectionSignIn", "Can’t reach our servers. An internet connection is required to sign in and activate your license. Please check your connection and try again.");
        BtnRetry.Content = GetText("Splash:Retry", "Try again");

        PanelNoConnection.Visibility = Visibility.Visible;
    }

    private void StopSlowTimer()
    {
        _slowTimer?.Stop();
        _slowTimer = null;
    }

    /// <summary>Applies the system UI language and its flow direction to the splash.</summary>
    private void ApplySplashLanguage()
    {
        ILocalizer localizer = LicensingManager.Instance.Localizer;
        if (localizer == null)
            return;

        bool hebrew = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "he";
        localizer.CurrentLanguage = hebrew ? "he" : "en";
        FlowDirection = localizer.FlowDirection;
    }

    private static string GetText(string key, string fallback)
    {
        string value = LicensingManager.Instance.Localizer?[key];
        return !string.IsNullOrEmpty(value) ? value : fallback;
    }
}
