/*
 * Connects the singleton managers to each other and to the shared LogManager, with
 * LicensingManager as the offline-mode source for each manager that goes to the web. All web
 * addresses point at the test server, and all folders at a new temporary root. A module
 * initializer moves the data home to a fresh temporary folder before any test runs. Because the
 * managers are singletons, each Setup call overwrites the settings left by the previous test.
 */
using System.Runtime.CompilerServices;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Infrastructure;

namespace Program.Tests.Support;

/// <summary>
/// Wires 003's managers as Dependency.Setup does, less what needs the registry, and points their
/// web addresses and folders at this test.
/// </summary>
public static class Wiring
{
    /// <summary>
    /// Keeps LocalApplicationData (logs, temp downloads) out of the real one.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataHome()
    {
        // The folder is deleted and recreated when the test assembly loads, so logs from earlier
        // runs do not remain. On Linux, .NET derives LocalApplicationData from XDG_DATA_HOME.
        string dataHome = Path.Combine(Path.GetTempPath(), "program-tests-datahome");
        if (Directory.Exists(dataHome))
            Directory.Delete(dataHome, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(dataHome).FullName);
    }

    /// <returns>a new folder that stands for the program's data root</returns>
    public static string Setup(string serverUrl)
    {
        string root = Directory.CreateTempSubdirectory("pelmenex").FullName;
        var licensing = LicensingManager.Instance;
        // Offline mode starts off, so the managers make web calls unless a test turns it on.
        licensing.OfflineActivationAllowed = false;

        licensing.Cryptlex = CryptlexManager.Instance;
        licensing.Log = LogManager.Instance;

        IxnotraManager.Instance.Log = LogManager.Instance;
        IxnotraManager.Instance.OfflineMode = licensing;
        IxnotraManager.Instance.ApiUrl = serverUrl + "/LicenseManagerApi";

        licensing.ArInstaller = ArManager.Instance;
        licensing.Ixnotra = IxnotraManager.Instance;

        UpdateManager.Instance.Log = LogManager.Instance;
        UpdateManager.Instance.ArInstaller = ArManager.Instance;
        UpdateManager.Instance.LocalInfoPath = Path.Combine(root, "updateInfo.json");
        UpdateManager.Instance.DataRootFolder = root;
        UpdateManager.Instance.OfflineMode = licensing;
        UpdateManager.Instance.ServerInfoUrl = serverUrl + "/Updates/info.json";

        CryptlexManager.Instance.Log = LogManager.Instance;
        // CryptlexManager is initialized with the product id and data held by LicensingManager,
        // after its log has been set.
        CryptlexManager.Instance.Init(licensing.Product.ProductId, licensing.Product.Data);

        ArManager.Instance.Log = LogManager.Instance;
        ArManager.Instance.OfflineMode = licensing;
        ArManager.Instance.Updater = UpdateManager.Instance;
        // Only the voices folder is created. The included models and installation folders stay
        // absent, so tests can check the cases where they are missing.
        ArManager.Instance.VoicesFolder = Directory.CreateDirectory(Path.Combine(root, "Voices")).FullName;
        ArManager.Instance.IncludedModelsFolder = Path.Combine(root, "Binaries", "Models", "he");
        ArManager.Instance.InstallationFolder = Path.Combine(root, "Install", "lordazo");
        ArManager.Instance.ApiUrl = serverUrl + "/ReaderApi";

        SuryaOcrManager.Instance.Log = LogManager.Instance;
        SuryaOcrManager.Instance.OfflineMode = licensing;
        // The OCR add-on uses the reader's installation folder as its base, so its files go
        // beneath the reader's.
        SuryaOcrManager.Instance.WinArFolder = ArManager.Instance.InstallationFolder;
        SuryaOcrManager.Instance.DistribUrl = serverUrl + "/Updates/SuryaOcr.zip";
        return root;
    }

    /// <returns>a zip archive holding the given files</returns>
    public static byte[] Zip(params (string Name, string Text)[] files)
    {
        // The StreamWriter is disposed before the next entry is created, because Create mode
        // allows only one open entry at a time. The archive itself is disposed before ToArray,
        // because it writes its central directory on dispose, and reading earlier would give an
        // incomplete zip.
        using var memory = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var file in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(file.Name).Open());
                writer.Write(file.Text);
            }
        }
        return memory.ToArray();
    }
}
