using System;
using System.IO;
using System.Threading.Tasks;

namespace LicenseManager3.Logic
{
    /// <summary>
    /// The improved Hebrew OCR add-on of the reader, installed into the reader's folder.
    /// </summary>
    public class SuryaOcrManager : ArchiveInstallManager
    {
        private const string OCR_FOLDER = "SuryaOcr";

        private static readonly Lazy<SuryaOcrManager> _instance = new Lazy<SuryaOcrManager>(() => new SuryaOcrManager());

        // Private constructor for Singleton
        private SuryaOcrManager()
        {
        }

        public static SuryaOcrManager Instance => _instance.Value;

        public string WinArFolder { get; set; }

        /// <summary>
        /// The add-on is not in the update server's list: it has an address of its own.
        /// </summary>
        public string DistribUrl { get; set; } = "https://download.updates.example/Updates/SuryaOcr.zip";

        protected override string AppFolder => Path.Combine(WinArFolder, OCR_FOLDER);

        public void Init()
        {
            RefreshStatus();
        }

        public override Task InstallFromWeb()
        {
            return DownloadAndInstall(() => Task.FromResult(DistribUrl));
        }
    }
}
