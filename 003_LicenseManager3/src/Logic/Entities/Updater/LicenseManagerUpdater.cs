/*
 * Updates the license manager itself by starting the downloaded installer through the shell with
 * elevation, at update priority 3.
 */
using System.Diagnostics;

namespace LicenseManager3.Logic.Entities.Updater;

public class LicenseManagerUpdater : AppUpdaterBase
{
      public const int ERROR_CANCELLED = 1223;

    public override int UpdatePriority
    {
        get { return 3; }
    }

    public LicenseManagerUpdater(AppVersion appInfo) : base(appInfo)
    {
    }

    public override Task<bool> Update(string localDistrib)
    {
        ProcessStartInfo procInfo = new ProcessStartInfo(localDistrib);
        procInfo.UseShellExecute = true;

        procInfo.Verb = "runas"; // Права Администратора
        // The using block only releases the process handle, and the installer is not awaited, so
        // true is returned as soon as it starts. A declined elevation prompt makes Process.Start
        // throw a Win32Exception to the caller.
        using (Process.Start(procInfo)) { }
        return Task.FromResult(true);
    }
}
