/*
 * Lets the user type text, pick an installed voice and hear it spoken with the chosen rate and
 * pitch. Player and download events are subscribed while the page is loaded and removed when it
 * unloads. On load it fetches voices, localizes the labels, restores text saved before a restart
 * and shows the restart notice if a new voice was downloaded. The restart link saves the typed
 * text, relaunches the executable with the restart switch and shuts this instance down. A finished
 * download reloads the voice list.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Views
{
    public partial class VoiceTestPage : Page
    {
        /// <summary>
        /// Selects which branch btnPlay_Click takes. Playback start sets it; a stop click or the
        /// PlayStopped event clears it.
        /// </summary>
        private bool _isPlaying;
        /// <summary>
        /// Never null: replaced on each refresh and emptied when the voice list cannot be fetched.
        /// </summary>
        private Voice[] _voices = Array.Empty<Voice>();

        private readonly ILocalizer _localizer;

        public VoiceTestPage(ILocalizer localizer)
        {
            InitializeComponent();
            // Manager subscriptions are made in OnLoaded and dropped in OnUnloaded, so the
            // singletons notify this page only while it is loaded.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            _localizer = localizer;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PlayerManager.Instance.PlayStarted -= Instance_PlayStarted;
            PlayerManager.Instance.PlayStopped -= Instance_PlayStopped;

            VoiceDownloadManager.Instance.VoiceDownloadProgress -= Instance_VoiceDownloadProgress;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            PlayerManager.Instance.PlayStarted += Instance_PlayStarted;
            PlayerManager.Instance.PlayStopped += Instance_PlayStopped;

            // Subscribed before the voice fetch, so a download that finishes during the fetch
            // still triggers a refresh.
            VoiceDownloadManager.Instance.VoiceDownloadProgress += Instance_VoiceDownloadProgress;

            await RefreshVoices();

            Localize(_localizer);

            string? savedText = PlayerManager.Instance.GetSavedText();
            if (!string.IsNullOrEmpty(savedText))
            {
                // Text saved by RestartLink_Click is restored here. TrimEnd drops the trailing
                // line break that reading a TextRange over the whole document appends.
                new TextRange(txtMainText.Document.ContentStart, txtMainText.Document.ContentEnd).Text = savedText.TrimEnd();
                lblPlaceholder.Visibility = Visibility.Collapsed;
            }

            if (VoiceDownloadManager.Instance.NewVoiceDownloaded)
            {
                RestartNotice.Visibility = Visibility.Visible;
            }
        }

        public void Localize(ILocalizer localizer)
        {
            FlowDirection = localizer.FlowDirection;

            TopHeader.Localize(localizer);
            TopMenu.Localize(localizer);
            ActiveLicenseBadge.Localize(localizer);

            lblTestVoices.Text = localizer["TestVoices:TestVoices"];
            lblChooseYourVoice.Text = localizer["TestVoices:ChooseYourVoice"];
            lblPlaceholder.Text = localizer["TestVoices:TypeYourText"];
            lblPitch.Text = localizer["TestVoices:Pitch"];
            lblRate.Text = localizer["TestVoices:Rate"];

            lblRestart_YouHaveFreshly.Text = localizer["TestVoices:Restart_YouHaveFreshly"];
            lblRestart_InOrderToTest.Text = localizer["TestVoices:Restart_InOrderToTest"];
            lblRestart_Click.Text = localizer["TestVoices:Restart_Click"];
            lblRestart_Here.Text = localizer["TestVoices:Restart_Here"];
            lblRestart_ToRestartIxnotraLm.Text = localizer["TestVoices:Restart_ToRestartIxnotraLm"];
        }

        /// <summary>
        /// A connection failure leaves an empty list; other exceptions propagate. The result keeps
        /// only installed voices and drops Acapela voices, then repopulates the combo box.
        /// </summary>
        public async Task RefreshVoices()
        {
            try
            {
                _voices = await LicensingManager.Instance.GetExistingVoices();
            }
            catch (ApiConnectionException ex)
            {
                Logic.Infrastructure.LogManager.Instance.LogError("VoiceTestPage -> voices are not available", ex.Message);

                _voices = Array.Empty<Voice>();
            }

            _voices = PlayerManager.Instance.FilterByInstalledVoices(_voices);
            _voices = _voices.Where(it => it.VoiceType != VoiceType.Acapela).ToArray();

            LoadVoices();
        }

        private void LoadVoices()
        {
            cmbVoice.Items.Clear();

            // Sorted by TotalDisplayOrder, then by name, case-insensitively in the current
            // culture. Each item carries its Voice in Tag for GetSelectedVoice.
            foreach (Voice voice in _voices.OrderBy(it => it.TotalDisplayOrder).ThenBy(it => it.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                bool isHebrew = voice.LanguageCode == "he";

                cmbVoice.Items.Add(new ComboBoxItem
                {
                    Content = voice.Name,
                    Tag = voice,

                    FlowDirection = isHebrew ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                });
            }

            // Selecting the first item raises SelectionChanged, which recreates the synthesizer.
            // An empty list leaves nothing selected, and Play then does nothing.
            if (cmbVoice.Items.Count > 0)
            {
                cmbVoice.SelectedIndex = 0;
            }
        }

        private Voice GetSelectedVoice()
        {
            return (cmbVoice.SelectedItem as ComboBoxItem)?.Tag as Voice;
        }

        private void cmbVoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var v = GetSelectedVoice();
            if (v == null)
            {
                return;
            }

            // Right-aligns the closed combo box for Hebrew voices. Clearing the items yields a
            // null selection and returns above, before the synthesizer is touched.
            cmbVoice.HorizontalContentAlignment = v.LanguageCode == "he" ? HorizontalAlignment.Right : HorizontalAlignment.Left;

            PlayerManager.Instance.RecreateSynth();
        }

        private void Instance_VoiceDownloadProgress(object sender, VoiceDownloadProgressArgs e)
        {
            // Only the Percent100 step matters here. The event can arrive off the UI thread, so
            // the work is marshalled through the dispatcher. The refresh task is not awaited; the
            // notice shows at once.
            if (e.PercentCompleted == DownloadProgressStep.Percent100)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _ = RefreshVoices();

                    RestartNotice.Visibility = Visibility.Visible;
                });
            }
        }

        private void RestartLink_Click(object sender, RoutedEventArgs e)
        {
            string text = new TextRange(txtMainText.Document.ContentStart, txtMainText.Document.ContentEnd).Text;

            // Saved before shutdown so the relaunched instance can put the text back in OnLoaded.
            PlayerManager.Instance.SaveText(text);

            Process.Start(Environment.ProcessPath, SingleInstance.RESTART_SWITCH);

            Application.Current.Shutdown();
        }

        private void txtMainText_GotFocus(object sender, RoutedEventArgs e)
        {
            lblPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void txtMainText_LostFocus(object sender, RoutedEventArgs e)
        {
            string text = new TextRange(txtMainText.Document.ContentStart, txtMainText.Document.ContentEnd).Text;

            // Text that is empty or only whitespace brings the placeholder back.
            lblPlaceholder.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPlaying)
            {
                Voice voice = GetSelectedVoice();
                if (voice == null)
                {
                    return;
                }

                // Set only once a voice is selected, so clicking with no voice changes nothing.
                _isPlaying = true;

                btnPlay.Content = "עצור";

                var req = new PlayRequest
                {
                    Text = new TextRange(txtMainText.Document.ContentStart, txtMainText.Document.ContentEnd).Text,
                    Rate = (int)sldRate.Value,
                    Pitch = (int)sldPitch.Value,
                    Voice = voice,
                };

                PlayerManager.Instance.StartPlay(req);
            }
            else
            {
                _isPlaying = false;

                btnPlay.Content = "דבר/י";
                // The button stays disabled until PlayStopped re-enables it, so playback cannot
                // restart before the stop completes.
                btnPlay.IsEnabled = false;

                PlayerManager.Instance.StopPlay();
            }
        }

        private void Instance_PlayStarted(object sender, EventArgs e)
        {
        }

        private void Instance_PlayStopped(object sender, EventArgs e)
        {
            // Resets the button through the dispatcher because the event may come from another
            // thread; when there is no current Application, nothing is reset.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _isPlaying = false;

                    btnPlay.Content = "דבר/י";
                    btnPlay.IsEnabled = true;
                });
            }
        }
    }
}
