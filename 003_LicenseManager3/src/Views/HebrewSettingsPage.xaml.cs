/*
 * Settings page for the Hebrew voice. A gender toggle writes the preference to GenderVoiceManager
 * and saves the combined dictionary on each change. The page also shows install status for two
 * downloadable components, one tracked by ArManager and one by SuryaOcrManager. OnLoaded fills the
 * controls from the managers' current state and subscribes to their Downloading events, and
 * OnUnloaded removes both handlers. RequestClose refuses to close while an installation is running
 * and opens an abort confirmation instead.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Models;
using LicenseManager3.Services;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace LicenseManager3.Views;

/// <summary>
/// Interaction logic for HebrewSettingsPage.xaml
/// </summary>
public partial class HebrewSettingsPage : Page, IClosable
{
    /// <summary>
    /// Seconds the saved note stays visible after a toggle change.
    /// </summary>
    private const int SavedNoteSeconds = 3;

    /// <summary>
    /// Set while OnLoaded writes the stored preference into the toggle, so GenderToggle_Changed
    /// does not treat that change as a user edit and save the dictionary again.
    /// </summary>
    private bool _suppressToggleEvent;
    private readonly ILocalizer _localizer;
    /// <summary>
    /// Only one timer is kept: each new note stops the previous one, so an older tick cannot hide a
    /// newer note early.
    /// </summary>
    private DispatcherTimer? _savedNoteTimer;

    public HebrewSettingsPage(ILocalizer localizer)
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        _localizer = localizer;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _suppressToggleEvent = true;
        GenderToggle.IsChecked = GenderVoiceManager.Instance.IsManPreferred;
        _suppressToggleEvent = false;

        UpdateGenderLabels();

        // The current status is drawn before subscribing, and later Downloading events replace
        // this first snapshot.
        InitArState(ArManager.Instance.CurrentStatus);
        ArManager.Instance.Downloading += Instance_Downloading;

        Localize(_localizer);

        // The OCR block is set up last because it awaits a licence check, and its visibility stays
        // as the XAML sets it until that check completes.
        await InitSuryaBlock();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ArManager.Instance.Downloading -= Instance_Downloading;
        // Surya_Downloading is removed whether or not InitSuryaBlock subscribed it.
        SuryaOcrManager.Instance.Downloading -= Surya_Downloading;
    }

    private async Task InitSuryaBlock()
    {
        bool available;
        try
        {
            // A connection failure is logged and counted as not available, which hides the block.
            // Other exception types are not caught here.
            available = await LicensingManager.Instance.HasImprovedHebrewOcrVoice();
        }
        catch (LicenseManager3.Logic.Entities.ApiConnectionException ex)
        {
            LogManager.Instance.LogError("HebrewSettingsPage -> voices are not available", ex.Message);
            available = false;
        }

        SuryaOcrBlock.Visibility = available ? Visibility.Visible : Visibility.Collapsed;

        if (available)
        {
            // RefreshStatus is called before CurrentStatus is read for the first drawing.
            SuryaOcrManager.Instance.RefreshStatus();
            InitSuryaState(SuryaOcrManager.Instance.CurrentStatus);
            SuryaOcrManager.Instance.Downloading += Surya_Downloading;
        }
    }

    public void Localize(ILocalizer localizer)
    {
        FlowDirection = localizer.FlowDirection;

        TopHeader.Localize(localizer);
        TopMenu.Localize(localizer);
        ActiveLicenseBadge.Localize(localizer);

        lblHebrewSettings.Text = localizer["HebrewSettings:HebrewSettings"];
        lblSelectLanguage.Text = localizer["HebrewSettings:SelectLanguage"];
    }

    private async void GenderToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressToggleEvent) return;

        // Only true counts as the man voice; unchecked or null selects the woman voice.
        var isMan = GenderToggle.IsChecked == true;
        GenderVoiceManager.Instance.IsManPreferred = isMan;

        // The preference is set before the save, and the labels and saved note update only after
        // the save completes.
        await DictionaryManager.Instance.SaveCombinedDictionary();

        UpdateGenderLabels();
        ShowSavedNote();
    }

    private void ShowSavedNote()
    {
        lblSaved.Visibility = Visibility.Visible;

        _savedNoteTimer?.Stop();

        _savedNoteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SavedNoteSeconds) };
        _savedNoteTimer.Tick += (_, _) =>
        {
            _savedNoteTimer?.Stop();
            lblSaved.Visibility = Visibility.Collapsed;
        };
        _savedNoteTimer.Start();
    }

    /// <summary>
    /// Bold marks the chosen voice: checked bolds the man label, and any other state bolds the
    /// woman label.
    /// </summary>
    private void UpdateGenderLabels()
    {
        var isMan = GenderToggle.IsChecked == true;
        lblManSpeak.FontWeight = isMan ? FontWeights.Bold : FontWeights.Normal;
        lblWomanSpeak.FontWeight = isMan ? FontWeights.Normal : FontWeights.Bold;
    }

    private void Instance_Downloading(object? sender, ArDownloadingArgs e)
    {
        // Every control update goes through the application dispatcher. Invoke is synchronous, so
        // the thread raising the event waits until the UI work is done.
        Application.Current.Dispatcher.Invoke(() =>
        {
            InitArState(e.CurrentStatus);
            pbArDownloading.Value = e.PercentDownloaded;
            // A zero total leaves no size to show, so the text is cleared and no byte count is
            // formatted.
            if (e.TotalBytesToReceive == 0)
            {
                lblDownloadProgress.Text = string.Empty;
                return;
            }

            // Sizes are divided by 1,048,576: 5,242,880 of 10,485,760 bytes shows as "5.00MB /
            // 10.00MB".
            const double MB = 1024 * 1024;
            lblDownloadProgress.Text = $"{(e.BytesReceived / MB):0.00}MB / {(e.TotalBytesToReceive / MB):0.00}MB";
        });
    }

    private void InitArState(ArStatus state)
    {
        // Every element is collapsed first, so each state shows exactly one of them, and any
        // unlisted state shows a checking message. The texts are fixed Hebrew strings, not
        // localizer lookups.
        lblArStatusFailed.Visibility = Visibility.Collapsed;
        lblArStatusInfo.Visibility = Visibility.Collapsed;
        ArStatusSuccess.Visibility = Visibility.Collapsed;
        ArDownloadingPanel.Visibility = Visibility.Collapsed;

        switch (state)
        {
            case ArStatus.Downloading:
                ArDownloadingPanel.Visibility = Visibility.Visible;
                lblDownloadProgress.Text = string.Empty;
                break;
            case ArStatus.Installed:
                ArStatusSuccess.Visibility = Visibility.Visible;
                lblArStatusSuccess.Text = "מותקן";
                break;
            case ArStatus.NewVersionAvailable:
                // NewVersionAvailable, Missing and Failed all reuse the same button and differ
                // only in text and brush.
                ShowActionLabel(lblArStatusFailed, "מותקן, קיים עדכון – לחצו לעדכון", (Brush)FindResource("LightBlueBrush"));
                break;
            case ArStatus.Missing:
                ShowActionLabel(lblArStatusFailed, "לא מותקן – לחצו להתקנה", (Brush)FindResource("LightBlueBrush"));
                break;
            case ArStatus.Failed:
                ShowActionLabel(lblArStatusFailed, "ההתקנה נכשלה – לחצו לניסיון נוסף", (Brush)FindResource("ErrorRedBrush"));
                break;
            default:
                lblArStatusInfo.Text = "בודק…";
                lblArStatusInfo.Visibility = Visibility.Visible;
                break;
        }
    }

    private static void ShowActionLabel(Button label, string text, Brush foreground)
    {
        label.Content = text;
        label.Foreground = foreground;
        label.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Progress is reset and the downloading panel is shown at once, before the manager reports
    /// anything through its Downloading event.
    /// </summary>
    private void ArRetry_Click(object sender, RoutedEventArgs e)
    {
        pbArDownloading.Value = 0;
        InitArState(ArStatus.Downloading);
        ArManager.Instance.StartInstallation();
    }

    /// <summary>
    /// Mirrors Instance_Downloading for the OCR block and uses the same event args and status type.
    /// </summary>
    private void Surya_Downloading(object? sender, ArDownloadingArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            InitSuryaState(e.CurrentStatus);
            pbSuryaDownloading.Value = e.PercentDownloaded;
            if (e.TotalBytesToReceive == 0)
            {
                lblSuryaDownloadProgress.Text = string.Empty;
                return;
            }

            const double MB = 1024 * 1024;
            lblSuryaDownloadProgress.Text = $"{(e.BytesReceived / MB):0.00}MB / {(e.TotalBytesToReceive / MB):0.00}MB";
        });
    }

    private void InitSuryaState(ArStatus state)
    {
        // Same one-visible-element layout as InitArState, applied to the OCR controls.
        lblSuryaStatusFailed.Visibility = Visibility.Collapsed;
        lblSuryaStatusInfo.Visibility = Visibility.Collapsed;
        SuryaStatusSuccess.Visibility = Visibility.Collapsed;
        SuryaDownloadingPanel.Visibility = Visibility.Collapsed;

        switch (state)
        {
            case ArStatus.Downloading:
                SuryaDownloadingPanel.Visibility = Visibility.Visible;
                lblSuryaDownloadProgress.Text = string.Empty;
                break;
            case ArStatus.Installed:
                SuryaStatusSuccess.Visibility = Visibility.Visible;
                lblSuryaStatusSuccess.Text = "מותקן";
                break;
            case ArStatus.NewVersionAvailable:
                ShowActionLabel(lblSuryaStatusFailed, "מותקן, קיים עדכון – לחצו לעדכון", (Brush)FindResource("LightBlueBrush"));
                break;
            case ArStatus.Missing:
                ShowActionLabel(lblSuryaStatusFailed, "לא מותקן – לחצו להתקנה", (Brush)FindResource("LightBlueBrush"));
                break;
            case ArStatus.Failed:
                ShowActionLabel(lblSuryaStatusFailed, "ההתקנה נכשלה – לחצו לניסיון נוסף", (Brush)FindResource("ErrorRedBrush"));
                break;
            default:
                lblSuryaStatusInfo.Text = "בודק…";
                lblSuryaStatusInfo.Visibility = Visibility.Visible;
                break;
        }
    }

    private void SuryaRetry_Click(object sender, RoutedEventArgs e)
    {
        pbSuryaDownloading.Value = 0;
        InitSuryaState(ArStatus.Downloading);
        LicenseManager3.Logic.SuryaOcrManager.Instance.StartInstallation();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is saved here, because the toggle already saved on change. This only moves to
        // the voices page.
        App.Navigator.GoTo(PageKey.Voices);
    }

    public bool RequestClose(Action confirmClose)
    {
        // Returning false stops the close, and confirmClose is never called here. Confirming in
        // the dialog shuts the application down. Cancelling hides the dialog and shows the window
        // buttons again.
        if (AppService.IsAnyInstallationInProgress)
        {
            CloseDlg.OpenAbortDownloadingConfirmation(
                _localizer,
                () => Application.Current.Shutdown(),
                () =>
                {
                    CloseDlg.Visibility = Visibility.Collapsed;
                    (Window.GetWindow(this) as MainWindow)?.SetWindowButtonsVisible(true);
                });
            return false;
        }

        return true;
    }

}
