/*
 * Audio encodings numbered from 1, so the default value 0 names none of them.
 */
namespace LicenseManager3.Logic.Entities
{
    public enum EncodingType
    {
        Ul=1,
        Wav=2,
        Mp3=3
    }
}
