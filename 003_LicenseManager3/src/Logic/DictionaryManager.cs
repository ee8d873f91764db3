/*
 * Keeps the user's dictionary per license key in memory, in a local file and through Ixnotra, and
 * writes a combined text file from it plus gender-voice rows. GetDictionary prefers Ixnotra's
 * dictionary for the saved key and caches it, falling back to StorageFileName when that yields
 * nothing. SaveDictionary writes the local file, Ixnotra and the cache, then rebuilds the combined
 * file. The settable properties must be assigned before any call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
    public class DictionaryManager
    {
        //Private constructor to ensure no one can instantiate outside
        private DictionaryManager()
        {
        }

        private static readonly Lazy<DictionaryManager> _instance =
            new Lazy<DictionaryManager>(() => new DictionaryManager());
        public static DictionaryManager Instance => _instance.Value;

        public string StorageFileName { get; set; }
        public string CombinedDictionaryTxt { get; set; }
        public ICombinedDictionarySource GenderVoiceSource { get; set; }
        public IIxnotra Ixnotra { get; set; }
        public ICryptlexKey Key { get; set; }

        /// <summary>
        /// Keyed by license key, so switching keys never returns another key's entries.
        /// </summary>
        private ConcurrentDictionary<string, DictionaryItem[]> _cachedDictionary = new ConcurrentDictionary<string, DictionaryItem[]>();

        /// <summary>
        /// Lets one caller at a time check and fill the cache, so concurrent first calls for a key
        /// make a single Ixnotra fetch.
        /// </summary>
        private static SemaphoreSlim _dictionarySync = new SemaphoreSlim(1, 1);
        public async Task<DictionaryItem[]> GetDictionary()
        {
            var result = new List<DictionaryItem>();
            var cryptlexKey = Key.GetSavedLicenseKey();
            if (!String.IsNullOrWhiteSpace(cryptlexKey))
            {
                await _dictionarySync.WaitAsync();
                DictionaryItem[] dictionary = null;
                try
                {
                    if (!_cachedDictionary.TryGetValue(cryptlexKey, out dictionary))
                    {
                        dictionary = await Ixnotra.GetDictionary(cryptlexKey);
                        _cachedDictionary.TryAdd(cryptlexKey, dictionary);
                    }
                }
                finally
                {
                    _dictionarySync.Release();
                }

                result.AddRange(dictionary);
            }

            // An empty Ixnotra result, or no saved key, falls back to the local file. With a key,
            // the file's entries then replace the cached empty array, so later calls skip the
            // fetch.
            if (result.Count == 0 && File.Exists(StorageFileName))
            {
                foreach (var line in File.ReadAllLines(StorageFileName, Encoding.UTF8))
                {
                    result.Add(new DictionaryItem(line));
                }

                if (!String.IsNullOrWhiteSpace(cryptlexKey))
                {
                    _cachedDictionary.AddOrUpdate(cryptlexKey, result.ToArray(), (key, ex) => result.ToArray());
                }
            }
            return result.ToArray();
        }

        public async Task SaveDictionary(DictionaryItem[] data)
        {
            // The local file is written first, so it is kept even if the Ixnotra save throws.
            File.WriteAllLines(StorageFileName, data.Select(it=>it.ToStorageLine()), Encoding.UTF8);
            var cryptlexKey = Key.GetSavedLicenseKey();
            if (!String.IsNullOrWhiteSpace(cryptlexKey))
            {
                await Ixnotra.SaveDictionary(cryptlexKey, data);
                _cachedDictionary.AddOrUpdate(cryptlexKey, data, (key, ex)=>data);
            }
            // Runs after the cache update, so with a saved key the GetDictionary it calls returns
            // the data just saved rather than fetching again.
            await SaveCombinedDictionary();
        }

        public async Task SaveCombinedDictionary()
        {
            // Dictionary rows come first, followed by the rows from GenderVoiceSource.
            var data = (await GetDictionary()).Select(it => it.ToCombinedRow()).ToList();
            data.AddRange(GenderVoiceSource.GetCombinedData());
            File.WriteAllLines(CombinedDictionaryTxt, data, Encoding.UTF8);
        }
    }
}
