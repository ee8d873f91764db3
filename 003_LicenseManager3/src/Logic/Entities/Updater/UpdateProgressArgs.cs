/*
 * Progress event data with a stage name and optional byte counts for downloads.
 */
namespace LicenseManager3.Logic.Entities.Updater;

public class UpdateProgressArgs : EventArgs
{
    public AppVersion App { get; }
    public long? TotalBytes { get; }
    public long? DownloadedBytes { get; }
    public string StageName { get; }

    /// <summary>
    /// Leaves TotalBytes and DownloadedBytes null, so handlers must treat null as an unknown size.
    /// </summary>
    public UpdateProgressArgs(AppVersion app, string stageName)
    {
        this.App = app;
        this.StageName = stageName; // "Download", "Install"
    }

    /// <summary>
    /// Chains to the short constructor, so App and StageName are always set.
    /// </summary>
    public UpdateProgressArgs(AppVersion app, string stageName, long totalBytes, long downloadedBytes)
        : this(app, stageName)
    {
        this.TotalBytes = totalBytes;
        this.DownloadedBytes = downloadedBytes;
    }
}
