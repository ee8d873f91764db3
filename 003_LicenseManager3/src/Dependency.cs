/*
 * Wires the app's singleton managers to each other once per run. Each gets the shared logger, the
 * licensing manager in its various roles, and file paths in the product's AppFolderName folder
 * under CommonApplicationData. Properties are assigned before each manager's Init. ArManager is
 * set up before SuryaOcrManager, which reads its installation folder. Setup ends by starting a
 * background dictionary load that nothing awaits.
 */
using LicenseManager3.Logic;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LicenseManager3;

public static class Dependency {
    public static void Setup(ILocalizer localizer) {
        // GetRootFolder creates the shared data folder if missing, so updateInfo.json below has an
        // existing parent.
        var root = GetRootFolder();

        // Created before ArManager receives this folder as VoicesFolder.
        if (!Directory.Exists(LicensingManager.Instance.VoiceFolder)) {
            Directory.CreateDirectory(LicensingManager.Instance.VoiceFolder);
        }

        SamplePlayerManager.Instance.Log = LogManager.Instance;

        PlayerManager.Instance.Log = LogManager.Instance;
        PlayerManager.Instance.Licensing = LicensingManager.Instance;
        PlayerManager.Instance.TextStateFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + LicensingManager.Instance.Product.AppFolderName + "\\playerState.txt";

        LicensingManager.Instance.Cryptlex = CryptlexManager.Instance;
        LicensingManager.Instance.Log = LogManager.Instance;

        GenderVoiceManager.Instance.MainConfig = new IniFile(LicensingManager.Instance.ConfigFileName);
        GenderVoiceManager.Instance.DictionaryTargetPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + LicensingManager.Instance.Product.AppFolderName + "\\genderVoice.ini";
        GenderVoiceManager.Instance.LoadSourceDictionary(Path.Combine(LicenseManager3.Logic.Helpers.ConsoleHelper.RootFolder, "genderVoiceSource.txt"));

        IxnotraManager.Instance.Log = LogManager.Instance;
        IxnotraManager.Instance.OfflineMode = LicensingManager.Instance;

        VoiceDownloadManager.Instance.Log = LogManager.Instance;
        VoiceDownloadManager.Instance.DownloadMethod = LicensingManager.Instance;

        LicensingManager.Instance.Localizer = localizer;
        LicensingManager.Instance.ArInstaller = ArManager.Instance;
        LicensingManager.Instance.DownloadQueue = VoiceDownloadManager.Instance;
        LicensingManager.Instance.Ixnotra = IxnotraManager.Instance;

        // Four voice sources: the licensing manager itself, Ixnotra, AR and the voices saved in
        // CurrentVoicesFile.
        LicensingManager.Instance.VoiceApis = new IVoicesApi[] {
            LicensingManager.Instance,
            IxnotraManager.Instance,
            ArManager.Instance,
            new CurrentSavedVoices(LicensingManager.Instance.CurrentVoicesFile)
        };

        DictionaryManager.Instance.GenderVoiceSource = GenderVoiceManager.Instance;
        DictionaryManager.Instance.StorageFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + LicensingManager.Instance.Product.AppFolderName + "\\dictionary.ini";
        DictionaryManager.Instance.CombinedDictionaryTxt = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + LicensingManager.Instance.Product.AppFolderName + "\\combinedDictionary.txt";
        DictionaryManager.Instance.Ixnotra = IxnotraManager.Instance;
        DictionaryManager.Instance.Key = LicensingManager.Instance;

        UpdateManager.Instance.Log = LogManager.Instance;
        UpdateManager.Instance.ArInstaller = ArManager.Instance;
        UpdateManager.Instance.LocalInfoPath = Path.Combine(root, "updateInfo.json");
        UpdateManager.Instance.DataRootFolder = root;
        UpdateManager.Instance.Localizer = localizer;
        UpdateManager.Instance.OfflineMode = LicensingManager.Instance;

        CryptlexManager.Instance.Log = LogManager.Instance;
        CryptlexManager.Instance.Init(LicensingManager.Instance.Product.ProductId, LicensingManager.Instance.Product.Data);

        ArManager.Instance.Log = LogManager.Instance;
        ArManager.Instance.OfflineMode = LicensingManager.Instance;
        ArManager.Instance.Updater = UpdateManager.Instance;
        ArManager.Instance.VoicesFolder = LicensingManager.Instance.VoiceFolder;
        ArManager.Instance.IncludedModelsFolder = LicensingManager.Instance.HebrewIncludedModelsFolder;
        // CreateSubKey opens the key under HKEY_LOCAL_MACHINE and creates it if absent. A missing
        // InstallPath value becomes empty, which leaves just "\lordazo".
        using (var instRegKey = Registry.LocalMachine.CreateSubKey($"Software\\{LicensingManager.Instance.Product.AppFolderName}", RegistryKeyPermissionCheck.ReadSubTree)) {
            ArManager.Instance.InstallationFolder = instRegKey.GetValue("InstallPath", string.Empty).ToString() + "\\lordazo";
        }
        // Init comes after every ArManager property, including InstallationFolder, has been
        // assigned.
        ArManager.Instance.Init();

        SuryaOcrManager.Instance.Log = LogManager.Instance;
        SuryaOcrManager.Instance.OfflineMode = LicensingManager.Instance;
        // Reads ArManager's installation folder, so ArManager must be configured first.
        SuryaOcrManager.Instance.WinArFolder = ArManager.Instance.InstallationFolder;
        SuryaOcrManager.Instance.Init();

        // Prefetch dictionary in the background
        _ = Task.Run(DictionaryManager.Instance.GetDictionary);
    }

    /// <summary>
    /// Returns the product folder under CommonApplicationData and creates it, with any missing
    /// parents, on first use.
    /// </summary>
    public static string GetRootFolder() {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + LicensingManager.Instance.Product.AppFolderName;
        if (!Directory.Exists(root)) {
            Directory.CreateDirectory(root);
        }
        return root;
    }
}
