/*
 * Sets the header logo from a resource image whose file name comes from the localizer's
 * "HeaderLogo" entry, which lets the image vary with the language.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Views
{
    public partial class HeaderLogo
    {
        public HeaderLogo()
        {
            InitializeComponent();
        }

        public void Localize(ILocalizer localizer)
        {
            var assetsPath = @$"/LicenseManager2;component/Assets/Icons/{localizer["HeaderLogo"]}";
            HeaderLogoImage.Source = new BitmapImage(new Uri(assetsPath, UriKind.Relative));
        }
    }
}
