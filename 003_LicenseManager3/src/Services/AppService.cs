/*
 * Exposes licensing, update, voice and download state to the UI as plain results, wrapping calls
 * to the singleton managers. Subscription status and renewal options come from a chain: activation
 * and expiry checks, then a paid check, then a renewal action chosen by user type. Voice downloads
 * are tracked in a shared dictionary keyed by voice Id, guarded by one lock. The dictionary maps
 * each Id to the UI model and callback that the download manager's events should update. A
 * reopened view can call ReattachDownload to swap in its new model while a download is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Entities.Updater;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using LicenseManager3.Models;

namespace LicenseManager3.Services
{
    /// <summary>
    /// UI-független köztes réteg: a HTTP/Manager REST-szerű hívásokat adja át a UI-nak.
    /// </summary>
    public static class AppService
    {
        private const string LORDAZO_PAYMENT_URL = "https://app.example/v2/Payment";

        /// <summary>
        /// True while at least one DownloadVoice call has not yet finished; the count is read under
        /// the same lock that guards every change to the dictionary.
        /// </summary>
        public static bool HasActiveDownloads
        {
            get
            {
                lock (_downloadsSync)
                {
                    return _activeDownloads.Count > 0;
                }
            }
        }

        /// <summary>
        /// Short-circuits in this order, so the later managers are not queried once an earlier one
        /// reports a running download.
        /// </summary>
        public static bool IsAnyInstallationInProgress =>
            HasActiveDownloads
            || VoiceDownloadManager.Instance.IsDownloading
            || LicensingManager.Instance.DownloadIsInProgress
            || ArManager.Instance.IsDownloadInProgress()
            || SuryaOcrManager.Instance.IsDownloadInProgress();

        public static async Task<UpdateInfo> CheckForUpdates()
        {
            AppVersion[] newVersions = await UpdateManager.Instance.GetNewVersions();

            // HasUpdate is true exactly when at least one newer version came back; an empty array
            // gives false with an empty Packages array.
            return new UpdateInfo { HasUpdate = newVersions.Length > 0, Packages = newVersions };
        }

        public static async Task<SubscriptionInfo> GetSubscription()
        {
            var info = new SubscriptionInfo
            {
                Expiry = LicensingManager.Instance.ExpirationDate,
            };

            // Not activated or expired both count as Expired; only an activated, unexpired license
            // reaches the paid check.
            if (!LicensingManager.Instance.IsActivated || LicensingManager.Instance.IsExpired)
            {
                info.Status = SubscriptionStatus.Expired;

                bool? ixnotraPaid = await IxnotraManager.Instance.IsPaidLicense(LicensingManager.Instance.GetSavedLicenseKey());

                // Any non-null answer, true or false, allows prolongation; only null disables it.
                info.IsIxnotraProlongationAllowed = ixnotraPaid != null;
            }
            else
            {
                // On the Trial path IsIxnotraProlongationAllowed is never set here, so
                // FillRenewAction sees the value SubscriptionInfo starts with.
                info.Status = await LicensingManager.Instance.IsPaid() ? SubscriptionStatus.Active : SubscriptionStatus.Trial;
            }

            // Trial and Expired both get a renewal action; Active returns with only Expiry and
            // Status filled.
            if (info.Status != SubscriptionStatus.Active)
            {
                await FillRenewAction(info, LicensingManager.Instance.GetSavedLicenseKey());
            }

            return info;
        }

        /// <summary>Megújítási info egy elmentett (aktuálisan lejárt) kulcshoz is.</summary>
        public static async Task<SubscriptionInfo> GetRenewAction(string licenseKey)
        {
            // Always reports Expired without consulting activation or expiry, so callers can get
            // renewal options for a saved key that is not the current license.
            var info = new SubscriptionInfo { Status = SubscriptionStatus.Expired };

            bool? ixnotraPaid = await IxnotraManager.Instance.IsPaidLicense(licenseKey);
            info.IsIxnotraProlongationAllowed = ixnotraPaid != null;

            await FillRenewAction(info, licenseKey);

            return info;
        }

        /// <summary>
        /// Fills either RenewUrl or RenewMessage on the info object in place, never both.
        /// </summary>
        private static async Task FillRenewAction(SubscriptionInfo info, string licenseKey)
        {
            if (info.IsIxnotraProlongationAllowed)
            {
                info.RenewUrl = await LicensingManager.Instance.GetTmpPurchaseLink();
            }
            else
            {
                ILocalizer localizer = LicensingManager.Instance.Localizer;

                // A user type not matched by these three cases leaves both RenewUrl and
                // RenewMessage unset.
                switch (await Logic.ArManager.Instance.GetUserType(licenseKey))
                {
                    case LicenseUserType.DomainAccess:
                        info.RenewMessage = localizer["Voices:RenewMessage_DomainAccess"];
                        break;

                    case LicenseUserType.Premium:
                        info.RenewUrl = LORDAZO_PAYMENT_URL;
                        break;

                    case LicenseUserType.Other:
                        info.RenewMessage = localizer["Voices:RenewMessage_Other"];
                        break;
                }
            }
        }

        public static async Task<List<VoiceItem>> GetVoices()
        {
            Voice[] voices = await LicensingManager.Instance.GetExistingVoices();

            // OrderByDescending on a bool puts personal voices (true) before the rest. Within each
            // group, voices sort by TotalDisplayOrder and then by Name. For example, a personal
            // voice with order 5 comes before a non-personal one with order 1.
            return voices
                .OrderByDescending(it => it.IsPersonal)
                .ThenBy(it => it.TotalDisplayOrder)
                .ThenBy(it => it.Name)
                .Select(it => new VoiceItem(it))
                .ToList();
        }

        public static async Task<bool> CanStartWithoutConnection()
        {
            // Offline activation short-circuits every network check.
            if (LicensingManager.Instance.OfflineActivationAllowed)
            {
                return true;
            }

            if (!LicensingManager.Instance.IsActivated)
            {
                // Without activation there is no voice list to fall back on, so startup depends on
                // reaching the server.
                return await IxnotraManager.Instance.IsServerReachable();
            }

            try
            {
                // An activated install may start when the voice list can be obtained. Only
                // ApiConnectionException turns into false; other exceptions propagate to the
                // caller.
                _ = await LicensingManager.Instance.GetExistingVoices();

                return true;
            }
            catch (ApiConnectionException ex)
            {
                LogManager.Instance.LogError("Startup - servers are not reachable and there is no saved voice list", ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Kikeresi azt a nyelvet, amelyben a UI-t meg kell nyitni: a hangok nyelvét
        /// (ha van héber hang → "he", egyébként "en").
        /// </summary>
        public static async Task<string> GetLanguageForUi()
        {
            if (!LicensingManager.Instance.IsActivated)
            {
                LogManager.Instance.LogInfo("GetLanguageForUi - license is not activated -> english", null);

                return "en";
            }

            try
            {
                Voice[] voices = await LicensingManager.Instance.GetExistingVoices();
                // Exact, case-sensitive match on "he"; a single Hebrew voice is enough to pick
                // "he".
                var hebrewCount = voices.Count(it => it.LanguageCode == "he");

                LogManager.Instance.LogInfo("GetLanguageForUi", $"Total voices: {voices.Length}, hebrew: {hebrewCount}");

                return hebrewCount > 0 ? "he" : "en";
            }
            catch (ApiConnectionException ex)
            {
                LogManager.Instance.LogError("GetLanguageForUi - voices are not available -> english", ex.Message);

                return "en";
            }
        }

        /// <summary>
        /// Letölti és telepíti a hangot; a folyamat és az állapot változásairól a stateChanged hívás értesít.
        /// </summary>
        public static async Task<bool> DownloadVoice(VoiceItem voice, Action stateChanged)
        {
            // Handlers are attached lazily on the first download and stay attached for the life of
            // the process.
            AttachDownloadHandlers();

            lock (_downloadsSync)
            {
                // Registered before the download starts, so progress events raised from the start
                // are routed to this model. A second download with the same Id overwrites the
                // earlier entry.
                _activeDownloads[voice.Id] = (voice, stateChanged);
            }

            try
            {
                return await LicensingManager.Instance.PerformDownloadVoice(voice.SourceVoice);
            }
            finally
            {
                // Removal runs even when the download throws. It removes whatever model is
                // registered under the Id at that moment, including one swapped in by
                // ReattachDownload.
                lock (_downloadsSync)
                {
                    _activeDownloads.Remove(voice.Id);
                }
            }
        }

        /// <summary>
        /// Visszatérés után: ha a hangon aktív letöltés/telepítés fut, átveszi a modellbe
        /// a legutóbbi állapotot (állapot, folyamatjelző százalék, méret), és az állapot-eseményeket
        /// az újonnan létrehozott VoiceItem-modellhez köti.
        /// </summary>
        public static bool ReattachDownload(VoiceItem voice, Action stateChanged)
        {
            lock (_downloadsSync)
            {
                if (!_activeDownloads.TryGetValue(voice.Id, out (VoiceItem model, Action changed) active))
                {
                    return false;
                }

                // The fresh model starts from the last state the old model received, so the UI
                // does not jump back to zero progress.
                voice.State = active.model.State;
                voice.Progress = active.model.Progress;
                voice.SizeMb = active.model.SizeMb;

                // From here on, events update the new model and call the new callback; the old
                // model stops receiving updates.
                _activeDownloads[voice.Id] = (voice, stateChanged);

                return true;
            }
        }

        /// <summary>
        /// Voice Id to the model that events update and the callback to notify; read and written
        /// only under _downloadsSync.
        /// </summary>
        private static readonly Dictionary<string, (VoiceItem model, Action changed)> _activeDownloads = new();

        private static readonly object _downloadsSync = new();

        /// <summary>
        /// Checked and set under the lock so two concurrent first downloads cannot subscribe the
        /// handlers twice.
        /// </summary>
        private static bool _downloadHandlersAttached;

        private static void AttachDownloadHandlers()
        {
            lock (_downloadsSync)
            {
                if (_downloadHandlersAttached)
                {
                    return;
                }

                _downloadHandlersAttached = true;

                VoiceDownloadManager.Instance.VoiceDownloadFailed += (s, e) =>
                {
                    (VoiceItem item, Action changed) active;

                    lock (_downloadsSync)
                    {
                        // Events for voices not started through DownloadVoice are ignored. The
                        // lookup holds the lock, but the model update and callback below run
                        // outside it, on whatever thread raised the event.
                        if (!_activeDownloads.TryGetValue(e.VoiceId, out active))
                        {
                            return;
                        }
                    }

                    // Passes true when the failure happened in the install phase and false for any
                    // earlier phase.
                    active.item.MarkDownloadFailed(e.Phase == VoiceDownloadPhase.Install);

                    active.changed();
                };

                VoiceDownloadManager.Instance.VoiceDownloadProgress += (s, e) =>
                {
                    (VoiceItem item, Action changed) active;

                    lock (_downloadsSync)
                    {
                        if (!_activeDownloads.TryGetValue(e.VoiceId, out active))
                        {
                            return;
                        }
                    }

                    active.item.Progress = e.Percentage;

                    // Size is derived once from the byte total, dividing by 1048576 (1024 × 1024)
                    // with truncation: 157,286,400 bytes gives 150 MB. Totals under 1 MiB yield 0,
                    // so those are recomputed on every event.
                    if (active.item.SizeMb == 0)
                    {
                        active.item.SizeMb = e.TotalBytes / 1048576L;
                    }

                    // Steps other than Installing and Percent100 update only Progress and SizeMb
                    // and leave State as it was.
                    if (e.PercentCompleted == DownloadProgressStep.Installing)
                    {
                        active.item.State = VoiceState.Installing;
                    }
                    else if (e.PercentCompleted == DownloadProgressStep.Percent100)
                    {
                        active.item.State = VoiceState.Installed;
                    }

                    active.changed();
                };
            }
        }
    }
}
