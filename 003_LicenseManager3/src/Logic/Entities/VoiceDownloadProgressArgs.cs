/*
 * Event data for voice download progress: the voice id, a coarse DownloadProgressStep, an exact
 * percentage and the total byte size.
 */
namespace LicenseManager3.Logic.Entities;

public class VoiceDownloadProgressArgs : EventArgs
{
    public string VoiceId { get; private set; }
    public DownloadProgressStep PercentCompleted { get; private set; }
    /// <summary>
    /// Percentage and TotalBytes can still be set after construction, unlike the other two
    /// properties.
    /// </summary>
    public int Percentage { get; set; }
    public long TotalBytes { get; set; }

    public VoiceDownloadProgressArgs(string voiceId, DownloadProgressStep percentCompleted, int percentage, long totalBytes)
    {
        PercentCompleted = percentCompleted;
        VoiceId = voiceId;
        Percentage = percentage;
        TotalBytes = totalBytes;
    }
}
