/*
 * Client for the vendor's licence web API: each call builds a URL from ApiUrl, an action name and
 * the escaped key, and sends it with the API token through HttpHelper. Offline mode stops every
 * call before any request, each returning its own neutral result (false, null, an empty array or
 * nothing), except GetKeyByEmailPassword, which throws ApiConnectionException. Error handling
 * differs by call: GetKeyByEmailPassword, IsPaidLicense, GetDictionary and SendMessage log and
 * return a neutral value, while SaveDictionary, GetVoices and most failures of the encrypted-data
 * calls reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
    /// <summary>
    /// The vendor's licence web API, keyed by the licence key.
    /// </summary>
    public class IxnotraManager : IIxnotra, IVoicesApi
    {
        private const string API_TOKEN = "YOUR_LICENSE_API_TOKEN";

        /// <summary>
        /// The same thread-safe lazy singleton as the other managers.
        /// </summary>
        private static readonly Lazy<IxnotraManager> _instance = new Lazy<IxnotraManager>(() => new IxnotraManager());

        // Private constructor for Singleton
        private IxnotraManager()
        {
        }

        public static IxnotraManager Instance => _instance.Value;

        public ILogging Log { get; set; }
        /// <summary>
        /// Must be set before any call, because IsOffline reads it first in every method.
        /// </summary>
        public IOfflineMode OfflineMode { get; set; }
        public string ApiUrl { get; set; } = "https://app.license-portal.example/LicenseManagerApi";

        private bool IsOffline => OfflineMode.OfflineActivationAllowed;

        private string KeyUrl(string action, string cryptlexKey)
        {
            // A key "A+B" for IsPaid gives ".../IsPaid?key=A%2BB"; a null key gives an empty
            // value.
            return $"{ApiUrl}/{action}?key={Uri.EscapeDataString(cryptlexKey ?? string.Empty)}";
        }

        public async Task<bool> IsServerReachable()
        {
            // The && stops evaluation when offline, so no probe request is sent.
            return !IsOffline && await HttpHelper.CanReach(ApiUrl);
        }

        /// <returns>the licence key of the account; empty when the server rejects the credentials</returns>
        public async Task<string> GetKeyByEmailPassword(string email, string password)
        {
            if (IsOffline)
                throw new ApiConnectionException("Offline mode: the licence server is not asked", null);

            try
            {
                var credentials = new Dictionary<string, string> { ["email"] = email, ["password"] = password };
                // The credentials go in the request body as named values, not in the URL.
                string key = await HttpHelper.UploadValuesSecured($"{ApiUrl}/KeyByEmail", API_TOKEN, credentials);
                return key.Trim();
            }
            catch (Exception ex) when (ExceptionHelper.IsConnectionProblem(ex))
            {
                throw new ApiConnectionException("Can’t connect to our servers", ex);
            }
            catch (HttpRequestException ex)
            {
                Log.LogInfo("GetKeyByEmailPassword - credentials are rejected", ex.Message);
                return string.Empty;
            }
        }

        public Task<byte[]?> GetEncryptedKeyData(string cryptlexKey)
        {
            return GetEncryptedData("EncryptedKeyData", cryptlexKey);
        }

        public Task<byte[]?> GetEncryptedAppKeyData(string cryptlexKey)
        {
            return GetEncryptedData("EncryptedAppKeyData", cryptlexKey);
        }

        private async Task<byte[]?> GetEncryptedData(string action, string cryptlexKey)
        {
            if (IsOffline)
                return null;

            try
            {
                var response = await HttpHelper.GetJsonSecured<EncryptedKeyDataResponse>(KeyUrl(action, cryptlexKey), API_TOKEN);
                // Only 404 is turned into null below; any other HTTP error, or content that is not
                // valid Base64, reaches the caller.
                return Convert.FromBase64String(response.EncryptedContent);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                Log.LogInfo($"{action} - the licence API does not know the key", ex.Message);
                return null;
            }
        }

        /// <returns>null when the server does not know the key</returns>
        public async Task<bool?> IsPaidLicense(string cryptlexKey)
        {
            if (IsOffline)
                return null;

            try
            {
                // Any failure, not only an unknown key, is logged and gives null, as offline mode
                // does.
                return (await HttpHelper.GetJsonSecured<IsPaidResponse>(KeyUrl("IsPaid", cryptlexKey), API_TOKEN)).IsPaid;
            }
            catch (Exception ex)
            {
                Log.LogError("IsPaidLicense - the licence API does not know the key", ex.Message);
                return null;
            }
        }

        public async Task<DictionaryItem[]> GetDictionary(string cryptlexKey)
        {
            if (IsOffline)
                return Array.Empty<DictionaryItem>();

            try
            {
                // A null JSON body and any error both give an empty array.
                return await HttpHelper.GetJsonSecured<DictionaryItem[]>(KeyUrl("Dictionary", cryptlexKey), API_TOKEN) ?? Array.Empty<DictionaryItem>();
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to get the dictionary", ex.Message);
                return Array.Empty<DictionaryItem>();
            }
        }

        public async Task SaveDictionary(string cryptlexKey, DictionaryItem[] data)
        {
            if (IsOffline)
                return;

            // Unlike GetDictionary, errors here reach the caller; in offline mode the data is not
            // sent at all.
            await HttpHelper.UploadStringSecured(KeyUrl("Dictionary", cryptlexKey), API_TOKEN, SerializationHelper.SerializeJson(data));
        }

        /// <returns>true when the server accepted the message</returns>
        public async Task<bool> SendMessage(string cryptlexKey, string msg)
        {
            if (IsOffline)
                return false;

            try
            {
                // The message is sent as the raw request body.
                await HttpHelper.UploadStringSecured(KeyUrl("Message", cryptlexKey), API_TOKEN, msg);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Unable to send the message", ex.Message);
                return false;
            }
        }

        public async Task<Voice[]> GetVoices(string cryptlexKey)
        {
            if (IsOffline)
                return Array.Empty<Voice>();

            // Mirrors the reader's GetVoices against this API: a null body gives an empty array,
            // but request errors reach the caller.
            return await HttpHelper.GetJsonSecured<Voice[]>(KeyUrl("Voices", cryptlexKey), API_TOKEN) ?? Array.Empty<Voice>();
        }
    }
}
