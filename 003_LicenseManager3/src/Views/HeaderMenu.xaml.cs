/*
 * Header dropdown menu: a toggle button opens or closes a popup, and each item button carries a
 * string Tag that MenuItem_Click maps to a navigation page. Localize shows the whole menu only
 * when the current language is "he" and licensing reports activation.
 */
using System.Windows;
using System.Windows.Controls;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Services;

namespace LicenseManager3.Views;

/// <summary>
/// Interaction logic for HeaderMenu.xaml
/// </summary>
public partial class HeaderMenu : UserControl
{
    public HeaderMenu()
    {
        InitializeComponent();
    }

    public void Localize(ILocalizer localizer)
    {
        // Visibility is worked out only when Localize is called, so a language or activation
        // change shows up only after the host page calls it again.
        MenuHost.Visibility = localizer.CurrentLanguage == "he" && LicenseManager3.Logic.LicensingManager.Instance.IsActivated
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = !MenuPopup.IsOpen;
    }

    private void BtnCloseMenu_Click(object sender, RoutedEventArgs e)
    {
        MenuPopup.IsOpen = false;
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The popup is closed before the Tag is checked, so a button with a missing or unknown Tag
        // still closes the menu but navigates nowhere.
        MenuPopup.IsOpen = false;

        if (sender is not Button b) return;

        switch (b.Tag as string)
        {
            case "License":
                App.Navigator.GoTo(PageKey.License);
                break;
            case "Voices":
                App.Navigator.GoTo(PageKey.Voices);
                break;
            case "HebrewSettings":
                App.Navigator.GoTo(PageKey.HebrewSettings);
                break;
            case "VoiceTest":
                App.Navigator.GoTo(PageKey.VoiceTest);
                break;
        }
    }
}
