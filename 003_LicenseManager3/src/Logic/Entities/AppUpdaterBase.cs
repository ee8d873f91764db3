/*
 * Abstract base for app updaters: it keeps the version info given at construction and leaves the
 * update step and its priority to subclasses.
 */
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities.Updater;

namespace LicenseManager3.Logic.Entities
{
    public abstract class AppUpdaterBase : IAppUpdater
    {
        public AppVersion AppInfo { get; private set; }

        protected AppUpdaterBase(AppVersion appInfo)
        {
            AppInfo = appInfo;
        }

        public abstract Task<bool> Update(string localDistrib);

        public abstract int UpdatePriority { get; }
    }
}
