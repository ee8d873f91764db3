/*
 * Manages the reader app, which is installed by unpacking a zip archive into InstallationFolder;
 * both whether it is installed and which version it is come from version.txt in that folder. Init
 * refreshes the status and, when the reader is installed and offline mode is off, compares the
 * local version with the update server's entry in the background, setting NewVersionAvailable when
 * they differ. Installation runs either from the web, using the distribution address in the server
 * entry, or from a local archive in the voices or included-models folder; after each unpack the
 * new version is passed to Updater. The reader's own API also answers the account type and the
 * voice list for a key.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Entities.Updater;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
    /// <summary>
    /// Installs and tracks the reader (LordaZo).
    /// </summary>
    public class ArManager : ArchiveInstallManager, IArInstaller, IVoicesApi
    {
        private const string API_TOKEN = "YOUR_READER_API_TOKEN";
        private const string LOCAL_ARCHIVE = "WindowsPlayer_Signed.zip";
        private const string VERSION_FILE = "version.txt";

        /// <summary>
        /// Lazy creates the single instance on the first read of Instance, and its default
        /// thread-safe mode makes the private constructor run once.
        /// </summary>
        private static readonly Lazy<ArManager> _instance = new Lazy<ArManager>(() => new ArManager());

        // Private constructor for Singleton
        private ArManager()
        {
        }

        public static ArManager Instance => _instance.Value;

        public IUpdater Updater { get; set; }
        public string VoicesFolder { get; set; }
        public string IncludedModelsFolder { get; set; }
        /// <summary>
        /// Must be set before any status or version call, because VersionFile combines it and
        /// Path.Combine throws on null.
        /// </summary>
        public string InstallationFolder { get; set; }
        public string ApiUrl { get; set; } = "https://app.example/v2/Api";

        protected override string AppFolder => InstallationFolder;

        private string VersionFile => Path.Combine(InstallationFolder, VERSION_FILE);

        /// <summary>
        /// Replaces the base check (a non-empty folder), so a folder that holds other files but no
        /// version.txt counts as missing.
        /// </summary>
        protected override bool IsInstalled => File.Exists(VersionFile);

        public void Init()
        {
            RefreshStatus();
            // The version check only matters once installed, and offline mode keeps it off the
            // network; it is not awaited, so Init returns at once.
            if (CurrentStatus == ArStatus.Installed && !OfflineMode.OfflineActivationAllowed)
                _ = Task.Run(CheckForNewVersion);
        }

        private async Task CheckForNewVersion()
        {
            AppVersion serverEntry = await GetServerEntry();
            // Any difference counts, not only a newer one: a server "1.2" against a local "1.3"
            // also sets NewVersionAvailable, because the versions are compared as plain strings.
            if (serverEntry != null && serverEntry.Version != GetLocalVersion())
            {
                Log.LogInfo("A new reader version is available", $"{GetLocalVersion()} -> {serverEntry.Version}");
                SetStatus(ArStatus.NewVersionAvailable);
            }
        }

        private async Task<AppVersion> GetServerEntry()
        {
            AppVersion[] apps = await UpdateManager.Instance.GetServerVersions(UpdateManager.Instance.ServerInfoUrl);
            // Gives null when the server list is null or has no entry with the reader's code;
            // CheckForNewVersion then does nothing and InstallFromWeb throws.
            return apps?.FirstOrDefault(it => it.Code == AppVersion.APP_LORDAZO);
        }

        /// <returns>the installed reader's version; empty when it is not installed</returns>
        public string GetLocalVersion()
        {
            // Trimming keeps a trailing newline from making "1.2\n" differ from the server's
            // "1.2".
            return IsInstalled ? File.ReadAllText(VersionFile).Trim() : string.Empty;
        }

        protected override void OnUnpacked()
        {
            // Runs after every unpack, from the web and from a local archive, so Updater gets the
            // version just read from the extracted version.txt; if this throws, the status never
            // becomes Installed.
            Updater.UpdateArVersion(GetLocalVersion());
        }

        public override Task InstallFromWeb()
        {
            // The lambda runs inside DownloadAndInstall's try block, so a missing server entry is
            // logged there and turns the status to Failed instead of escaping.
            return DownloadAndInstall(async () =>
                (await GetServerEntry())?.DistribUrl ?? throw new InvalidOperationException("The update server lists no reader"));
        }

        public async Task<bool> InstallFromLocalArchive()
        {
            // VoicesFolder is searched first, then IncludedModelsFolder; the first folder that
            // holds the archive wins.
            string archive = new[] { VoicesFolder, IncludedModelsFolder }
                .Select(folder => Path.Combine(folder, LOCAL_ARCHIVE))
                .FirstOrDefault(File.Exists);
            if (archive == null)
            {
                Log.LogInfo("There is no local reader archive", $"{VoicesFolder}, {IncludedModelsFolder}");
                // With no archive found, the status is left as it was; only a failed unpack sets
                // Failed.
                return false;
            }

            try
            {
                await Install(archive);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to install the reader from the local archive", ex);
                SetStatus(ArStatus.Failed);
                return false;
            }
        }

        public void Uninstall()
        {
            // Deleting the whole folder also removes version.txt, so IsInstalled becomes false.
            if (Directory.Exists(InstallationFolder))
                Directory.Delete(InstallationFolder, true);

            SetStatus(ArStatus.Missing);
        }

        /// <returns>the reader account's type; Unknown when the reader's API cannot tell</returns>
        public async Task<LicenseUserType> GetUserType(string cryptlexKey)
        {
            if (OfflineMode.OfflineActivationAllowed)
                return LicenseUserType.Unknown;

            try
            {
                string userType = await HttpHelper.GetStringSecured(KeyUrl("UserType", cryptlexKey), API_TOKEN);
                // A body that names no member, including an empty one, gives Unknown;
                // Enum.TryParse also accepts numeric text such as "1".
                return Enum.TryParse(userType.Trim(), true, out LicenseUserType type) ? type : LicenseUserType.Unknown;
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to get the reader account type", ex.Message);
                return LicenseUserType.Unknown;
            }
        }

        public async Task<Voice[]> GetVoices(string cryptlexKey)
        {
            if (OfflineMode.OfflineActivationAllowed)
                return Array.Empty<Voice>();

            // Unlike GetUserType, a failed request reaches the caller here; only a null body
            // becomes an empty array.
            return await HttpHelper.GetJsonSecured<Voice[]>(KeyUrl("Voices", cryptlexKey), API_TOKEN) ?? Array.Empty<Voice>();
        }

        private string KeyUrl(string action, string cryptlexKey)
        {
            // Escaping keeps characters such as '+' or '&' inside the query value; a null key
            // gives an empty value, as in ".../Voices?key=".
            return $"{ApiUrl}/{action}?key={Uri.EscapeDataString(cryptlexKey ?? string.Empty)}";
        }
    }
}
