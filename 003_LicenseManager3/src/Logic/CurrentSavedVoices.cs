/*
 * Supplies voices from a local JSON file. A missing file yields an empty array; otherwise the
 * stored Voice array is returned with duplicate Ids removed. The result is wrapped in an
 * already-completed Task to fit the asynchronous interface.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
    public class CurrentSavedVoices : IVoicesApi
    {
        private readonly string _voiceJsonFileName;
        public CurrentSavedVoices(string voiceJsonFileName)
        {
            _voiceJsonFileName = voiceJsonFileName;
        }

        public Task<Voice[]> GetVoices(string cryptlexKey)
        {
            Voice[] result = new Voice[0];
            if (File.Exists(_voiceJsonFileName))
            {
                result = SerializationHelper.DeserializeJson<Voice[]>(File.ReadAllText(_voiceJsonFileName, Encoding.UTF8));
                var voices = new Dictionary<string, Voice>();
                var distinctVoices = new List<Voice>();
                // Keeps the first voice seen for each Id and preserves file order; for example,
                // Ids a, b, a give a, b.
                foreach (var voice in result)
                {
                    if (!voices.ContainsKey(voice.Id))
                    {
                        voices.Add(voice.Id, voice);
                        distinctVoices.Add(voice);
                    }
                }
                result = distinctVoices.ToArray();
            }
            return Task.FromResult(result);
        }
    }
}
