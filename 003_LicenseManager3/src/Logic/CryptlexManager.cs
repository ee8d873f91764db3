/*
 * Wraps the LexActivator licensing library in one shared instance. It sets up the product, checks
 * and caches activation state, activates and deactivates online and offline, and turns license
 * metadata into Voice records. Activation checks go through IsLicenseActivated, which keeps the
 * last successful result for one hour under a lock. Every method that changes activation clears
 * that cache, so the next check asks LexActivator again. The activate and deactivate methods
 * report failure as a message string, with an empty string meaning success. Log must be set before
 * any method that logs is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cryptlex;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using PermissionFlags = Cryptlex.LexActivator.PermissionFlags;

namespace LicenseManager3.Logic
{
    public class CryptlexManager : ICryptlexManager
    {
        /// <summary>
        /// These hold the last successful check result and mean something only while _cachedAtUtc
        /// is within ACTIVATION_CACHE_TTL of now.
        /// </summary>
        private bool _cachedIsActivated;
        private int _cachedStatus;
        /// <summary>
        /// MinValue marks the cache as empty: UtcNow minus MinValue is far larger than the TTL, so
        /// the next check always recomputes.
        /// </summary>
        private DateTime _cachedAtUtc = DateTime.MinValue;

        private static readonly TimeSpan ACTIVATION_CACHE_TTL = TimeSpan.FromHours(1); // You can adjust this value based on your needs

        //Private constructor to ensure no one can instantiate outside
        private CryptlexManager() {}
        
        /// <summary>
        /// Lazy creates the instance thread-safely by default, so concurrent first calls to
        /// Instance still build a single object.
        /// </summary>
        private static readonly Lazy<CryptlexManager> _instance = new Lazy<CryptlexManager>(() => new CryptlexManager());
        /// <summary>
        /// Guards the three cached fields so that reads, refills and resets never interleave.
        /// </summary>
        private readonly object _activationCacheSync = new object();

        public ILogging Log { get; set; }

        public static CryptlexManager Instance => _instance.Value;
        public const string LICENSE_EXPIRED_ERROR = "License expired";
        /// <summary>
        /// Failures are logged and swallowed, so the caller is not told that setup failed and later
        /// LexActivator calls run against whatever state resulted.
        /// </summary>
        public void Init(string productId, string productData)
        {
            try
            {
                LexActivator.SetProductData(productData);
                NativeCryptolex.SetProductId(productId, PermissionFlags.LA_USER | PermissionFlags.LA_SYSTEM);
            }
            catch (Exception e)
            {
                Log.LogError("Unable to init LexActivator", e);
            }
        }

        public void SyncActivation()
        {
            // The cache is cleared first so the next IsLicenseActivated reflects the synced state
            // rather than an answer up to an hour old.
            ResetActivationCache();
            LexActivator.SyncLicenseActivation();
        }

        public void ResetActivationCache()
        {
            lock (_activationCacheSync)
            {
                _cachedAtUtc = DateTime.MinValue;
            }
        }

        public bool IsLicenseActivated(out int status)
        {
            lock (_activationCacheSync)
            {
                // Example: if the check was cached at 10:00, a call at 10:40 is 40 minutes old and
                // returns the cached pair. A call at 11:05 is past the one-hour TTL and
                // recomputes.
                if ((DateTime.UtcNow - _cachedAtUtc) < ACTIVATION_CACHE_TTL)
                {
                    // Return the cached values if the cache is still valid
                    status = _cachedStatus;
                    return _cachedIsActivated;
                }

                //Otherwise, compute the values
                bool isActivated;
                // Only a check that finished without an exception is cached. After an exception,
                // isActivated is false and status is 0, and the next call tries again instead of
                // keeping the failure for an hour.
                if (CheckLicenseActivated(out status, out isActivated))
                {
                    _cachedStatus = status;
                    _cachedIsActivated = isActivated;
                    _cachedAtUtc = DateTime.UtcNow;
                }

                return isActivated;
            }
        }

        /// <summary>
        /// Returns whether LexActivator could be queried, not whether the license is active; that
        /// answer comes out through isActivated. A paid license is tried first, then a trial, and
        /// status ends as the code of the last call made.
        /// </summary>
        private bool CheckLicenseActivated(out int status, out bool isActivated)
        {
            status = 0;
            Log.LogInfo("Checking license activation status stated");
            try
            {
                // The genuine result is only logged; the decision rests on IsLicenseValid and then
                // IsTrialGenuine.
                var licenseGenuine = LexActivator.IsLicenseGenuine();
                status = LexActivator.IsLicenseValid();
                Log.LogInfo("License details", $"IsLicenseGenuine: {licenseGenuine}, IsLicenseValid: {status}");
                if (status == LexStatusCodes.LA_OK)
                {
                    Log.LogInfo("License is active");
                    isActivated = true;
                }
                else
                {
                    status = LexActivator.IsTrialGenuine();
                    if (status == LexStatusCodes.LA_OK)
                    {
                        Log.LogInfo("Trial license is active");
                        isActivated = true;
                    }
                    else
                    {
                        Log.LogError("License is not active", $"Response code: {status}");
                        isActivated = false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("License check failed", ex);
                isActivated = false;
                return false;
            }
        }

        /// <summary>
        /// Maps a status code to a user-facing message. Codes 20 and 1 both give
        /// LICENSE_EXPIRED_ERROR, and any code not listed becomes a generic message carrying the
        /// number, e.g. 99 gives "License error (99)".
        /// </summary>
        private string GetCryptlexError(int result)
        {
            switch (result)
            {
                case LexStatusCodes.LA_OK:
                    return "License OK!";
                case 20:
                    return LICENSE_EXPIRED_ERROR;
                case 21:
                    return "License suspended";
                case 22:
                    return "Grace period over, please connect to the internet";
                case 1:
                    return LICENSE_EXPIRED_ERROR;
                case 43:
                    return "Internal error";
                case 54:
                    return "License key invalid";
                case 47:
                    return "System time too inaccurate";
                case 69:
                    return "License error";
                default:
                    return $"License error ({result})";
            }
        }

        /// <summary>
        /// Only the exact metadata text "true" enables the feature; any lookup exception is logged
        /// and yields false.
        /// </summary>
        public bool DoesSupportPronunciationDictionary()
        {
            var result = false;
            try
            {
                result = (LexActivator.GetLicenseMetadata("DICTIONARY") == "true");
            }
            catch (Exception ex)
            {
                Log.LogError("Unable get DICTIONARY state", ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Each metadata key holds a ';'-separated list, and entry i of every list belongs to the
        /// voice at NAME position i. VOICE_VERSION and GENDER are length-checked and SAMPLE and
        /// LOCALE are read only when non-empty. The other lists are indexed directly, so they are
        /// expected to have at least as many entries as NAME.
        /// </summary>
        Voice[] ICryptlexManager.GetVoices()
        {
            // Without a valid paid license, the lists come from TRIAL_-prefixed product metadata
            // instead of license metadata.
            var isTrailMode = LexActivator.IsLicenseValid() != LexStatusCodes.LA_OK;
            var resultVoice = new List<Voice>();
            var voices = ParseMetadata("NAME", isTrailMode);
            var storageUrl = ParseMetadata("STORAGE", isTrailMode);
            var ids = ParseMetadata("ID", isTrailMode);
            var languages = ParseMetadata("LANGUAGE", isTrailMode);
            var types = ParseMetadata("TYPE", isTrailMode);
            var samples = ParseMetadata("SAMPLE", isTrailMode);
            var extIds = ParseMetadata("EXT_ID", isTrailMode);
            var genders = ParseMetadata("GENDER", isTrailMode);
            var locales = ParseMetadata("LOCALE", isTrailMode);
            var result = LexActivator.IsLicenseGenuine();
            var versions = ParseMetadata("VOICE_VERSION", isTrailMode);
            for (var inx = 0; inx < voices.Length; inx++)
            {
                ParseVoice(voices[inx], out var name, out var gender, out var age, out var language, out var accent);
                // When the name text has no fifth field, the language is derived from the language
                // code, and any code other than en, ar or ru is shown as Hebrew. For example, "ar"
                // gives "Arabic" and "fr" gives "Hebrew".
                if (String.IsNullOrEmpty(language))
                {
                    if (languages[inx] == "en")
                    {
                        language = "English";
                    }
                    else if (languages[inx] == "ar")
                    {
                        language = "Arabic";
                    }
                    else if (languages[inx] == "ru")
                    {
                        language = "Russian";
                    }
                    else
                    {
                        language = "Hebrew";
                    }
                }
                var voice = new Voice
                {
                    Name = name,
                    Gender = gender,
                    Age = age,
                    LanguageName = language,
                    LanguageCode = languages[inx],
                    StorageUrl = storageUrl[inx],
                    Id = ids[inx],
                    Accent = accent,
                    ExternalId = extIds[inx]
                };
                if (versions.Length > inx && Int32.TryParse(versions[inx], out var version))
                {
                    voice.Version = version;
                }
                // Gender metadata fills in only when the name text supplied none, such as when its
                // second field was an age word.
                if (genders.Length > inx && String.IsNullOrEmpty(gender))
                {
                    voice.Gender = genders[inx];
                }
                // A type that does not parse as a VoiceType leaves the property at its default.
                if (Enum.TryParse<VoiceType>(types[inx], out var type))
                {
                    voice.VoiceType = type;
                }
                if (samples.Length != 0)
                {
                    voice.SampleUrl = samples[inx];
                }
                if (locales.Length != 0)
                {
                    voice.Locale = locales[inx];
                }
                resultVoice.Add(voice);
            }
            return resultVoice.ToArray();
        }

        /// <summary>
        /// Splits the comma-separated name text by position into name, gender, age, accent and
        /// language, ignoring fields beyond the fifth. Empty entries are dropped before positions
        /// are counted, so "A,,Female" puts Female in the gender slot.
        /// </summary>
        private void ParseVoice(string cryptlexVoice, out string name, out string gender, out string age, out string language, out string accent)
        {
            accent = gender = age = language = string.Empty;
            name = string.Empty;
            var splits = cryptlexVoice.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            for (int inx = 0; inx < splits.Length; inx++)
            {
                switch (inx)
                {
                    case 0: name = splits[inx].Trim(); break;
                    case 1:
                        gender = splits[inx].Trim();
                        // An age word in the gender slot is moved to age. Example: "Alpha, Teen"
                        // gives name Alpha, age Teen and an empty gender; a third field would then
                        // overwrite age.
                        if ((gender == "Adult") || (gender == "Child") || (gender == "Elder") || (gender == "Teen"))
                        {
                            age = gender;
                            gender = string.Empty;
                        }
                        break;
                    case 2: age = splits[inx].Trim(); break;
                    case 3: accent = splits[inx].Trim(); break;
                    case 4: language = splits[inx].Trim(); break;
                }
            }
        }

        /// <summary>
        /// Returns an empty array when the lookup throws. In GetVoices this means zero voices if
        /// NAME fails, or a skipped field if SAMPLE or LOCALE fails.
        /// </summary>
        private string[] ParseMetadata(string metaDataKey, bool trialMode)
        {
            try
            {
                return ((trialMode) ? LexActivator.GetProductMetadata("TRIAL_" + metaDataKey) : LexActivator.GetLicenseMetadata(metaDataKey)).Split(';');
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to parse metadata", $"Key: {metaDataKey}, error: {ex.Message}");
                return new string[0];
            }
        }

        /// <summary>
        /// Returns an empty string on success, otherwise a message. The status from ActivateTrial
        /// is replaced by the fresh check's status, so the message describes the state after
        /// activation.
        /// </summary>
        public string ActivateTrial()
        {
            var message = string.Empty;
            try
            {
                var status = LexActivator.ActivateTrial();
                // Clearing before the check forces IsLicenseActivated to query LexActivator
                // instead of returning a cached answer from before activation.
                ResetActivationCache();
                if (!IsLicenseActivated(out status))
                {
                    message = GetCryptlexError(status);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Unable activate trial", ex);
                message = ex.Message;
            }

            return message;
        }

        /// <summary>
        /// The key is set before ActivateLicense is called. Success is judged by a fresh activation
        /// check after the cache is cleared, and an empty returned string means success.
        /// </summary>
        public string Activate(string licenseKey)
        {
            var message = string.Empty;
            try
            {
                LexActivator.SetLicenseKey(licenseKey);
                LexActivator.ActivateLicense();
                ResetActivationCache();
                var status = LexStatusCodes.LA_OK;
                if (!IsLicenseActivated(out status))
                {
                    message = GetCryptlexError(status);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Unable activate", ex);
                message = ex.Message;
            }

            return message;
        }

        /// <summary>
        /// Returns an empty string on success or when the exception says the activation was already
        /// deleted on the server; any other exception message is returned. The cache is cleared in
        /// finally, so even a failed attempt makes the next check re-query.
        /// </summary>
        public string Deactivate()
        {
            var result = string.Empty;
            try
            {
                LexActivator.DeactivateLicense();
                // Reset runs only if DeactivateLicense did not throw.
                LexActivator.Reset();
            }
            catch (Exception ex)
            {
                Log.LogError("CryptlexManager -> Deactivate", ex);
                if (ex.Message != "The license activation was deleted on the server.")
                {
                    result = ex.Message;
                }
            }
            finally
            {
                ResetActivationCache();
            }
            
            return result;
        }

        /// <summary>
        /// The key is set inside the creation step so that it is in place before the request file
        /// is generated.
        /// </summary>
        public byte[] CreateOfflineActivationRequest(string licenseKey)
        {
            return this.CreateOfflineRequest("offline activation request", (requestFileName) =>
            {
                LexActivator.SetLicenseKey(licenseKey);
                LexActivator.GenerateOfflineActivationRequest(requestFileName);
            });
        }

        public byte[] CreateOfflineDeactivationRequest()
        {
            var result = this.CreateOfflineRequest("offline deactivation request", (requestFileName) =>
            {
                LexActivator.GenerateOfflineDeactivationRequest(requestFileName);
            });
            // The cache is cleared after the request file is made, so the next check re-queries
            // LexActivator.
            ResetActivationCache();
            return result;
        }
        
        /// <summary>
        /// Any earlier request.dat is deleted first, so the bytes read back can only come from this
        /// call's creation step. Exceptions from creation or the read are not caught here and reach
        /// the caller.
        /// </summary>
        private byte[] CreateOfflineRequest(string logDetails, Action<string> creation)
        {
            Log.LogInfo("Started " + logDetails);
            // The name is fixed, so each call replaces the previous request file.
            var requestFilename = Path.Combine(ConsoleHelper.RootFolder, "request.dat");
            if (File.Exists(requestFilename))
            {
                File.Delete(requestFilename);
            }

            creation.Invoke(requestFilename);
            return File.ReadAllBytes(requestFilename);
        }

        /// <summary>
        /// Saves the response to disk, sets the key, then activates from that file. Returns an
        /// empty string when the status is LA_OK, else the mapped message. Unlike the online path,
        /// exceptions are not caught here.
        /// </summary>
        public string ActivateOffline(string licenseKey, byte[] activationResponseData)
        {
            var responseFilename = SaveResponseActivationFile(activationResponseData);
            LexActivator.SetLicenseKey(licenseKey);
            
            var result = LexActivator.ActivateLicenseOffline(responseFilename);
            
            ResetActivationCache();
            if (result != LexStatusCodes.LA_OK)
            {
                return GetCryptlexError(result);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes to a fixed file in TempFolder, replacing any earlier response, and returns its
        /// path for LexActivator to read.
        /// </summary>
        private string SaveResponseActivationFile(byte[] activationResponseData)
        {
            var responseFileName = Path.Combine(ConsoleHelper.TempFolder, "response.dat");
            if (File.Exists(responseFileName))
            {
                File.Delete(responseFileName);
            }
            File.WriteAllBytes(responseFileName, activationResponseData);
            Log.LogInfo("Offlince response file saved", responseFileName);
            return responseFileName;
        }
    }
}
