/*
 * Starts and aborts voice downloads and receives progress and failure reports. The parameters
 * match the fields of VoiceDownloadProgressArgs and VoiceDownloadErrorArgs, and totalBytes
 * defaults to 0.
 */
namespace LicenseManager3.Logic.Interfaces;

public interface IVoiceDownloadManager
{
    void OnVoiceDownloadProgress(string voiceId, LicenseManager3.Logic.Entities.DownloadProgressStep percentCompleted, int percentage, long totalBytes = 0);

    void OnVoiceDownloadFailed(string voiceId, string error, LicenseManager3.Logic.Entities.VoiceDownloadPhase phase);

    void AbortDownloading();

    void StartDownload(LicenseManager3.Logic.Entities.Voice voice);
}
