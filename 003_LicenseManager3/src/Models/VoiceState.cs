/*
 * Voice states in the list; Available, the first member, is the default value.
 */
namespace LicenseManager3.Models;

public enum VoiceState
{
    Available,
    Downloading,
    Installing,
    Installed,
    Inactive
}
