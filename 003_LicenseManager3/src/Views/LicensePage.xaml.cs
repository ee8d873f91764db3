/*
 * Licence page that shows the masked current key and a link that opens a deactivation
 * confirmation. All setup runs in OnLoaded, so the key and texts are read again each time the page
 * loads.
 */
using System.Windows;
using System.Windows.Controls;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Services;

namespace LicenseManager3.Views;

/// <summary>
/// Interaction logic for LicensePage.xaml
/// </summary>
public partial class LicensePage : Page
{
    private readonly ILocalizer _localizer;

    public LicensePage(ILocalizer localizer)
    {
        InitializeComponent();
        Loaded += OnLoaded;

        _localizer = localizer;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        LicenseCodeText.Text = LicensingManager.Instance.GetMaskedCurrentKey();

        FlowDirection = _localizer.FlowDirection;

        TopHeader.Localize(_localizer);
        TopMenu.Localize(_localizer);
        lblSwitchAccountOrRemove.Text = _localizer["Voices:SwitchAccountOrRemove"];
        lblLinkDeactivate.Text = _localizer["Voices:LinkDeactivate"];
    }

    private void LinkDeactivate_Click(object sender, RoutedEventArgs e)
    {
        // The page only opens the dialog with its localizer; the dialog carries out deactivation.
        DeactivateDlg.OpenDeactivationConfirmation(_localizer);
    }
}
