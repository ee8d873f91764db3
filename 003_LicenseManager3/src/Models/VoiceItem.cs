/*
 * Wraps a Voice as a bindable list row. The constructor copies identity fields, picks Installed or
 * Available, and caches localized labels. State, Progress and ErrorText then drive the computed
 * visibility flags and texts. Their setters raise no events, so after changing them callers run
 * NotifyDownloadStateChanged to refresh bindings.
 */
using System;
using System.ComponentModel;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Models;

public sealed class VoiceItem : INotifyPropertyChanged
{
    private string _installingLabel = String.Empty;
    private string _installedLabel = String.Empty;
    private string _inactiveLabel = String.Empty;
    private string _downloadFailedLabel = String.Empty;
    private string _installFailedLabel = String.Empty;

    public string Id { get; init; } = String.Empty;

    public string Name { get; init; } = String.Empty;
       
    public string Language { get; init; } = String.Empty;

    public string Details { get; init; } = String.Empty;

    public double SizeMb { get; set; }

    public VoiceState State { get; set; }

    public double Progress { get; set; }
    public string TimeLeft { get; set; } = String.Empty;

    public string ErrorText { get; private set; } = String.Empty;
    public bool IsErrorVisible => !String.IsNullOrEmpty(ErrorText);
    public bool IsDownloadVisible => State == VoiceState.Available;
    public bool IsDownloadingVisible => State is VoiceState.Downloading or VoiceState.Installing;
    public bool IsInstalledVisible => State == VoiceState.Installed;
    public bool IsInactiveVisible => State == VoiceState.Inactive;
    public bool UninstallAllowed { get; set; }
    /// <summary>
    /// The constructor sets UninstallAllowed to false, so uninstall stays hidden until something
    /// enables it.
    /// </summary>
    public bool IsUninstallVisible => this.State == VoiceState.Installed && this.UninstallAllowed;
    public string DownloadingLabel { get; set; } = String.Empty;
    public string UninstallLabel { get; set; } = String.Empty;

    public Voice SourceVoice { get; set; }
    public string DownloadLabel { get; set; }

    /// <summary>
    /// While installing, shows the installing label followed by U+200F, a right-to-left mark. In
    /// any other state it shows progress with no decimals, so 42.6 gives "43%".
    /// </summary>
    public string InlineProgressText =>
        this.State == VoiceState.Installing
            ? _installingLabel + "\u200F"
            : $"{this.Progress:0}%";

    /// <summary>
    /// Reads through SourceVoice, which only the Voice constructor sets. An item built with the
    /// parameterless constructor needs it assigned first.
    /// </summary>
    public bool IsPersonal => this.SourceVoice.IsPersonal;

    public string StateLabel => this.State switch
    {
        VoiceState.Installed => this._installedLabel,
        VoiceState.Downloading => $"{this.Progress:0}%",
        VoiceState.Installing => this._installingLabel,
        VoiceState.Available => this.DownloadLabel,
        VoiceState.Inactive => this._inactiveLabel,
        _ => string.Empty
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    public VoiceItem() { }

    public VoiceItem(Voice src)
    {
        this.Id = src.Id;
        this.Name = src.Name;
        this.Language = src.LanguageName;
        // A downloaded voice starts Installed and any other starts Available. Other states come
        // only from later State changes.
        this.State = src.IsDownloaded ? VoiceState.Installed : VoiceState.Available;
        this.UninstallAllowed = false;
        this.SourceVoice = src;

        ILocalizer localizer = LicensingManager.Instance.Localizer;

        // Personal voices show only their language. Others get language, gender and age joined by
        // bullets.
        Details = src.IsPersonal ? src.LanguageName : BuildGenericDetails(src);
        this.DownloadLabel = localizer["Voices:DownloadLabel"];
        this.DownloadingLabel = localizer["Voices:DownloadingTiny"];
        this.UninstallLabel = localizer["Voices:UninstallVoice"];
        this._installedLabel = localizer["Voices:VoiceState:Installed"];
        this._installingLabel = localizer["Voices:VoiceState:Installing"];
        this._inactiveLabel = localizer["Voices:VoiceState:Inactive"];
        this._downloadFailedLabel = localizer["Voices:DownloadFailed"];
        this._installFailedLabel = localizer["Voices:InstallFailed"];
    }

    /// <summary>
    /// Starts from zero progress with no leftover error text. Bindings see the change only after
    /// NotifyDownloadStateChanged.
    /// </summary>
    public void MarkDownloadStarted()
    {
        this.State = VoiceState.Downloading;
        this.Progress = 0;
        this.ErrorText = string.Empty;
    }

    /// <summary>
    /// Returns the item to Available so the download button shows again. The flag picks the install
    /// or the download failure text.
    /// </summary>
    public void MarkDownloadFailed(bool installFailed = false)
    {
        this.State = VoiceState.Available;
        this.Progress = 0;
        this.ErrorText = installFailed ? this._installFailedLabel : this._downloadFailedLabel;
    }

    /// <summary>
    /// Refreshes the error, progress, label and visibility bindings. State, TimeLeft and SizeMb are
    /// not among them.
    /// </summary>
    public void NotifyDownloadStateChanged()
    {
        OnPropertyChanged(nameof(this.ErrorText));
        OnPropertyChanged(nameof(this.IsErrorVisible));
        OnPropertyChanged(nameof(this.Progress));
        OnPropertyChanged(nameof(this.InlineProgressText));
        OnPropertyChanged(nameof(this.StateLabel));
        OnPropertyChanged(nameof(this.IsDownloadVisible));
        OnPropertyChanged(nameof(this.IsDownloadingVisible));
        OnPropertyChanged(nameof(this.IsInstalledVisible));
        OnPropertyChanged(nameof(this.IsInactiveVisible));
        OnPropertyChanged(nameof(this.IsUninstallVisible));
    }

    /// <summary>
    /// Skips blank values, trims gender and age, and joins the rest with " • ". Language "English",
    /// a blank gender and age "Adult" give "English • Adult".
    /// </summary>
    private static string BuildGenericDetails(Voice src)
    {
        System.Collections.Generic.List<string> parts = new();

        if (!string.IsNullOrWhiteSpace(src.LanguageName))
            parts.Add(src.LanguageName);
        if (!string.IsNullOrWhiteSpace(src.Gender))
            parts.Add(src.Gender.Trim());
        if (!string.IsNullOrWhiteSpace(src.Age))
            parts.Add(src.Age.Trim());

        return string.Join(" • ", parts);
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
