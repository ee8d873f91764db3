/*
 * Asynchronously lists the voices available for a given license key.
 */
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;

namespace LicenseManager3.Logic.Interfaces;

public interface IVoicesApi
{
    Task<Voice[]> GetVoices(string cryptlexKey);
}
