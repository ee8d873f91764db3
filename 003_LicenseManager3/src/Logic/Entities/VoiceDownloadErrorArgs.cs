/*
 * Event data for a failed voice download: which voice, the error text, and whether it failed while
 * downloading or while installing.
 */
namespace LicenseManager3.Logic.Entities;

public class VoiceDownloadErrorArgs : EventArgs
{
    public string VoiceId { get; private set; }
    public string Error { get; private set; }
    public VoiceDownloadPhase Phase { get; private set; }

    public VoiceDownloadErrorArgs(string voiceId, string error, VoiceDownloadPhase phase)
    {
        Error = error;
        VoiceId = voiceId;
        Phase = phase;
    }
}
