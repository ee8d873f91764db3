/*
 * Server calls keyed by the Cryptlex license key: loading and saving the pronunciation dictionary,
 * sending a message, fetching encrypted key data and checking paid status.
 */
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;

namespace LicenseManager3.Logic.Interfaces;

public interface IIxnotra
{
    Task<DictionaryItem[]> GetDictionary(string cryptlexKey);

    Task SaveDictionary(string cryptlexKey, DictionaryItem[] data);

    Task<bool> SendMessage(string cryptlexKey, string msg);

    Task<byte[]?> GetEncryptedKeyData(string cryptlexKey);

    Task<byte[]?> GetEncryptedAppKeyData(string cryptlexKey);

    Task<bool?> IsPaidLicense(string cryptlexKey);
}
