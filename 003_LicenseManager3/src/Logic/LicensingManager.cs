/*
 * Runs license activation and the voice catalog as one lazily created singleton. Online activation
 * goes Activate → TransformKey → PerformLicenseActivation → ProcessSuccessActivation, which stores
 * the key XOR-encoded under HKLM, then registers voices, saves default voices and queues
 * downloads. Offline activation goes through request and response zips instead. Voice lists come
 * from GetCachedServerVoices, which tries each VoicesApis source in order and caches the first
 * non-empty result in _serverVoices. voice.json is merged under _currentVoicesFileSync, and
 * downloads go through PerformDownloadVoice with a resumable, retrying transfer followed by
 * installation. Log, Cryptlex, Ixnotra, DownloadQueue, ArInstaller, Localizer and VoiceApis are
 * set as properties and must be assigned before most methods run.
 */
using Cryptlex;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Logic.Infrastructure;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Speech.Synthesis;

namespace LicenseManager3.Logic
{
    /// <summary>
    /// Besides managing licenses, the class serves as an IVoicesApi: its explicit GetVoices
    /// implementation returns the contents of the offline voice file written during offline
    /// activation.
    /// </summary>
    public class LicensingManager : ICryptlexKey, ILicensing, IVoicesApi, IVoiceDownloadMethod, IOfflineMode
    {
        /// <summary>
        /// Key used by XorString for every registry value this class reads or writes; if it
        /// changes, values already stored in the registry decode to different text and the saved
        /// license key is lost.
        /// </summary>
        private const string LicenseKeyEncryptionKey = "YOUR_LICENSE_KEY_ENCRYPTION_KEY";
        private const string INI_DEFAULT_VOICES = "default-voices";
        /// <summary>
        /// Typing this word as the license key starts a Cryptlex trial instead of a normal
        /// activation.
        /// </summary>
        public const string HEBREW_TRIAL = "נסיון";
        /// <summary>
        /// The trial word is stored in the registry as this code because SaveRegistryKey encodes
        /// values with Encoding.ASCII, which cannot represent Hebrew letters; GetSavedLicenseKey
        /// maps the code back to HEBREW_TRIAL.
        /// </summary>
        private const string HEBREW_TRIAL_CODE = "100";
        private const string REGISTRY_IS_PAID = "IsPaid";
        /// <summary>
        /// An empty server voice list is reused until this interval has passed since it was
        /// fetched, so repeated calls do not query every source each time.
        /// </summary>
        private static readonly TimeSpan EMPTY_VOICES_RETRY_INTERVAL = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Lazy&lt;T&gt; creates the single instance on first access in a thread-safe way.
        /// </summary>
        private static readonly Lazy<LicensingManager> _instance = new Lazy<LicensingManager>(() => new LicensingManager());

        public bool DownloadIsInProgress { get; private set; } = false;
        /// <summary>
        /// True only when the voice list that was finally used came from CurrentSavedVoices after
        /// an earlier source failed with a connection error; FetchServerVoices resets it on each
        /// fetch.
        /// </summary>
        public bool IsVoiceListOffline { get; private set; } = false;


        #region Props

        public IIxnotra Ixnotra { get; set; }
        public IVoicesApi[] VoiceApis { get; set; }
        public bool PerformAutoDownload { get; set; }
        public IVoiceDownloadManager DownloadQueue { get; set; }
        public ILocalizer Localizer { get; set; }
        /// <summary>
        /// Cache of the server voice list: null means not fetched yet, an empty array means the
        /// last fetch found nothing.
        /// </summary>
        private LicenseManager3.Logic.Entities.Voice[]? _serverVoices;
        /// <summary>
        /// UTC time of the last fetch that returned no voices; IsServerVoicesRefreshNeeded compares
        /// against it.
        /// </summary>
        private DateTime _emptyVoicesFetchedAt = DateTime.MinValue;
        /// <summary>
        /// Lets only one fetch of server voices run at a time.
        /// </summary>
        private SemaphoreSlim _serverVoiceSync = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes every read-modify-write of voice.json; SemaphoreSlim is not reentrant, so a
        /// method holding it must not call another method that waits on it.
        /// </summary>
        private SemaphoreSlim _currentVoicesFileSync = new SemaphoreSlim(1, 1);
        private Task _sampleDownloading = Task.CompletedTask;
        /// <summary>
        /// One token source shared by sample and voice downloads; CancelDownloadings cancels it and
        /// PerformDownloadVoice replaces it once it has been cancelled.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set by CancelDownloadings and checked after a download finishes, so a cancelled download
        /// is not installed.
        /// </summary>
        private bool _isDownloadCancelled;
        /// <summary>
        /// Guards cancelling and replacing _cancellation so the two never interleave.
        /// </summary>
        private readonly object _cancellationSync = new object();
        /// <summary>
        /// Requires both an activated Cryptlex license and a saved key in the registry; Deactivate
        /// clears the key, so this turns false even if Cryptlex state lags.
        /// </summary>
        public bool IsActivated => Cryptlex != null && Cryptlex.IsLicenseActivated(out _) && !string.IsNullOrWhiteSpace(GetSavedLicenseKey());

        public bool IsExpired
        {
            get
            {
                if (Cryptlex == null || string.IsNullOrWhiteSpace(GetSavedLicenseKey()))
                    return false;


                // Only the expired and grace-period-over statuses count; any other reason for not
                // being activated returns false here.
                if (!Cryptlex.IsLicenseActivated(out int status) && (status == LexStatusCodes.LA_EXPIRED || status == LexStatusCodes.LA_GRACE_PERIOD_OVER))
                    return true;


                return false;
            }
        }

        // Local date/time at which the license expires, or null when there
        // is no saved license or no expiry date is set.
        public DateTime? ExpirationDate
        {
            get
            {
                if (Cryptlex == null || string.IsNullOrWhiteSpace(GetSavedLicenseKey()))
                    return null;

                // The expiry is in seconds since the Unix epoch; 0 means the license carries no
                // expiry date.
                long expiryDate = LexActivator.GetLicenseExpiryDate();
                if (expiryDate == 0)
                    return null;

                return DateTimeOffset.FromUnixTimeSeconds(expiryDate).LocalDateTime;
            }
        }

        public ProductData Product { get; private set; } = new ProductData();

        public ICryptlexManager Cryptlex { get; set; }
        public IArInstaller ArInstaller { get; set; }
        public ILogging Log { get; set; }
        public string HebrewIncludedModelsFolder => Path.Combine(ConsoleHelper.RootFolder, @"Binaries\Models\he");
        /// <summary>
        /// Every data file below lives under this root, so changing Product.AppFolderName makes
        /// existing voice files, voice.json and the cl data files invisible to the class.
        /// </summary>
        public string PelmenexProgramDataRoot => $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\{Product.AppFolderName}";
        public string VoiceFolder => PelmenexProgramDataRoot + @"\Voices";
        public string ConfigFileName => PelmenexProgramDataRoot + @"\config.ini";
        public string CurrentVoicesFile => PelmenexProgramDataRoot + @"\voice.json";
        /// <summary>
        /// Encrypted key data written by PerformLicenseActivation after a successful online
        /// activation; GetTmpPurchaseLink uploads it, and failed activations and Deactivate delete
        /// it.
        /// </summary>
        private string CryptlexKeyDataFile => PelmenexProgramDataRoot + @"\cl.dat";
        /// <summary>
        /// Encrypted app key data; PerformLicenseActivation writes it together with cl.dat, and
        /// UpdatingArLicenseIfNeeded fills it in when it is missing.
        /// </summary>
        private string CryptlexAppDataFile => PelmenexProgramDataRoot + @"\clapp.dat";
        /// <summary>
        /// Voice list shipped inside an offline activation response; IVoicesApi.GetVoices reads it,
        /// and offline deactivation, Deactivate and CleanupStoredVoicesInfo remove it.
        /// </summary>
        private string OfflineVoicesFile => PelmenexProgramDataRoot + @"\offlineVoice.json";
        /// <summary>
        /// When true, PerformLicenseActivation skips fetching encrypted key data, so no cl.dat or
        /// clapp.dat is written on activation.
        /// </summary>
        public bool OfflineActivationAllowed { get; set; } = false;

        public event EventHandler LicenseActivated;
        public event EventHandler LicenseDeactivate;
        public event EventHandler VoiceDeleted;

        #endregion


        // Private constructor for Singleton
        private LicensingManager()
        {
        }

        public static LicensingManager Instance => _instance.Value;


