/*
 * Asynchronously decides whether one voice is covered by the license.
 */
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;

namespace LicenseManager3.Logic.Interfaces;

public interface ILicensing
{
    Task<bool> IsVoiceLicensed(Voice voice);
}
