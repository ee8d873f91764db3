/*
 * Gives the saved license key; the nullable result allows for no key.
 */
namespace LicenseManager3.Logic.Interfaces;

public interface ICryptlexKey
{
    string? GetSavedLicenseKey();
}
