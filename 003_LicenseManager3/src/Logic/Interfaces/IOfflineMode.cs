/*
 * Reports whether offline license activation may be offered.
 */
namespace LicenseManager3.Logic.Interfaces;

public interface IOfflineMode
{
    bool OfflineActivationAllowed { get; }
}
