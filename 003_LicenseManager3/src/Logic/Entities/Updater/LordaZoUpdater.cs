/*
 * Updates the reader by handing the downloaded distribution to the installer, at update priority
 * 1.
 */
using LicenseManager3.Logic.Interfaces;


namespace LicenseManager3.Logic.Entities.Updater;

public class LordaZoUpdater : AppUpdaterBase
{
    readonly IArInstaller _installer;

    public override int UpdatePriority
    {
        get { return 1; }
    }

    public LordaZoUpdater(IArInstaller installer, AppVersion appInfo) : base(appInfo)
    {
        _installer = installer;
    }

    public override async Task<bool> Update(string localDistrib)
    {
        // Returns false whenever Install completes without throwing, whatever the installation
        // did.
        await _installer.Install(localDistrib);
        return false;
    }
}
