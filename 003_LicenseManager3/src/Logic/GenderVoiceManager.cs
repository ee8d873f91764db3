/*
 * Holds gender-voice entries loaded from a file and a stored man/woman preference, and renders the
 * entries for that preference. Setting IsManPreferred saves the choice to MainConfig and rewrites
 * the export file at DictionaryTargetPath. GetCombinedData renders rows through
 * ICombinedDictionarySource, the type DictionaryManager uses for its combined file.
 * LoadSourceDictionary must run first, since the other methods render only the entries already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LicenseManager2.Logic.Entities;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;

namespace LicenseManager3.Logic
{
    public class GenderVoiceManager : ICombinedDictionarySource
    {
        private GenderVoiceManager()
        {
        }

        private static readonly Lazy<GenderVoiceManager> _instance =
            new Lazy<GenderVoiceManager>(() => new GenderVoiceManager());
        public static GenderVoiceManager Instance => _instance.Value;

        public IniFile MainConfig { get; set; }
        public string DictionaryTargetPath { get; set; }

        private List<GenderVoiceItem> _sourceDictionary = new List<GenderVoiceItem>();

        private const string CONFIG_SETTING_ROW = "HebrewGenderVoice";
        private const string CONFIG_SETTING_SECTION = "Hebrew";

        /// <summary>
        /// Read from the config on every get; any stored value other than "man", including none,
        /// counts as woman.
        /// </summary>
        public bool IsManPreferred
        {
            get { return MainConfig.Read(CONFIG_SETTING_ROW, CONFIG_SETTING_SECTION) == "man"; }
            set
            {
                MainConfig.Write(CONFIG_SETTING_ROW, value ? "man" : "woman", CONFIG_SETTING_SECTION);
                // The export file is rewritten on every set, even when the value has not changed.
                UpdateDictionary(value);
            }
        }

        public string[] GetCombinedData()
        {
            return _sourceDictionary.Select(it => it.ToCombinedRow(IsManPreferred)).ToArray();
        }

        private void UpdateDictionary(bool isManPreferred)
        {
            File.WriteAllLines(DictionaryTargetPath, _sourceDictionary.Select(it => it.ToExportRow(isManPreferred)));
        }

        /// <summary>
        /// Appends to the existing list without clearing it, so loading twice duplicates every
        /// entry.
        /// </summary>
        public void LoadSourceDictionary(string path)
        {
            foreach (var line in File.ReadAllLines(path))
            {
                _sourceDictionary.Add(new GenderVoiceItem(line));
            }
        }
    }
}
