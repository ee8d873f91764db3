/*
 * Shared install life cycle for apps shipped as zip archives: one background installation at a
 * time, tracked by a task, download to a temporary file with progress, unpack into AppFolder, and
 * every status change reported through the Downloading event. StartInstallation runs the
 * subclass's InstallFromWeb, and the subclasses shown hand DownloadAndInstall a function that
 * yields the archive address. While no download runs, RefreshStatus derives Installed or Missing
 * from IsInstalled. Log and OfflineMode are set from outside and are used on every install path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
    /// <summary>
    /// The life cycle of an app that is installed by unpacking a zip archive into its folder:
    /// download with progress, unpack, status and the Downloading event.
    /// </summary>
    public abstract class ArchiveInstallManager
    {
        /// <summary>
        /// Starts completed so that IsDownloadInProgress is false before any installation.
        /// </summary>
        private Task _installation = Task.CompletedTask;
        /// <summary>
        /// A new source is created for each download because a cancelled source cannot be reset; a
        /// cancel issued before a download starts therefore reaches only the old source and does
        /// not stop the next download.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();

        public ILogging Log { get; set; }
        public IOfflineMode OfflineMode { get; set; }
        public ArStatus CurrentStatus { get; private set; }

        public event EventHandler<ArDownloadingArgs> Downloading;

        /// <summary>
        /// The folder that the archive is unpacked into.
        /// </summary>
        protected abstract string AppFolder { get; }

        protected virtual bool IsInstalled => Directory.Exists(AppFolder) && Directory.EnumerateFileSystemEntries(AppFolder).Any();

        public abstract Task InstallFromWeb();

        public void RefreshStatus()
        {
            // While a download runs, the status it reports is kept instead of being overwritten
            // with Missing.
            if (!IsDownloadInProgress())
                SetStatus(IsInstalled ? ArStatus.Installed : ArStatus.Missing);
        }

        public void StartInstallation()
        {
            // A call made while an installation runs is ignored.
            if (!IsDownloadInProgress())
                _installation = Task.Run(InstallFromWeb);
        }

        public bool IsDownloadInProgress()
        {
            // Faulted and cancelled tasks also count as completed, so a failed installation allows
            // a new one.
            return !_installation.IsCompleted;
        }

        public void CancelDownloading()
        {
            _cancellation.Cancel();
        }

        public Task Install(string sourceFile)
        {
            Log.LogInfo($"{GetType().Name} -> Install", $"{sourceFile} -> {AppFolder}");
            Directory.CreateDirectory(AppFolder);
            // Files already in the folder are replaced, but files the archive doesn't contain
            // stay.
            ZipFile.ExtractToDirectory(sourceFile, AppFolder, overwriteFiles: true);
            OnUnpacked();
            // Installed, with 100 percent, is reported only after OnUnpacked returns.
            SetStatus(ArStatus.Installed, 100);
            return Task.CompletedTask;
        }

        protected virtual void OnUnpacked()
        {
        }

        protected void SetStatus(ArStatus status, int percentDownloaded = 0, long bytesReceived = 0, long totalBytesToReceive = 0)
        {
            CurrentStatus = status;
            // Progress ticks go through here too, so the event is raised on whatever thread the
            // download callback uses.
            Downloading?.Invoke(this, new ArDownloadingArgs(status, percentDownloaded, bytesReceived, totalBytesToReceive));
        }

        /// <summary>
        /// Downloads the archive that getDistribUrl names, raising Downloading as bytes arrive, and installs it;
        /// Failed on an error.
        /// </summary>
        protected async Task DownloadAndInstall(Func<Task<string>> getDistribUrl)
        {
            if (OfflineMode.OfflineActivationAllowed)
            {
                Log.LogInfo($"{GetType().Name} -> download skipped in offline mode", null);
                // The current status is announced again so listeners waiting for an outcome still
                // get an event.
                SetStatus(CurrentStatus);
                return;
            }

            _cancellation = new CancellationTokenSource();
            // A fresh name for each attempt keeps parallel or repeated downloads from sharing a
            // file.
            var archive = Path.Combine(ConsoleHelper.TempFolder, $"{Guid.NewGuid()}.zip");
            try
            {
                SetStatus(ArStatus.Downloading);
                string url = await getDistribUrl();
                Log.LogInfo($"{GetType().Name} -> downloading", url);
                await ResumableDownloader.DownloadAsync(url, archive, Log, (bytesReceived, totalBytes) =>
                    SetStatus(ArStatus.Downloading, totalBytes > 0 ? (int)(bytesReceived * 100 / totalBytes) : 0, bytesReceived, Math.Max(totalBytes, 0)),
                    _cancellation.Token);
                await Install(archive);
            }
            catch (Exception ex)
            {
                Log.LogError($"{GetType().Name} -> installation failed", ex);
                // Any exception, whether from the address lookup, the download or the unpack, ends
                // in Failed, so this method does not throw to its caller.
                SetStatus(ArStatus.Failed);
            }
            finally
            {
                // The temporary archive is removed after success and after failure alike.
                ResumableDownloader.DeletePartial(archive);
            }
        }
    }
}
