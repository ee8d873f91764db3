/*
 * Represents one update package as a checkable list row with its name, version and source
 * AppVersion.
 */
using System.ComponentModel;
using System.Diagnostics;
using LicenseManager3.Logic.Entities.Updater;

namespace LicenseManager3.Models;

[DebuggerDisplay("{Name} - {IsChecked}")]
public class UpdatePackageItem : INotifyPropertyChanged
{
    private bool _isChecked;

    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public AppVersion? SourceInfo { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Raises PropertyChanged on every set, even when the value is unchanged. IsChecked is
            // the only property here that notifies.
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
