/*
 * Voice naming for SAPI: a read-only SAPI name plus a settable language code.
 */
namespace LicenseManager3.Logic.Entities
{
    public interface ISapiVoice
    {
        string NameForSapi { get; }
        string LanguageCode { get; set; }
    }
}
