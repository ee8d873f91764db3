/*
 * Looks up UI strings in a JSON configuration file, keyed by a path plus the current language
 * code, and reports right-to-left layout for Hebrew ("he").
 */
using LicenseManager3.Logic.Interfaces;
using Microsoft.Extensions.Configuration;
using System;
using System.Windows;

namespace LicenseManager3.Logic
{
    public class Localizer : ILocalizer
    {
        IConfigurationRoot _config;
        public string CurrentLanguage { get; set; } = "en";

        public FlowDirection FlowDirection
	    {
		    get => this.CurrentLanguage == "he" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
	    }

        public void Load(string sourceFile)
        {
            // The file must exist, and edits to it are picked up while the app runs.
            var builder = new ConfigurationBuilder().AddJsonFile(sourceFile, optional: false, reloadOnChange: true);
            _config = builder.Build();
        }

        public string this[string path]
        {
            get
            {
                if (_config == null)
                    throw new InvalidOperationException("_config is not initialized. Please use Load(sourceFile) firstly.");

                // For path "Title" and language "en" this reads key "Title:en"; a missing key
                // yields null.
                return _config[$"{path}:{CurrentLanguage}"];
            }
        }
    }
}
