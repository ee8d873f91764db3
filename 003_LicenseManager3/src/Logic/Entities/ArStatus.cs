/*
 * Install states of the reader; Unkown, the first member, is the default value.
 */
namespace LicenseManager3.Logic.Entities;

/// <summary>
/// Статус LordaZo SDK
/// </summary>
public enum ArStatus
{
    Unkown,
    Missing,
    Downloading,
    Installed,
    Failed,
    NewVersionAvailable
}
