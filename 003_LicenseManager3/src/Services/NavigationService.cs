/*
 * Drives one attached WPF Frame by building a new page for each PageKey and navigating to it with
 * the given parameter. Attach must come first: until then GoTo does nothing.
 */
using System;
using System.Windows.Controls;
using System.Windows.Navigation;
using LicenseManager3.Logic;
using LicenseManager3.Models;
using LicenseManager3.Views;

namespace LicenseManager3.Services
{
    public sealed class NavigationService
    {
        private Frame _frame;

        public void Attach(Frame frame)
        {
            _frame = frame;
            // Hides the frame's built-in back/forward bar, so moving between pages depends on GoTo
            // calls.
            _frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
        }

        public void GoTo(PageKey key, object parameter = null)
        {
            if (_frame == null)
            {
                return;
            }

            // Every call builds a fresh page instance, so pages keep no state between visits.
            // Update throws ArgumentException unless the parameter is an UpdateInfo, and an
            // unlisted key throws ArgumentOutOfRangeException.
            Page page = key switch
            {
                PageKey.Splash => new SplashPage(),
                PageKey.Update => new UpdatePage(parameter as UpdateInfo ?? throw new ArgumentException("Wrong parameter for UpdatePage")),
                PageKey.Login => new LoginPage(LicensingManager.Instance.Localizer),
                PageKey.Voices => new VoicesPage(LicensingManager.Instance.Localizer),
                PageKey.HebrewSettings => new HebrewSettingsPage(LicensingManager.Instance.Localizer),
                PageKey.License => new LicensePage(LicensingManager.Instance.Localizer),
                PageKey.VoiceTest => new VoiceTestPage(LicensingManager.Instance.Localizer),
                _ => throw new ArgumentOutOfRangeException(nameof(key)),
            };

            _frame.Navigate(page, parameter);
        }
    }
}
