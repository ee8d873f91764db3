/*
 * Shows a standard WPF message box, adding right-aligned, right-to-left reading options when the
 * localizer's current language is "he" and no options otherwise.
 */
using System.Windows;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Services
{
    public static class LocalizedMessageBox
    {
        public static MessageBoxResult Show(ILocalizer localizer, string message, string title, MessageBoxButton buttons, MessageBoxImage image)
        {
            var options = localizer.CurrentLanguage == "he" ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None;

            return MessageBox.Show(message, title, buttons, image, MessageBoxResult.None, options);
        }
    }
}
