/*
 * Stores and reads a splash language code; reading may return null.
 */
namespace LicenseManager3.Logic.Interfaces;

public interface ISplashChooser
{
    void SetLanguage(string languageCode);

    string? GetLanguage();
}
