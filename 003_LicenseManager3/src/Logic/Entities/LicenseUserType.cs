/*
 * License holder categories; Unknown, the first member, is the default value.
 */
namespace LicenseManager3.Logic.Entities;

public enum LicenseUserType
{
    Unknown,
    Premium,
    DomainAccess,
    Other
}