        /// <summary>
        /// Silent activation used without UI: returns false on an activation error or any
        /// exception, including a connection failure that Activate rethrows. AR is installed from
        /// the local archive only when the activated license has a Hebrew voice.
        /// </summary>
        internal async Task<bool> Setup(string licenseKey)
        {
            bool success = true;
            Log.LogInfo("LicensingManager -> Setup (silent)", null);
            try
            {
                string error = await Activate(licenseKey);

                if (!string.IsNullOrEmpty(error))
                {
                    Log.LogInfo("LicensingManager -> Setup, activation problem", error);
                    success = false;
                    return success;
                }

                if (await HasHebrewVoice())
                {
                    bool arInstalled = await ArInstaller.InstallFromLocalArchive();
                    Log.LogInfo("LicensingManager -> Setup, AR from local archive", $"Installed: {arInstalled}");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("LicensingManager -> Setup (error)", ex);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Packs request.dat and key.txt into a zip and returns its bytes. The temporary folder is
        /// removed only after the zip has been read into memory. Exceptions are not caught here and
        /// reach the caller.
        /// </summary>
        public byte[] CreateOfflineActivationRequest(string licenseKey)
        {
            byte[] dat = Cryptlex.CreateOfflineActivationRequest(licenseKey);

            GetTmpFolders(out string tmpFolder, out string dataFolder);

            // Save request & key
            File.WriteAllBytes(Path.Combine(dataFolder, "request.dat"), dat);
            File.WriteAllText(Path.Combine(dataFolder, "key.txt"), licenseKey, Encoding.UTF8);

            var responseFile = Path.Combine(tmpFolder, "request.zip");
            ZipFile.CreateFromDirectory(dataFolder, responseFile);
            var zip = File.ReadAllBytes(responseFile);

            Directory.Delete(tmpFolder, true);
            return zip;
        }

        /// <summary>
        /// Expects a zip holding response.dat and hebtopho.txt, plus an optional
        /// offlineVoices.json. Returns an empty string on success; otherwise it returns the
        /// Cryptlex message or a generic message when the zip cannot be processed.
        /// </summary>
        public async Task<string> UploadOfflineActivationResponse(string licenseKey, byte[] responseZip)
        {
            Log.LogInfo("LicensingManager -> UploadOfflineActivationResponse", null);
            string error = string.Empty;
            try
            {
                GetTmpFolders(out string tmpFolder, out string dataFolder);

                var responseZipFile = Path.Combine(tmpFolder, "response.zip");
                File.WriteAllBytes(responseZipFile, responseZip);
                ZipFile.ExtractToDirectory(responseZipFile, dataFolder);

                // Load response & info
                byte[] dat = File.ReadAllBytes(Path.Combine(dataFolder, "response.dat"));
                string answer = File.ReadAllText(Path.Combine(dataFolder, "hebtopho.txt"), Encoding.UTF8);

                // The offline voice file is replaced when the response carries one and deleted
                // otherwise, so IVoicesApi.GetVoices never serves a list left over from an earlier
                // activation.
                string offlineResponseVoiceFile = Path.Combine(dataFolder, "offlineVoices.json");
                if (File.Exists(offlineResponseVoiceFile))
                {
                    File.Copy(offlineResponseVoiceFile, OfflineVoicesFile, true);
                }
                else if (File.Exists(OfflineVoicesFile))
                {
                    File.Delete(OfflineVoicesFile);
                }

                // The key is added to the data folder so the report zip built next contains it
                // together with the response.
                File.WriteAllText(Path.Combine(dataFolder, "key.txt"), licenseKey, Encoding.ASCII);

                string answerReportRootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelmenex");
                if (!Directory.Exists(answerReportRootDir))
                    Directory.CreateDirectory(answerReportRootDir);

                // A new Guid per activation keeps report zips from overwriting each other; the zip
                // stays after the temporary folder is deleted, and its path is stored as license
                // info by ProcessSuccessActivation.
                var answerReportFile = Path.Combine(answerReportRootDir, $"activation-{Guid.NewGuid()}.zip");
                ZipFile.CreateFromDirectory(dataFolder, answerReportFile);
                Log.LogInfo("SAPI offline activation pack", answerReportFile);

                Directory.Delete(tmpFolder, true);

                // The response bytes are already in memory, so activation can run after the
                // temporary folder has been removed.
                error = Cryptlex.ActivateOffline(licenseKey, dat);

                // Post-activation setup needs both an empty Cryptlex error and a non-empty answer
                // text; if the answer is empty, only a log entry is written and the returned error
                // is whatever Cryptlex gave.
                if (string.IsNullOrWhiteSpace(error) && !string.IsNullOrWhiteSpace(answer))
                    await ProcessSuccessActivation(licenseKey, true, answerReportFile);
                else
                    Log.LogError("License is not activated.", $"[{error}] [{answer}]");
            }
            catch (LexActivatorException ex)
            {
                Log.LogError("UploadOfflineActivationResponse problem (1)", ex);
                error = ex.Message;
            }
            catch (Exception ex)
            {
                Log.LogError("UploadOfflineActivationResponse problem (2)", ex);
                error = "Unable process activation response. Please check that it is correct zip file from Pelmenex";
            }

            return error;
        }

        /// <summary>
        /// Besides building the Cryptlex deactivation request, drops the offline voice list so it
        /// is no longer offered as a voice source; registry values and voice files are left
        /// untouched.
        /// </summary>
        public byte[] CreateOfflineDeactivationRequest(string licenseKey)
        {
            byte[] dat = Cryptlex.CreateOfflineDeactivationRequest();

            if (File.Exists(OfflineVoicesFile))
                File.Delete(OfflineVoicesFile);

            return dat;
        }

        /// <summary>
        /// Each call creates a fresh Guid-named folder under the temp root with an empty Data
        /// subfolder inside; the caller must delete tmpFolder when done.
        /// </summary>
        private void GetTmpFolders(out string tmpFolder, out string dataFolder)
        {
            tmpFolder = Path.Combine(ConsoleHelper.TempFolder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(tmpFolder);

            dataFolder = Path.Combine(tmpFolder, "Data");
            if (Directory.Exists(dataFolder))
                Directory.Delete(dataFolder, true);

            Directory.CreateDirectory(dataFolder);
        }

        /// <summary>
        /// Reads voices without cancelling running downloads, keeps only those still on the server
        /// list, and passes that list to VoiceRegistrator to refresh and unregister registrations.
        /// </summary>
        public async Task RemoveAllMissingVoices()
        {
            Voice[] existingVoices = await GetVoices(false);
            Voice[] validVoices = await FilterByServerVoices(existingVoices);

            VoiceRegistrator.Update64IfRequired(validVoices, Log);
            VoiceRegistrator.UnregisterMissingVoices(validVoices, Log);
        }

        /// <summary>
        /// When the server list is empty the input is returned unchanged, so a failed or empty
        /// fetch never causes every local voice to be filtered out and unregistered.
        /// </summary>
        private async Task<Voice[]> FilterByServerVoices(Voice[] sourceVoices)
        {
            Voice[] serverVoices = await GetCachedServerVoices();
            if (serverVoices.Length == 0)
            {
                Log.LogInfo("FilterByServerVoices - skipped as there are no voices at all.", null);
                return sourceVoices;
            }

            // The dictionary maps Id to itself and works as a set; Distinct comes first because
            // ToDictionary throws on duplicate keys. For example, server ids {a, b} and source ids
            // {a, c} give back only a.
            var serverVoiceIdx = serverVoices.Select(it => it.Id).Distinct().ToDictionary(it => it, it => it);
            return sourceVoices.Where(it => serverVoiceIdx.ContainsKey(it.Id)).ToArray();
        }

        /// <summary>
        /// Returns the server-filtered voices and records them in voice.json: the first call writes
        /// the whole list, later calls merge it into the file.
        /// </summary>
        public async Task<Voice[]> GetExistingVoices()
        {
            Voice[] voices = await GetVoices(false);
            voices = await FilterByServerVoices(voices);

            await _currentVoicesFileSync.WaitAsync();
            try
            {
                if (!File.Exists(CurrentVoicesFile))
                {
                    var folder = Path.GetDirectoryName(CurrentVoicesFile);
                    // The data root may not exist yet on a fresh install, and File.WriteAllText
                    // does not create folders.
                    if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    File.WriteAllText(CurrentVoicesFile,
                                      contents: SerializationHelper.SerializeJson(voices),
                                      encoding: Encoding.UTF8);
                }
                else
                {
                    await MergeVoiceToLocalStorage(voices);
                }
            }
            finally
            {
                _currentVoicesFileSync.Release();
            }

            return voices;
        }

        /// <summary>
        /// Queues downloads only for voices that appear for the first time, meaning no entry in
        /// voice.json has their Name. The merge also writes them to the file, so each new voice is
        /// queued once.
        /// </summary>
        public async Task StartDownloadingNewVoices()
        {
            Log.LogInfo("StartDownloadingNewVoices", $"IsActivated: {IsActivated}");

            if (IsActivated == false)
                return;


            Voice[] allVoices = await GetVoices(false);
            allVoices = await FilterByServerVoices(allVoices);
            List<Voice> newVoices;
            await _currentVoicesFileSync.WaitAsync();
            try
            {
                newVoices = await MergeVoiceToLocalStorage(allVoices);
            }
            finally
            {
                _currentVoicesFileSync.Release();
            }

            if (newVoices.Count == 0)
            {
                Log.LogInfo("StartDownloadingNewVoices - no new voices", null);
                return;
            }


            // OrderByDescending on a bool puts true first: a recommended voice A, a personal voice
            // B and a plain voice C are queued as A, B, C.
            newVoices = newVoices
                .OrderByDescending(it => it.IsRecommended)
                .ThenByDescending(it => it.IsPersonal)
                .ToList();

            foreach (Voice voice in newVoices)
            {
                Log.LogInfo("Starting downloading new voice", voice.Name + " (" + voice.Id + ")");
                DownloadQueue.StartDownload(voice);
            }
        }

        /// <summary>
        /// The caller must hold _currentVoicesFileSync, and voice.json must exist, because a
        /// missing or unreadable file throws and lands in the catch. Returns the voices that were
        /// new to the file. After an error it falls back to the whole input list, so every voice is
        /// treated as new.
        /// </summary>
        private async Task<List<Voice>> MergeVoiceToLocalStorage(Voice[] voices)
        {
            List<Voice> mergedVoices = null;
            try
            {
                Log.LogInfo("LicenseingManager -> MergeVoiceToLocalStorage", voices.Length.ToString());

                var storedVoices = (SerializationHelper.DeserializeJson<Voice[]>(File.ReadAllText(CurrentVoicesFile, Encoding.UTF8))).ToList();

                var serverVoices = await GetCachedServerVoices();
                bool changed = MergeToStoredVoices(voices, storedVoices, serverVoices, out mergedVoices);

                if (changed)
                {
                    // Entries marked IsRemoved by MergeToStoredVoices are dropped only when the
                    // file is rewritten, which happens only if something changed.
                    storedVoices.RemoveAll(it => it.IsRemoved);
                    string json = SerializationHelper.SerializeJson(storedVoices.ToArray());
                    File.WriteAllText(CurrentVoicesFile, contents: json, encoding: Encoding.UTF8);
                }

                return mergedVoices;
            }
            catch (Exception ex)
            {
                Log.LogError("MergeVoiceToLocalStorage problem", ex);
                Log.LogInfo("MergeVoiceToLocalStorage - extra info", BuildPermissionDiagnostics(CurrentVoicesFile));
            }

            return mergedVoices != null && mergedVoices.Count > 0 ? mergedVoices : voices.ToList();
        }

        /// <summary>
        /// Builds a text report of the current Windows identity, its groups, the folder owner, the
        /// access rules and the file attributes, for logging after a voice.json failure. A failure
        /// partway through is added to the text instead of being thrown.
        /// </summary>
        private string BuildPermissionDiagnostics(string path)
        {
            var sb = new StringBuilder();
            try
            {
                sb.AppendLine($"--- Permission diagnostics for: {path} ---");

                var identity = WindowsIdentity.GetCurrent();
                sb.AppendLine($"Current user: {identity.Name}");
                sb.AppendLine($"Authentication type: {identity.AuthenticationType}");
                sb.AppendLine($"Is system: {identity.IsSystem}");

                var principal = new WindowsPrincipal(identity);
                bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                sb.AppendLine($"Running elevated (admin): {isAdmin}");

                sb.AppendLine("Groups:");
                // Groups can be null, and a group SID that cannot be translated is written as its
                // raw value instead.
                foreach (var group in identity.Groups ?? Enumerable.Empty<IdentityReference>())
                {
                    try
                    {
                        var ntAccount = group.Translate(typeof(NTAccount)).Value;
                        sb.AppendLine($"   {ntAccount}");
                    }
                    catch { sb.AppendLine($"   {group.Value} (could not translate)"); }
                }

                var dir = Path.GetDirectoryName(path);
                bool dirExists = Directory.Exists(dir);
                bool fileExists = File.Exists(path);

                sb.AppendLine($"Directory exists: {dirExists}");
                sb.AppendLine($"File exists: {fileExists}");

                if (dir != null && dirExists)
                {
                    var dirInfo = new DirectoryInfo(dir);
                    var dirSecurity = dirInfo.GetAccessControl();
                    var owner = dirSecurity.GetOwner(typeof(NTAccount));
                    sb.AppendLine($"Folder owner: {owner?.Value ?? "unknown"}");

                    sb.AppendLine("Access rules:");
                    foreach (FileSystemAccessRule rule in dirSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                    {
                        sb.AppendLine($"   {rule.AccessControlType} | {rule.IdentityReference.Value} " +
                                      $"| {rule.FileSystemRights} | inherited={rule.IsInherited}");
                    }
                }

                if (fileExists)
                {
                    var attrs = File.GetAttributes(path);
                    sb.AppendLine($"File attributes: {attrs}");
                    sb.AppendLine($"Read-only: {attrs.HasFlag(FileAttributes.ReadOnly)}");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"[Diagnostics gathering failed: {ex.Message}]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Setting the cache to null makes the next GetCachedServerVoices fetch again; Activate and
        /// RefreshStorageUrl use this to get lists for the new license or fresh storage URLs.
        /// </summary>
        private void ResetCachedServerVoices()
        {
            lock (_serverVoiceSync)
                _serverVoices = null;
        }

        /// <summary>
        /// The check is repeated inside the semaphore so that concurrent callers waiting on it
        /// reuse one fetch. If FetchServerVoices throws, the exception reaches the caller, the
        /// cache keeps its old value, and finally releases the semaphore.
        /// </summary>
        private async Task<Voice[]> GetCachedServerVoices()
        {
            if (IsServerVoicesRefreshNeeded())
            {
                await _serverVoiceSync.WaitAsync();
                try
                {
                    if (IsServerVoicesRefreshNeeded())
                    {
                        Voice[] fetched = await FetchServerVoices();
                        if (fetched.Length == 0)
                            _emptyVoicesFetchedAt = DateTime.UtcNow;

                        _serverVoices = fetched;
                    }
                }
                finally
                {
                    _serverVoiceSync.Release();
                }
            }

            return _serverVoices ?? Array.Empty<Voice>();
        }

        /// <summary>
        /// Example: an empty list fetched at time t is reused for a call at t+10s, but a call at
        /// t+31s fetches again. A non-empty list is never refreshed here.
        /// </summary>
        private bool IsServerVoicesRefreshNeeded()
        {
            if (_serverVoices == null)
                return true;

            if (_serverVoices.Length == 0)
                return DateTime.UtcNow - _emptyVoicesFetchedAt > EMPTY_VOICES_RETRY_INTERVAL;

            return false;
        }

        /// <summary>
        /// Tries each source in VoiceApis order, and the first one returning a non-empty list wins.
        /// An exception from a source is logged and the next source is tried. If all sources come
        /// back empty and any of them failed to connect, an ApiConnectionException is thrown;
        /// otherwise an empty array is returned.
        /// </summary>
        private async Task<Voice[]> FetchServerVoices()
        {
            string licenseKey = GetSavedLicenseKey();
            Log.LogInfo("Population cached server voices", null);

            Voice[] voices = Array.Empty<Voice>();
            ApiConnectionException? connectionError = null;
            IsVoiceListOffline = false;

            foreach (IVoicesApi api in VoiceApis)
            {
                try
                {
                    voices = await api.GetVoices(licenseKey);
                }
                catch (ApiConnectionException cex)
                {
                    connectionError = cex;
                    voices = Array.Empty<Voice>();
                    Log.LogError("Voices source is not reachable, trying the next one", $"Api: {api}, error: {cex.Message}");
                }
                catch (Exception ex)
                {
                    voices = Array.Empty<Voice>();
                    Log.LogError("Unable to get voices from the source, trying the next one", $"Api: {api}, error: {ExceptionHelper.GetDetails(ex)}");
                }

                if (voices.Length > 0)
                {
                    Log.LogInfo("Found what we need", $"Api: {api}, voices count: {voices.Length}");
                    // Marks the list as offline only when a connection error happened earlier in
                    // the loop and the winning source is CurrentSavedVoices.
                    IsVoiceListOffline = connectionError != null && api is CurrentSavedVoices;
                    RenameEnglishVoices(voices);
                    break;
                }
            }

            if (voices.Length == 0 && connectionError != null)
                throw new ApiConnectionException("Can’t connect to our servers. Please check your connection and try again", connectionError);

            return voices;
        }

        /// <summary>
        /// Changes the Voice objects in place, and only an exact "English" language name is
        /// renamed.
        /// </summary>
        private static void RenameEnglishVoices(Voice[] voices)
        {
            foreach (Voice voice in voices)
                if (voice.LanguageName == "English")
                    voice.LanguageName = "English (World)";
        }

        /// <summary>
        /// Matches voices by Name against the stored list and returns true when that list changed.
        /// New voices are added to both storedVoices and mergedVoices, while known ones get
        /// IsOldVersion, IsDownloaded and possibly IsRemoved updated.
        /// </summary>
        private bool MergeToStoredVoices(Voice[] currentVoices, List<Voice> storedVoices, Voice[] serverVoices, out List<Voice> mergedVoices)
        {
            mergedVoices = new List<Voice>();
            bool isStorageChanged = false;

            var serverVoiceIdx = serverVoices == null
                ? new Dictionary<string, Voice>()
                : serverVoices.DistinctBy(it => it.Id).ToDictionary(it => it.Id);

            foreach (Voice voice in currentVoices)
            {
                Voice storedVoice = storedVoices.Where(it => it.Name == voice.Name).FirstOrDefault();
                if (storedVoice != null)
                {
                    // A stored Version of 0 counts as unknown: the current version is adopted and
                    // the voice is treated as up to date.
                    if (storedVoice.Version == 0)
                    {
                        storedVoice.Version = voice.Version;
                        isStorageChanged = true;
                        voice.IsOldVersion = false;
                    }
                    else
                        voice.IsOldVersion = voice.Version != storedVoice.Version;

                    // A personal voice is marked removed only when the server list is non-empty
                    // and lacks its stored Id, so an empty or failed fetch removes nothing.
                    if (voice.IsPersonal && serverVoiceIdx.Count > 0 && !serverVoiceIdx.ContainsKey(storedVoice.Id))
                    {
                        Log.LogInfo("Voice is missing in server list. Marking as removed", $"[{voice.Id}] {voice.Name}");
                        storedVoice.IsRemoved = true;
                        isStorageChanged = true;
                    }
                    else if (!voice.IsOldVersion && !voice.IsPersonal) //else - let's check server
                    {
                        // For non-personal voices that match the stored version, the server
                        // version decides: stored v2, current v2 and server v3 makes IsOldVersion
                        // true.
                        if (serverVoiceIdx.ContainsKey(voice.Id))
                        {
                            Log.LogInfo("Voice version different (server check)", $"[{voice.Id}] {voice.Version} vs {serverVoiceIdx[voice.Id].Version}");
                            voice.IsOldVersion = voice.Version != serverVoiceIdx[voice.Id].Version;
                        }
                    }

                    if (voice.IsOldVersion)
                    {
                        // The file check runs on the stored entry, and only a positive result is
                        // copied to the current voice.
                        UpdateIsDownloaded(storedVoice);
                        if (storedVoice.IsDownloaded)
                            voice.IsDownloaded = storedVoice.IsDownloaded;
                    }
                }
                else
                {
                    storedVoices.Add(voice);
                    mergedVoices.Add(voice);
                    isStorageChanged = true;
                }
            }

            return isStorageChanged;
        }

        public async Task<bool> HasHebrewVoice()
        {
            // Relies on GetVoices, which is empty until IsActivated holds, so this is false before
            // the license key is saved.
            return await HasLanguage("he");
        }

        public async Task<bool> HasImprovedHebrewOcrVoice()
        {
            var crossPlatformVoices = await GetVoices(false);
            return crossPlatformVoices.Any(it => it.LanguageCode == "he" && it.IsImprovedHebrewOcr);
        }

        public bool DoesSupportPronunciationDictionary()
        {
            // Asks CryptlexManager.Instance directly rather than the Cryptlex property.
            return CryptlexManager.Instance.DoesSupportPronunciationDictionary();
        }

        private async Task<bool> HasLanguage(string languageCode)
        {
            var voices = await GetVoices(false);
            return voices.Where(it => it.LanguageCode == languageCode).Count() > 0;
        }

        /// <summary>
        /// Matches by Name rather than Id against the cached server list.
        /// </summary>
        public async Task<bool> IsVoiceLicensed(Voice voice)
        {
            var serverVoices = await GetCachedServerVoices();
            return serverVoices.Where(it => it.Name == voice.Name).Count() > 0;
        }

        /// <summary>
        /// Looks for {Id}.dat in VoiceFolder. DownloadedPath is set when the file exists and left
        /// as it was when it does not.
        /// </summary>
        private void UpdateIsDownloaded(Voice voice)
        {
            var localVoicePath = Path.Combine(VoiceFolder, $"{voice.Id}.dat");
            voice.IsDownloaded = File.Exists(localVoicePath);
            if (voice.IsDownloaded)
                voice.DownloadedPath = localVoicePath;
        }

        /// <summary>
        /// Returns an empty array when not activated. Otherwise it returns the cached array itself,
        /// so the IsDownloaded flags set here remain on the cached Voice objects for later callers.
        /// </summary>
        public async Task<Voice[]> GetVoices(bool cancelCurrentDownloads = true)
        {
            Voice[] voices = new Voice[0];
            if (IsActivated)
            {
                voices = await GetCachedServerVoices();
                var installedSapiVoiceIdx = VoiceRegistrator.GetInstalledAcapelaVoicesIds().ToDictionary(it => it);

                foreach (Voice voice in voices)
                {
                    // Voices of type VoiceType.Acapela count as downloaded when their ExternalId
                    // is among the installed ids VoiceRegistrator reports; other types are checked
                    // by their .dat file.
                    if (voice.VoiceType == VoiceType.Acapela)
                        voice.IsDownloaded = installedSapiVoiceIdx.ContainsKey(voice.ExternalId);
                    else
                        UpdateIsDownloaded(voice);
                }

                // Cancels queued and running downloads, then clears the flag at once so downloads
                // started later are not skipped; the token stays cancelled until
                // PerformDownloadVoice replaces it.
                if (cancelCurrentDownloads)
                {
                    CancelDownloadings();
                    _isDownloadCancelled = false;
                }
            }

            return voices;
        }

        public async Task WaitSampleDownloading()
        {
            await _sampleDownloading;
        }

        /// <summary>
        /// Creates VoiceFolder if needed and returns {voiceId}.mp3 inside it, whether or not that
        /// file exists.
        /// </summary>
        public string GetSampleFile(string voiceId)
        {
            if (!Directory.Exists(VoiceFolder))
            {
                Directory.CreateDirectory(VoiceFolder);
            }
            return Path.Combine(VoiceFolder, $"{voiceId}.mp3");
            
        }

        /// <summary>
        /// Raises the flag first, then aborts the queue and cancels the shared token under the lock
        /// so it cannot race with PerformDownloadVoice swapping the token source.
        /// </summary>
        public void CancelDownloadings()
        {
            _isDownloadCancelled = true;
            DownloadQueue.AbortDownloading();
            lock (_cancellationSync)
            {
                _cancellation.Cancel();
            }
        }

        /// <summary>
        /// Fetches only samples that are missing or zero-length. Each goes to a _tmp file and is
        /// moved into place afterwards, so an interrupted transfer never leaves a partial file
        /// under the sample name. A failure skips that voice, and cancellation stops the loop after
        /// the current voice.
        /// </summary>
        private async Task DownloadSamples(Voice[] voices)
        {
            var voicesForSamples = voices.Where(it => !string.IsNullOrWhiteSpace(it.SampleUrl));
            foreach (var voice in voicesForSamples)
            {
                var sampleFile = GetSampleFile(voice.Id);
                if (File.Exists(sampleFile) == false || new FileInfo(sampleFile).Length == 0)
                {
                    Log.LogInfo("Started sample downloading", $"{voice.Name} ({voice.Id})");
                    try
                    {
                        var tmpSampleFile = $"{sampleFile}_tmp";
                        if (File.Exists(tmpSampleFile))
                        {
                            File.Delete(tmpSampleFile);
                        }
                        await HttpHelper.DownloadFile(voice.SampleUrl, tmpSampleFile, _cancellation.Token);
                       
                        if (File.Exists(sampleFile))
                        {
                            File.Delete(sampleFile);
                        }

                        File.Move(tmpSampleFile, sampleFile);

                        Log.LogInfo("Sample downloading completed", sampleFile);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("Unable download sample", $"Voice: {voice.Id}, Sample url: {voice.SampleUrl}, error: {ex.Message}");
                     }
                }
                if (_isDownloadCancelled) break;
            }
        }

        /// <summary>
        /// Trims the key, activates a trial for HEBREW_TRIAL and otherwise transforms and activates
        /// the key. A connection failure is rethrown without reporting; any other exception becomes
        /// a generic error. Returns an empty string on success.
        /// </summary>
        public async Task<string> Activate(string key)
        {
            string error = string.Empty;
            try
            {
                key = key.Trim();

                if (key == HEBREW_TRIAL)
                {
                    error = Cryptlex.ActivateTrial();
                }
                else
                {
                    // Transform kfx key to cryptlex key if required
                    key = await TransformKey(key);

                    error = await PerformLicenseActivation(key);
                }
            }
            catch (ApiConnectionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("Unable activate license", $"Key: {MaskKeyForLog(key)}, error: {ex.Message}");
                error = "Unable to activate license";
            }

            if (string.IsNullOrWhiteSpace(error))
            {
                // The cache is cleared before post-activation setup so that voices are fetched for
                // the newly activated license.
                ResetCachedServerVoices();
                await ProcessSuccessActivation(key, false);
            }
            else
            {
                Log.LogError("LicenseManager2 -> Activate, completed", error);
                await Ixnotra.SendMessage(key, $"Unable to activate the license: {error}");
            }

            return error;
        }

        /// <summary>
        /// The license info and key are saved before anything else because IsActivated, and with it
        /// GetVoices and HasHebrewVoice, depends on a saved key. Offline activation requires the
        /// report zip path, which is stored in place of the key as license info.
        /// </summary>
        private async Task ProcessSuccessActivation(string key, bool isOffline, string offlineActivationPack = null)
        {
            if (isOffline && string.IsNullOrWhiteSpace(offlineActivationPack))
                throw new ArgumentException("We need offlineActivationPack for offline activation.");

            Log.LogInfo("LicenseManager2 -> Activate, license activated", null);
            var dataToSave = isOffline ? offlineActivationPack : key;
            SaveLicenseInfo(dataToSave);
            SaveLicenseKey(key);

            if (await HasHebrewVoice())
            {
                // AR and, with an improved Hebrew OCR voice, the OCR component are started only
                // for online activation.
                if (!isOffline)
                {
                    Infrastructure.LogManager.Instance.LogInfo("License activated. Trying to install AR.", null);
                    ArInstaller.StartInstallation();

                    if (await HasImprovedHebrewOcrVoice())
                    {
                        Infrastructure.LogManager.Instance.LogInfo("License activated. Trying to install Surya OCR.", null);
                        SuryaOcrManager.Instance.StartInstallation();
                    }
                }
            }
            else
            {
                Voice[] allVoices = await GetVoices(false);
                Infrastructure.LogManager.Instance.LogInfo("License activated. There is no hebrew voices.", $"Total voice count: {allVoices.Length}");
            }

            OnLicenseActivated();


            // The UI language follows the license: Hebrew when it has a Hebrew voice, English
            // otherwise.
            Localizer.CurrentLanguage = await HasHebrewVoice() ? "he" : "en";

            Log.LogInfo("LicenseManager2 -> Activate, getting voices", null);
            // Passing true cancels downloads that are still running before the voices are
            // registered.
            Voice[] voices = await GetVoices(true);
            Log.LogInfo("LicenseManager2 -> Activate, registering voices", $"Voice count: {voices.Length}");
            VoiceRegistrator.RegisterAllVoices(voices);
            Log.LogInfo("LicenseManager2 -> Activate, completed", null);


            // Save default voices
            await InitialSaveDefaultVoices();


            bool includedActivated = await ActivateIncludedVoices();
            Log.LogInfo("LicenseManager2 -> Activate, initial default voices", $"Smth was activated? {includedActivated}");
            

            // Auto-download runs only when it is enabled, no bundled Hebrew model was activated
            // and the license has voices.
            if (PerformAutoDownload && !includedActivated && voices.Length != 0)
            {
                int personalCount = voices.Count(it => it.IsPersonal);
                int commonCount = voices.Count(it => !it.IsPersonal);
                int downloadedPersonalCount = voices.Count(it => it.IsPersonal && it.IsDownloaded);
                if (personalCount > 0)
                {
                    Voice recommendedPersonal = voices.Where(it => it.IsPersonal && it.IsRecommended).FirstOrDefault();
                    // && binds tighter than ||, so a download starts when no personal voice is
                    // downloaded yet, or when a recommended personal voice exists and is missing.
                    if (downloadedPersonalCount == 0 || recommendedPersonal != null && recommendedPersonal.IsDownloaded == false)
                    {

                        // Only one personal voice is queued: the recommended one first, then the
                        // highest TotalDisplayOrder, then the most possible sentences, then the
                        // Name sorting last.
                        Voice voice = voices.Where(it => it.IsPersonal)
                                               .OrderByDescending(it => it.IsRecommended)
                                               .ThenByDescending(it => it.TotalDisplayOrder)
                                               .ThenByDescending(it => it.PossibleSentenceCount)
                                               .ThenByDescending(it => it.Name)
                                               .First();

                        Log.LogInfo("LicenseManager2 -> Activate, trying to download first voice", voice.Name);

                        DownloadQueue.StartDownload(voice);
                    }
                }
                else if (commonCount > 0)
                {
                    // For common voices, one voice is queued for each language that has none
                    // downloaded: with en already done and ru voices Y (order 2) and Z (order 1),
                    // only Z is queued.
                    foreach (IGrouping<string, Voice> languageGroup in voices.Where(it => !it.IsPersonal).GroupBy(it => it.LanguageCode))
                    {
                        if (languageGroup.Where(it => !it.IsPersonal && it.IsDownloaded).Count() == 0)
                        {
                            Voice firstVoice = languageGroup.OrderBy(it => it.TotalDisplayOrder).ThenByDescending(it => it.PossibleSentenceCount).ThenByDescending(it => it.Name).First();
                            Log.LogInfo("LicenseManager2 -> Activate, trying to download first voice", languageGroup.Key + ", voice: " + firstVoice.Name);

                            DownloadQueue.StartDownload(firstVoice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uploads cl.dat and returns the PurchasePage from the JSON reply; any failure, including
        /// a missing cl.dat, returns the fixed fallback link instead.
        /// </summary>
        public async Task<string> GetTmpPurchaseLink()
        {
            try
            {
                var ser = await HttpHelper.UploadFile("https://app.license-portal.example/LicenseManagerApi/ExpiryDate", CryptlexKeyDataFile);
                var response = SerializationHelper.DeserializeJson<ExpiryDateResponse>(ser);
                var res = response.PurchasePage;
                return res;
            }
            catch (Exception ex)
            {
                Log.LogError("LicensingManager -> GetTmpPurchaseLink failed", ex);
                return "https://app.license-portal.example/v3/UseVoice/SelectPlan";
            }
        }

        /// <summary>
        /// Clearing the stored IsPaid value makes the next IsPaid call ask Ixnotra again.
        /// </summary>
        public void SyncActivation()
        {
            Log.LogInfo("Sync activation started", null);
            Cryptlex.SyncActivation();
            SaveRegistryKey(REGISTRY_IS_PAID, string.Empty);

            Log.LogInfo("Sync activation started - done", null);
        }

        /// <summary>
        /// Voices are read before Cryptlex deactivation because GetVoices returns nothing once
        /// IsActivated is false; this call also cancels running downloads. If deactivation fails,
        /// the error is returned and nothing local is removed.
        /// </summary>
        public async Task<string> Deactivate()
        {
            var existingVoices = await GetVoices(true);

            string error = Cryptlex.Deactivate();
            if (!string.IsNullOrWhiteSpace(error))
            {
                Log.LogInfo("Deactivation failed", error);
                return error;
            }

            foreach (var voice in existingVoices)
            {
                // Only {Id}.dat files are removed. A delete failure is logged and the loop
                // continues with the next voice.
                var path = Path.Combine(VoiceFolder, $"{voice.Id}.dat");
                if (File.Exists(path) == true)
                {
                    try
                    {
                        File.Delete(path);
                        Log.LogError("Voice delete from disk", path);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("Unable to delete voice from disk", $"{path}, err: {ex.Message} {ex.StackTrace}");
                    }
                }
            }

            VoiceRegistrator.UnregisterAllVoices();
            ArInstaller.Uninstall();
            if (File.Exists(CurrentVoicesFile))
                File.Delete(CurrentVoicesFile);

            if (File.Exists(OfflineVoicesFile))
                File.Delete(OfflineVoicesFile);

            // Clearing both key values makes GetSavedLicenseKey return empty, which turns
            // IsActivated false.
            SaveRegistryKey("LAKeyB", string.Empty);
            SaveRegistryKey("LAKeyC", string.Empty);
            SaveRegistryKey(REGISTRY_IS_PAID, string.Empty);
            OnLicenseDeactivated();

            ResetCachedServerVoices();
            if (File.Exists(CryptlexKeyDataFile))
                File.Delete(CryptlexKeyDataFile);

            if (File.Exists(CryptlexAppDataFile))
                File.Delete(CryptlexAppDataFile);

            return error;
        }

        /// <summary>
        /// A cached registry value such as "true~&lt;guid&gt;" is cut at '~', so only "true" means
        /// paid without a network call. Any other value asks Ixnotra, treats a null answer as paid
        /// and caches the result. When not activated, "false" is cached and false returned.
        /// </summary>
        public async Task<bool> IsPaid()
        {
            bool isPaid = false;

            if (this.IsActivated && !string.IsNullOrWhiteSpace(GetSavedLicenseKey()))
            {
                var reg = GetRegistryValue(REGISTRY_IS_PAID);
                if (!string.IsNullOrWhiteSpace(reg))
                    reg = reg.Split('~').First().ToLower();

                if (reg == "true")
                {
                    isPaid = true;
                }
                else
                {
                    string key = GetSavedLicenseKey();
                    isPaid = (await Ixnotra.IsPaidLicense(key)) ?? true;
                    SaveRegistryKey(REGISTRY_IS_PAID, $"{isPaid.ToString().ToLower()}~{Guid.NewGuid()}");
                }
            }
            else
            {
                SaveRegistryKey(REGISTRY_IS_PAID, $"false~{Guid.NewGuid()}");
            }

            return isPaid;
        }

        public string GetMaskedCurrentKey()
        {
            return HideCryptlexKey(GetSavedLicenseKey());
        }

        /// <summary>
        /// Keeps the first and last dash-separated groups: "AAAA-BBBB-CCCC-DDDD-EEEE" becomes
        /// "AAAA-******-******-******-EEEE", while the trial word is returned unchanged.
        /// </summary>
        private string HideCryptlexKey(string key)
        {
            if (key == HEBREW_TRIAL)
                return key;

            string[] parts = key.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);

            return $"{parts[0]}-******-******-******-{parts[parts.Length - 1]}";
        }

        /// <summary>
        /// Keeps the first six characters for logs: "ABCDEFGHIJ" becomes "ABCDEF******", and a key
        /// of six or fewer characters becomes just "******".
        /// </summary>
        private static string MaskKeyForLog(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 6)
                return "******";

            return key.Substring(0, 6) + "******";
        }

        /// <summary>
        /// LAKeyC holds the key itself and wins when present. Otherwise LAKeyB is used, which for
        /// offline activation holds the report zip path. Returns an empty string when neither is
        /// set.
        /// </summary>
        public string GetSavedLicenseKey()
        {
            string lakeyc = GetRegistryValue("LAKeyC");
            string lakey = string.IsNullOrWhiteSpace(lakeyc) ? GetRegistryValue("LAKeyB") : lakeyc;
            if (lakey == HEBREW_TRIAL_CODE)
                lakey = HEBREW_TRIAL;

            return lakey;
        }

        /// <summary>
        /// Reads from the 64-bit registry view: Base64 decode, then XOR with the encryption key,
        /// then ASCII. A missing subkey or value gives an empty string.
        /// </summary>
        private string GetRegistryValue(string keyValue)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey regKey = baseKey.OpenSubKey(Product.RegistryKey, RegistryKeyPermissionCheck.ReadSubTree);

            string licenseKey = string.Empty;
            if (regKey != null)
            {
                string lsValue = regKey.GetValue(keyValue, String.Empty).ToString();
                if (!string.IsNullOrEmpty(lsValue))
                {
                    licenseKey = Encoding.ASCII.GetString(XorString(Convert.FromBase64String(lsValue), LicenseKeyEncryptionKey));
                }
            }

            return licenseKey;
        }

        public void SaveLicenseInfo(string licenseInfo)
        {
            SaveRegistryKey("LAKeyB", licenseInfo);
        }

        /// <summary>
        /// The trial word is swapped for its code because the ASCII encoding in SaveRegistryKey
        /// cannot store Hebrew letters.
        /// </summary>
        public void SaveLicenseKey(string licenseKey)
        {
            if (licenseKey == HEBREW_TRIAL)
                licenseKey = HEBREW_TRIAL_CODE;

            SaveRegistryKey("LAKeyC", licenseKey);
        }

        /// <summary>
        /// Empty or whitespace values are written as an empty string, which GetRegistryValue reads
        /// back as empty; the subkey is created when missing. Errors, for example a lack of write
        /// access to HKLM, are only logged, so callers cannot tell whether the write happened.
        /// </summary>
        private void SaveRegistryKey(string keyValue, string value)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey lsKey = null;

                try
                {
                    lsKey = baseKey.OpenSubKey(Product.RegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (lsKey == null)
                        lsKey = baseKey.CreateSubKey(Product.RegistryKey);

                    string encryptedValue = string.IsNullOrWhiteSpace(value) ? string.Empty : Convert.ToBase64String(XorString(Encoding.ASCII.GetBytes(value), LicenseKeyEncryptionKey));

                    lsKey.SetValue(keyValue, encryptedValue);
                }
                finally
                {
                    if (lsKey != null)
                        lsKey.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.LogError("SaveRegistryKey problem", $"Key: {keyValue}, err: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// XOR is its own inverse, so the same call encodes and decodes. The key repeats
        /// cyclically: with a 31-character key, byte 31 is combined with key[0].
        /// </summary>
        private byte[] XorString(byte[] input, string key)
        {
            var result = new byte[input.Length];

            for (int i = 0; i < input.Length; i++)
                result[i] = (byte)(input[i] ^ key[i % key.Length]);

            return result;
        }


        private void OnLicenseActivated()
        {
            LicenseActivated?.Invoke(this, EventArgs.Empty);
        }

        private void OnLicenseDeactivated()
        {
            LicenseDeactivate?.Invoke(this, EventArgs.Empty);
        }

        private void OnVoiceDeleted()
        {
            VoiceDeleted?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Removes the voice file, falling back to {Id}.dat when no path is recorded, then
        /// re-registers every voice so registrations match the files on disk. Errors are logged,
        /// not thrown.
        /// </summary>
        public async Task DeleteVoice(Voice voice)
        {
            Log.LogInfo("LicenseManager -> DeleteVoice", voice.Name);
            try
            {
                if (string.IsNullOrWhiteSpace(voice.DownloadedPath))
                    voice.DownloadedPath = Path.Combine(VoiceFolder, $"{voice.Id}.dat");

                if (!string.IsNullOrWhiteSpace(voice.DownloadedPath) && File.Exists(voice.DownloadedPath))
                    File.Delete(voice.DownloadedPath);

                voice.DownloadedPath = string.Empty;
                voice.IsDownloaded = false;

                Voice[] allVoices = await GetVoices(false);
                VoiceRegistrator.RegisterAllVoices(allVoices);
                OnVoiceDeleted();
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to delete voice", $"Downloaded path: {voice.DownloadedPath}, error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Removes the bundled Hebrew model for the voice if present, logging either outcome.
        /// </summary>
        private void TryDeleteFromIncludedFolder(Voice voice)
        {
            string includedPath = Path.Combine(HebrewIncludedModelsFolder, $"{voice.Id}.dat");
            if (File.Exists(includedPath))
            {
                File.Delete(includedPath);
                Log.LogInfo("Model is removed from included folder", includedPath);
            }
            else
            {
                Log.LogInfo("Model is NOT removed from included folder", includedPath);
            }
        }

        /// <summary>
        /// Copies the bundled Hebrew model {Id}.dat to targetFile, overwriting it; returns false
        /// when the bundle folder or that file is missing.
        /// </summary>
        private bool TryGetFromIncludedFolder(Voice voice, string targetFile)
        {
            Log.LogInfo("Trying to get file from included folder", $"{HebrewIncludedModelsFolder}, VoiceId: {voice.Id}");
            bool done = false;
            if (!Directory.Exists(HebrewIncludedModelsFolder))
            {
                Log.LogInfo("Directory doesn't exist. Skipping", HebrewIncludedModelsFolder);
                return done;
            }

            string includedPath = Path.Combine(HebrewIncludedModelsFolder, $"{voice.Id}.dat");
            if (File.Exists(includedPath))
            {
                Log.LogInfo("Copying from include folder", $"{includedPath} -> {targetFile}");
                File.Copy(includedPath, targetFile, true);
                done = true;
            }
            else
            {
                Log.LogInfo("File not found. Skipping", includedPath);
            }

            return done;
        }

        /// <summary>
        /// Goes through Hebrew voices that are neither downloaded nor of type VoiceType.Acapela and
        /// installs any that have a bundled model, with no download. Returns true if at least one
        /// was installed; GetExistingVoices also updates voice.json on the way.
        /// </summary>
        public async Task<bool> ActivateIncludedVoices()
        {
            bool smthWasActivated = false;
            var existingVoices = await GetExistingVoices();

            if (!Directory.Exists(VoiceFolder))
                Directory.CreateDirectory(VoiceFolder);

            foreach (Voice voice in existingVoices.Where(it => it.LanguageCode == "he" && !it.IsDownloaded && it.VoiceType != VoiceType.Acapela))
            {
                string targetFile = Path.Combine(VoiceFolder, $"{voice.Id}.dat");
                if (TryGetFromIncludedFolder(voice, targetFile))
                {
                    await RegisterExistingVoice(voice, targetFile);
                    smthWasActivated = true;
                }
            }

            return smthWasActivated;
        }

        /// <summary>
        /// Reports Installing and then Percent100 to the queue around the installation steps. The
        /// file is made readable, the voice registered and voice.json updated before the voice is
        /// flagged as downloaded.
        /// </summary>
        private async Task RegisterExistingVoice(Voice voice, string targetFile)
        {
            Log.LogInfo("Registration already existing file", targetFile);
            DownloadQueue.OnVoiceDownloadProgress(voice.Id, DownloadProgressStep.Installing, 100, 0);
            MakeFilePubliclyReadable(targetFile);
            VoiceRegistrator.RegisterVoice(voice);
            await SaveVoiceToLocalStorage(voice);
            DownloadQueue.OnVoiceDownloadProgress(voice.Id, DownloadProgressStep.Percent100, 100, 0);
            Log.LogInfo("Registration already existing file - done", targetFile);
            voice.IsDownloaded = true;
        }

        public async Task<bool> PerformDownloadVoice(Voice voice)
        {
            bool installed = false;
            Log.LogInfo("Voice downloading started", voice.Name);
            // A token source cancelled by an earlier CancelDownloadings is replaced, so an old
            // cancellation does not abort this new download.
            lock (_cancellationSync)
            {
                if (_cancellation.IsCancellationRequested)
                {
                    if (_cancellation != null)
                        _cancellation.Dispose();


                    _cancellation = new CancellationTokenSource();
                }
            }

            if (!Directory.Exists(VoiceFolder))
                Directory.CreateDirectory(VoiceFolder);

            try
            {
                var targetFile = Path.Combine(VoiceFolder, $"{voice.Id}.dat");
                // A bundled model is tried first so a Hebrew voice can install without a download.
                if (voice.VoiceType != VoiceType.Acapela && !File.Exists(targetFile))
                    TryGetFromIncludedFolder(voice, targetFile);

                // Old versions lose their existing file so that a new one is downloaded; this also
                // covers a file just copied from the bundle.
                if (voice.IsOldVersion)
                {
                    if (File.Exists(targetFile))
                    {
                        Log.LogInfo("Removing existing voice", $"Voice: {voice.Name} v{voice.Version}, file: {targetFile}");
                        File.Delete(targetFile);
                    }
                }

                if (voice.VoiceType != VoiceType.Acapela && File.Exists(targetFile))
                {
                    installed = await TryInstallStep(voice, () => RegisterExistingVoice(voice, targetFile)); 
                }
                else
                {
                    // Voices of type VoiceType.Acapela arrive as an installer .exe. Other voices
                    // go to a .partial file with the version in its name, so a partial file from
                    // another version is never resumed.
                    var tmpFile = voice.VoiceType == VoiceType.Acapela
                        ? Path.Combine(VoiceFolder, $"{voice.Id}.exe")
                        : Path.Combine(VoiceFolder, $"{voice.Id}.v{voice.Version}.partial");
                    await PerformDownloadInvoke(voice, tmpFile);
                    Log.LogInfo("Voice downloading completed", tmpFile);

                    // A download finished after CancelDownloadings is not installed.
                    if (!_isDownloadCancelled)
                    {
                        installed = await TryInstallStep(voice, () => InstallDownloadedVoice(voice, tmpFile, targetFile));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Log.LogInfo("Model downloading cancelled", "Url: " + voice.StorageUrl);
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to download model", "Url: " + voice.StorageUrl + ", error: " + ExceptionHelper.GetDetails(ex));
                DownloadQueue.OnVoiceDownloadFailed(voice.Id, "Unable to download model", VoiceDownloadPhase.Download);
            }

            return installed;
        }

        /// <summary>
        /// Turns any installation exception into a logged Install-phase failure on the queue and a
        /// false result.
        /// </summary>
        private async Task<bool> TryInstallStep(Voice voice, Func<Task> installStep)
        {
            try
            {
                await installStep();
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to install voice", $"Voice: {voice.Name} ({voice.Id}), error: {ExceptionHelper.GetDetails(ex)}");
                DownloadQueue.OnVoiceDownloadFailed(voice.Id, "Unable to install voice", VoiceDownloadPhase.Install);
                return false;
            }
        }

        /// <summary>
        /// Stops the first running process named UpdateService before installing. An installer .exe
        /// runs with /S and is then deleted. A model file replaces the target and is registered,
        /// recorded in voice.json and tested in the background. Both paths end with a Percent100
        /// report.
        /// </summary>
        private async Task InstallDownloadedVoice(Voice voice, string tmpFile, string targetFile)
        {
            Process currentUpdateService = Process.GetProcessesByName("UpdateService").FirstOrDefault();
            if (currentUpdateService != null)
            {
                currentUpdateService.Kill();
            }

            if (voice.VoiceType == VoiceType.Acapela)
            {
                using Process innoInstaller = Process.Start(tmpFile, "/S");
                await innoInstaller.WaitForExitAsync();
                ResumableDownloader.DeletePartial(tmpFile);
            }
            else
            {
                if (File.Exists(targetFile))
                    File.Delete(targetFile);

                File.Move(tmpFile, targetFile);
                ResumableDownloader.CleanUp(tmpFile);
                MakeFilePubliclyReadable(targetFile);

                Log.LogInfo("LicensingManager -> RegisterVoice", voice.Name ?? "");
                VoiceRegistrator.RegisterVoice(voice);

                UpdateIsDownloaded(voice);
                await SaveVoiceToLocalStorage(voice);

                // Quick check is the voice works
                _ = Task.Run(async () => await TestJustInstalledVoice(voice.NameForSapi));
            }

            DownloadQueue.OnVoiceDownloadProgress(voice.Id, DownloadProgressStep.Percent100, 100, 0);
        }

        /// <summary>
        /// DownloadIsInProgress stays true for the whole transfer, retries included. The loop ends
        /// on success, and any exception that no filter accepts leaves the loop and reaches the
        /// caller.
        /// </summary>
        private async Task PerformDownloadInvoke(Voice voice, string tmpFile)
        {
            DownloadIsInProgress = true;
            try
            {
                // Every request carries ext=win, including the URL obtained after a refresh.
                string storageUrl = HttpHelper.AddQueryParamToUrl(voice.StorageUrl, "ext", "win");
                var reportProgress = CreateProgressReporter(voice);

                bool urlRefreshed = false;
                int attempt = 0;
                bool completed = false;

                while (!completed)
                {
                    attempt++;
                    try
                    {
                        await ResumableDownloader.DownloadAsync(storageUrl, tmpFile, Log, reportProgress, _cancellation.Token);
                        completed = true;
                    }
                    catch (OperationCanceledException) when (_cancellation.Token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex) when (IsExpiredLink(ex) && !urlRefreshed)
                    {
                        // The storage link was rejected: fetch the fresh URL from the voice list and keep going.
                        Log.LogInfo("Voice downloading - storage link rejected, refreshing it from the voice list", $"Attempt {attempt}: {ex.Message}");
                        urlRefreshed = true;
                        storageUrl = HttpHelper.AddQueryParamToUrl(await RefreshStorageUrl(voice), "ext", "win");
                    }
                    catch (Exception ex) when (attempt < 5 && (ex is IOException || ExceptionHelper.IsConnectionProblem(ex)))
                    {
                        Log.LogError($"Voice downloading problem (attempt {attempt} of {5}), will continue from the same place", ex.Message);
                        await Task.Delay(TimeSpan.FromSeconds(10), _cancellation.Token);
                    }
                }
            }
            finally
            {
                DownloadIsInProgress = false;
            }
        }

        /// <summary>
        /// A 403 or a 404 from the storage request is treated as an expired link.
        /// </summary>
        private static bool IsExpiredLink(Exception ex)
        {
            return ex is HttpRequestException httpEx &&
                   (httpEx.StatusCode == HttpStatusCode.Forbidden || httpEx.StatusCode == HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Fetches the list again and takes the voice's current StorageUrl, also storing it on the
        /// voice. If the voice is gone, the InvalidOperationException ends the download as a
        /// failure.
        /// </summary>
        private async Task<string> RefreshStorageUrl(Voice voice)
        {
            ResetCachedServerVoices();

            Voice fresh = (await GetCachedServerVoices()).FirstOrDefault(it => it.Id == voice.Id);
            if (fresh == null || string.IsNullOrWhiteSpace(fresh.StorageUrl))
                throw new InvalidOperationException($"Voice [{voice.Name}] is not in the license anymore");

            voice.StorageUrl = fresh.StorageUrl;
            return fresh.StorageUrl;
        }

        /// <summary>
        /// Returns a callback whose closure keeps the last reported percent and the next step
        /// threshold for this voice.
        /// </summary>
        private Action<long, long> CreateProgressReporter(Voice voice)
        {
            int prevDownloadPercent = -1;
            DownloadProgressStep nextStep = DownloadProgressStep.Percent12;
            return (bytesReceived, totalBytes) =>
            {
                // Integer percent: 50 of 200 bytes gives 25; an unknown total of 0 reports 0.
                int downloadProgress = totalBytes > 0 ? (int)((bytesReceived * 100) / totalBytes) : 0;
                if (prevDownloadPercent != downloadProgress)
                {
                    prevDownloadPercent = downloadProgress;
                    int capturedProgress = downloadProgress;
                    long capturedBytes = bytesReceived;
                    // Percent100 is never shown while downloading; the last step displayed is
                    // Percent87, and once 100% is reached the report switches to Installing.
                    DownloadProgressStep displayStep = nextStep == DownloadProgressStep.Percent100 ? DownloadProgressStep.Percent87 : nextStep;
                    // Each changed percent is reported on its own Task.Run so the downloader is
                    // not held up by logging or the queue callback.
                    Task.Run(() =>
                    {
                        Log.LogInfo("Voice downloading progress", $"{voice.StorageUrl} - {capturedBytes} bytes ({capturedProgress}%), step: {displayStep}");
                        if (capturedProgress >= 100)
                        {
                            displayStep = DownloadProgressStep.Installing;
                            Log.LogInfo("Voice downloading progress - downloaded, installing", voice.StorageUrl);
                        }
                        DownloadQueue.OnVoiceDownloadProgress(voice.Id, displayStep, capturedProgress, totalBytes);
                    });
                }

                // The step advances when the percent reaches the step's underlying integer value
                // and stops at Percent100.
                if (downloadProgress >= (int)nextStep && nextStep != DownloadProgressStep.Percent100)
                {
                    nextStep = GetNextStep(nextStep);
                }
            };
        }

        /// <summary>
        /// A failed test is repeated once after 20 seconds; if it still fails, Ixnotra.SendMessage
        /// reports it along with the executing assembly version.
        /// </summary>
        private async Task TestJustInstalledVoice(string voiceNameForSapi)
        {
            var err = PerformVoiceTest(voiceNameForSapi);
            if (!string.IsNullOrWhiteSpace(err))
            {
                await Task.Delay(20 * 1000);
                err = PerformVoiceTest(voiceNameForSapi);
            }

            if (!string.IsNullOrWhiteSpace(err))
            {
                var currentLmVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                await Ixnotra.SendMessage(GetSavedLicenseKey(), $"Unable to check the voice [{voiceNameForSapi}],<br>LM version: {currentLmVersion}<br> error: {err}");
            }
        }

        /// <summary>
        /// Runs the test executable with the voice name as one quoted argument, with quotes removed
        /// from the name first. Exit codes 0 and -4 count as success, and any other code becomes
        /// the error text.
        /// </summary>
        private string PerformVoiceTest(string voiceNameForSapi)
        {
            var err = string.Empty;
            Log.LogInfo("TestJustInstalledVoice", voiceNameForSapi);
            string safeVoiceName = voiceNameForSapi?.Replace("\"", string.Empty);
            int exitCode = ConsoleHelper.CallCmdForExitCode(Path.Combine(ConsoleHelper.RootFolder, ConsoleHelper.BINARIES_FOLDER, "LicenseManager2.VoiceTest.exe"), new[] { $"\"{safeVoiceName}\"" });
            if (exitCode == 0)
            {
                Log.LogInfo("Voice is ok", voiceNameForSapi);
            }
            else if (exitCode == -4)
            {
                // Voice works, only the test audio could not be saved.
                Log.LogError("Voice is ok, but the test audio could not be saved", voiceNameForSapi);
            }
            else
            {
                Log.LogError("Voice test failed", $"Exit code: {exitCode}");
                err = $"Exit code: {exitCode}";
            }

            return err;
        }

        /// <summary>
        /// Replaces any entry with the same Name and creates voice.json if it is missing. It waits
        /// on _currentVoicesFileSync, so callers must not already hold it.
        /// </summary>
        private async Task SaveVoiceToLocalStorage(Voice voice)
        {
            await _currentVoicesFileSync.WaitAsync();
            try
            {
                var list = new List<Voice>();
                if (File.Exists(CurrentVoicesFile))
                {
                    string existingDataJson = File.ReadAllText(CurrentVoicesFile, Encoding.UTF8);
                    list.AddRange(SerializationHelper.DeserializeJson<Voice[]>(existingDataJson));
                }

                list.RemoveAll(it => it.Name == voice.Name);
                list.Add(voice);

                await File.WriteAllTextAsync(CurrentVoicesFile,
                               contents: SerializationHelper.SerializeJson(list.ToArray()),
                               encoding: Encoding.UTF8);
            }
            finally
            {
                _currentVoicesFileSync.Release();
            }
        }

        /// <summary>
        /// Adds an Allow rule giving the Everyone SID read rights, with container and object
        /// inheritance, to the given path.
        /// </summary>
        private void MakeFilePubliclyReadable(string path)
        {
            var dInfo = new DirectoryInfo(path);
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(
                new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.Read, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.NoPropagateInherit,
                    AccessControlType.Allow)
            );
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Advances through the steps in order; Percent87 and any other value lead to Percent100,
        /// which ends the advance in CreateProgressReporter.
        /// </summary>
        private DownloadProgressStep GetNextStep(DownloadProgressStep currentStep)
        {
            switch (currentStep)
            {
                case DownloadProgressStep.Percent12: return DownloadProgressStep.Percent25;
                case DownloadProgressStep.Percent25: return DownloadProgressStep.Percent37;
                case DownloadProgressStep.Percent37: return DownloadProgressStep.Percent50;
                case DownloadProgressStep.Percent50: return DownloadProgressStep.Percent62;
                case DownloadProgressStep.Percent62: return DownloadProgressStep.Percent75;
                case DownloadProgressStep.Percent75: return DownloadProgressStep.Percent87;
                case DownloadProgressStep.Percent87: return DownloadProgressStep.Percent100;
                default: return DownloadProgressStep.Percent100;
            }
        }

        /// <summary>
        /// Regex.Match is not anchored, so any run of 7 to 10 digits anywhere in the key sends it
        /// for remote lookup: "1234567" is looked up, while keys with shorter digit runs are
        /// returned trimmed.
        /// </summary>
        public async Task<string> TransformKey(string sourceKey)
        {
            sourceKey = sourceKey.Trim();
            if (Regex.Match(sourceKey, "[0-9]{7,10}").Success)
                return await GetCryptlexKeyFromKfx(sourceKey);

            return sourceKey;
        }

        /// <summary>
        /// Returns the response body as the new key, without checking it.
        /// </summary>
        private async Task<string> GetCryptlexKeyFromKfx(string sourceKey)
        {
            var response = await HttpHelper.GetStringSecured("https://app.activation-portal.example/License/Api/Activation/" + sourceKey, "YOUR_ACTIVATION_API_TOKEN");
            return response;
        }

        /// <summary>
        /// Reads the default value of the registry key as an install folder and runs every
        /// uninstall*.exe in its sibling packages folder, waiting up to 10 seconds for each. Errors
        /// are logged and rethrown.
        /// </summary>
        public void Uninstallation()
        {
            LogManager.SystemLog("LM unistallation started");try
            {
                using RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\VoiceSMS\Sivan2");
                if (regKey != null)  
                {                  
                    if (regKey.GetValue(string.Empty) is string installedLocation && !string.IsNullOrEmpty(installedLocation) && Directory.Exists(installedLocation))
                    {
                        string packagesFolder = Path.Combine(new DirectoryInfo(installedLocation).Parent.FullName, "packages");
                        if (Directory.Exists(packagesFolder))
                        {
                            foreach (string uninstallFile in Directory.GetFiles(packagesFolder,"uninstall*.exe"))
                            {
                                LogManager.SystemLog("Removing " + uninstallFile);
                                Process.Start(uninstallFile).WaitForExit(10000);
                                LogManager.SystemLog("Removed " + uninstallFile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.SystemLog("Unable to uninstall LM. Error: " + ex.Message + " " + ex.StackTrace);
                throw;
            }
            LogManager.SystemLog("LM unistallation done");
        }

        /// <summary>
        /// Combines the existing cloud voices with enabled installed speech voices that have a
        /// language code and a name not already present. It then takes the saved default for en,
        /// ru, ar and he from the config file, matching by UniqueName.
        /// </summary>
        public async Task<DefaultVoices> GetDefaultVoices()
        {
            var result = new DefaultVoices();

            var serverVoices = await GetExistingVoices();

            var allVoices = serverVoices.ToList();
            using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
            var acapelaVoices = synth.GetInstalledVoices()
                                                                               .Where(it => it.Enabled)
                                                                               .Select(it => new Voice(it))
                                                                               .Where(it => !String.IsNullOrEmpty(it.LanguageCode))// System voices
                                                                               .Where(it => allVoices.Where(it2 => it2.Name == it.Name).Count() == 0) // Only not in cloud
                                                                               .ToList();
            allVoices.AddRange(acapelaVoices);

            IniFile ini = new IniFile(ConfigFileName);

            result.AllVoices = allVoices;
            result.English = GetConfigVoice(allVoices, ini, "en");
            result.Russian = GetConfigVoice(allVoices, ini, "ru");
            result.Arabic = GetConfigVoice(allVoices, ini, "ar");
            result.Hebrew = GetConfigVoice(allVoices, ini, "he");

            return result;
        }

        private Voice GetConfigVoice(IEnumerable<Voice> voices, IniFile ini, string languageCode)
        {
            // Reads key lang-{code} in the default-voices section; no match, including an empty
            // saved value, gives null.
            return voices.Where(it => it.UniqueName == ini.Read($"lang-{languageCode}", INI_DEFAULT_VOICES)).FirstOrDefault();
        }

        /// <summary>
        /// Reads the current defaults and writes their DefaultXxx properties back to the config
        /// file.
        /// </summary>
        private async Task InitialSaveDefaultVoices()
        {
            var voices = await GetDefaultVoices();
            SaveDefaultVoices(voices);
        }

        public void SaveDefaultVoices(DefaultVoices voices)
        {
            IniFile ini = new IniFile(ConfigFileName);
            WriteConfigVoice(ini, "ar", voices.DefaultArabic);
            WriteConfigVoice(ini, "en", voices.DefaultEnglish);
            WriteConfigVoice(ini, "ru", voices.DefaultRussian);
            WriteConfigVoice(ini, "he", voices.DefaultHebrew);
        }

        private void WriteConfigVoice(IniFile ini, string languageCode, Voice voice)
        {
            // A null voice is written as an empty value.
            ini.Write($"lang-{languageCode}", voice == null ? String.Empty : voice.UniqueName, INI_DEFAULT_VOICES);
        }

        /// <summary>
        /// Ignores the key and returns the offline voice file's contents, or an empty array when
        /// the file is absent.
        /// </summary>
        Task<Voice[]> IVoicesApi.GetVoices(string cryptlexKey)
        {
            var result = new Voice[0];

            if (File.Exists(OfflineVoicesFile))
            {
                string existingDataJson = File.ReadAllText(OfflineVoicesFile, Encoding.UTF8);
                result = SerializationHelper.DeserializeJson<Voice[]>(existingDataJson);
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// If a key is saved but Cryptlex reports no activation, activates again with the saved
        /// key, skipping TransformKey and the post-activation setup. An activation error deletes
        /// voice.json and the offline list, while a connection failure leaves them in place.
        /// </summary>
        public async Task TryRestoreLicense()
        {
            string lakey = GetSavedLicenseKey();
            if (!string.IsNullOrWhiteSpace(lakey))
            {
                bool isActive = Cryptlex.IsLicenseActivated(out _);

                if (!isActive)
                {
                    Log.LogInfo("There is CL key but license is not activated. Activating", MaskKeyForLog(lakey));
                    try
                    {
                        var error = await PerformLicenseActivation(lakey);
                        Log.LogInfo($"Auto - Activation ", $"Error = [{error}]");

                        if (!string.IsNullOrWhiteSpace(error))
                            CleanupStoredVoicesInfo();
                    }
                    catch (ApiConnectionException aex)
                    {
                        Log.LogError("Auto - Activation skipped, no connection", aex.Message);
                    }
                }
            }
            else
            {
                Log.LogInfo("TryRestoreLicense - no saved license key.", null);
            }
        }

        /// <summary>
        /// Runs in the background without being awaited: fetches clapp.dat only when it is missing
        /// and the license is activated, and logs any error.
        /// </summary>
        public void UpdatingArLicenseIfNeeded()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!File.Exists(CryptlexAppDataFile))
                    {
                        if (IsActivated == true)
                        {
                            var lsKey = GetSavedLicenseKey();
                            var appDataFile = await Ixnotra.GetEncryptedAppKeyData(lsKey);
                            File.WriteAllBytes(CryptlexAppDataFile, appDataFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Unable to download clapp.dat file.", ex);
                }
            });
        }

        /// <summary>
        /// Unless offline activation is allowed, both encrypted blobs are fetched before
        /// Cryptlex.Activate; if fetching fails, an ApiConnectionException is thrown and activation
        /// does not run. Returns the Cryptlex error text, empty on success.
        /// </summary>
        public async Task<string> PerformLicenseActivation(string licenseKey)
        {
            byte[] encryptedData = null;
            byte[] encryptedAppData = null;

            if (!OfflineActivationAllowed)
            {
                try
                {
                    // Get CL dat file & CLApp data
                    encryptedData = await Ixnotra.GetEncryptedKeyData(licenseKey);
                    encryptedAppData = await Ixnotra.GetEncryptedAppKeyData(licenseKey);
                }
                catch (Exception ex)
                {
                    Log.LogError("Unable to get encrypted dat file. Activation is not performed.", $"Key: {MaskKeyForLog(licenseKey)}, err: {ex.Message} {ex.StackTrace}");
                    throw new ApiConnectionException("Unable to get license data", ex);
                }
            }

            string error = Cryptlex.Activate(licenseKey);
            if (string.IsNullOrWhiteSpace(error))
            {
                // Both files are written only when both blobs were fetched, so they are always
                // written as a pair.
                if (encryptedData != null && encryptedAppData != null)
                {
                    File.WriteAllBytes(CryptlexKeyDataFile, encryptedData);
                    File.WriteAllBytes(CryptlexAppDataFile, encryptedAppData);
                }
            }
            else
            {
                // After a failed activation, stale key data files are removed so nothing keeps
                // using data from an earlier license.
                if (File.Exists(CryptlexKeyDataFile))
                {
                    File.Delete(CryptlexKeyDataFile);
                    Log.LogInfo("Removed CL dat file", CryptlexKeyDataFile);
                }

                if (File.Exists(CryptlexAppDataFile))
                {
                    File.Delete(CryptlexAppDataFile);
                    Log.LogInfo("Removed CL dat file (2)", CryptlexAppDataFile);
                }
            }

            return error;
        }

        /// <summary>
        /// Deletes voice.json and the offline voice list if present, so the next run rebuilds them
        /// from a fresh server fetch.
        /// </summary>
        private void CleanupStoredVoicesInfo()
        {
            if (File.Exists(CurrentVoicesFile))
            {
                Log.LogInfo("CleanupStoredVoicesInfo -> CurrentVoicesFile (delete)", CurrentVoicesFile);
                File.Delete(CurrentVoicesFile);
            }

            if (File.Exists(OfflineVoicesFile))
            {
                Log.LogInfo("CleanupStoredVoicesInfo -> OfflineVoicesFile (delete)", OfflineVoicesFile);
                File.Delete(OfflineVoicesFile);
            }
        }
    }
}
