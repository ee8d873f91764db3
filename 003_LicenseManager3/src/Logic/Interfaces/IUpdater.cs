/*
 * Passes a new reader version string to the updater.
 */
namespace LicenseManager3.Logic.Interfaces;

public interface IUpdater
{
    void UpdateArVersion(string newVersion);
}
