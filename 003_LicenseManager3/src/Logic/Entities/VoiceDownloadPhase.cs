/*
 * Tells whether a voice download failed while fetching files or while installing them.
 */
namespace LicenseManager3.Logic.Entities;

public enum VoiceDownloadPhase
{
    Download,
    Install
}
