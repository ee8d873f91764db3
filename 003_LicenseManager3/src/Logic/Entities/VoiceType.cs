/*
 * Voice source categories; Unknown, the first member, is the default value.
 */
namespace LicenseManager3.Logic.Entities;

public enum VoiceType
{
    Unknown,
    Internal,
    Acapela,
    ExternalSAPI
}
