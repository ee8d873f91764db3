/*
 * Small badge control. Its only behaviour is setting the localized active-licence text when
 * Localize is called.
 */
using System.Windows.Controls;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Views;

/// <summary>
/// Interaction logic for LicenseBadge.xaml
/// </summary>
public partial class LicenseBadge : UserControl
{
    public LicenseBadge()
    {
        InitializeComponent();
    }

    public void Localize(ILocalizer localizer)
    {
        lblText.Text = localizer["LicenseBadge:LicenseActive"];
    }
}
