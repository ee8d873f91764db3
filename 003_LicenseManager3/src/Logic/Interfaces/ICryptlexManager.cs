/*
 * License operations through Cryptlex: online and trial activation, deactivation, offline
 * activation by exchanging request and response bytes, activation checks, and listing licensed
 * voices.
 */
using LicenseManager3.Logic.Entities;

namespace LicenseManager3.Logic.Interfaces;

public interface ICryptlexManager
{
    Voice[] GetVoices();
    bool DoesSupportPronunciationDictionary();
    /// <summary>
    /// Besides the boolean result, the out parameter returns a numeric status code.
    /// </summary>
    bool IsLicenseActivated(out int status);
    void SyncActivation();
    void ResetActivationCache();

    /// <summary>
    /// Активация лицензии с проверкой через cryptlex
    /// </summary>
    /// <param name="licenseKey"></param>
    /// <returns>User Email</returns>
    string? Activate(string licenseKey);
    string? ActivateTrial();
    string? Deactivate();

    byte[] CreateOfflineActivationRequest(string licenseKey);
    string ActivateOffline(string licenseKey, byte[] activationResponseData);
    byte[] CreateOfflineDeactivationRequest();
}
