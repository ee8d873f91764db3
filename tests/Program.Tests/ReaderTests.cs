/*
 * Drives the reader's install paths in ArManager: from a local archive, from the included models
 * folder and from the web. It also covers the start-up version check and uninstall, plus
 * SuryaOcrManager's add-on install, with a FakeServer acting as the update server. The update info
 * lists one LordaZo app whose version and download path come from fields a test may change before
 * it calls. Every download serves the same zip, and installed versions are read back from
 * UpdateManager's local info file. Dispose turns offline mode off and deletes the temporary root.
 */
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Entities.Updater;
using Program.Tests.Support;
using Xunit;
using Reply = Program.Tests.Support.FakeServer.Reply;

namespace Program.Tests;

public class ReaderTests : IDisposable
{
    /// <summary>
    /// The archive's version.txt says 5.1, and its known byte length lets the download progress be
    /// compared exactly.
    /// </summary>
    private readonly byte[] _readerArchive = Wiring.Zip(("version.txt", "5.1"), ("LordaZo.exe", "reader"));
    private readonly FakeServer _server;
    private readonly string _root;
    private string _serverVersion = "5.1";
    private string _distribPath = "/Updates/reader.zip";

    public ReaderTests()
    {
        // The handler reads _serverVersion and _distribPath when each request arrives, so a test
        // can offer a newer version or a missing download by changing them first. The lambda only
        // runs once requests come in, after _server has been assigned.
        _server = new FakeServer(request => request.Path switch
        {
            "/Updates/info.json" => Reply.Json(new AppVersions
            {
                Apps = new[] { new AppVersion { Code = AppVersion.APP_LORDAZO, Name = "LordaZo", Version = _serverVersion, DistribUrl = _server!.Url + _distribPath } }
            }),
            "/Updates/reader.zip" or "/Updates/SuryaOcr.zip" => new Reply(200, _readerArchive),
            _ => Reply.Empty(404)
        });
        _root = Wiring.Setup(_server.Url);
    }

    private static string InstalledVersion()
    {
        // The installed version is taken from the LordaZo entry of the local update info JSON.
        string json = File.ReadAllText(UpdateManager.Instance.LocalInfoPath);
        return Newtonsoft.Json.JsonConvert.DeserializeObject<AppVersions>(json)!.Apps.Single(it => it.Code == "LordaZo").Version;
    }

    [Fact]
    public async Task Installs_from_the_archive_that_CopyModels_put_in_the_voices_folder()
    {
        // The archive is named WindowsPlayer_Signed.zip and placed in the voices folder, where
        // InstallFromLocalArchive looks first.
        File.WriteAllBytes(Path.Combine(ArManager.Instance.VoicesFolder, "WindowsPlayer_Signed.zip"), _readerArchive);

        Assert.True(await ArManager.Instance.InstallFromLocalArchive());

        Assert.Equal("reader", File.ReadAllText(Path.Combine(ArManager.Instance.InstallationFolder, "LordaZo.exe")));
        Assert.Equal(ArStatus.Installed, ArManager.Instance.CurrentStatus);
        Assert.Equal("5.1", InstalledVersion());
    }

    [Fact]
    public async Task A_local_install_falls_back_to_the_included_models_and_needs_an_archive()
    {
        // With the archive in neither folder, the install returns false. Once it is placed in the
        // included models folder, the same call succeeds.
        Assert.False(await ArManager.Instance.InstallFromLocalArchive());

        Directory.CreateDirectory(ArManager.Instance.IncludedModelsFolder);
        File.WriteAllBytes(Path.Combine(ArManager.Instance.IncludedModelsFolder, "WindowsPlayer_Signed.zip"), _readerArchive);
        Assert.True(await ArManager.Instance.InstallFromLocalArchive());
        Assert.Equal("5.1", ArManager.Instance.GetLocalVersion());
    }

    [Fact]
    public async Task A_web_install_reports_progress_and_ends_installed()
    {
        var events = new List<ArDownloadingArgs>();
        ArManager.Instance.Downloading += Record;
        try
        {
            await ArManager.Instance.InstallFromWeb();
        }
        finally
        {
            ArManager.Instance.Downloading -= Record;
        }

        // At least one progress event must show the whole archive received at 100 percent, and the
        // last event must report Installed.
        Assert.Contains(events, it => it.CurrentStatus == ArStatus.Downloading && it.BytesReceived == _readerArchive.Length
            && it.TotalBytesToReceive == _readerArchive.Length && it.PercentDownloaded == 100);
        Assert.Equal(ArStatus.Installed, events.Last().CurrentStatus);
        Assert.Equal(ArStatus.Installed, ArManager.Instance.CurrentStatus);
        Assert.Equal("5.1", InstalledVersion());

        void Record(object? sender, ArDownloadingArgs e) => events.Add(e);
    }

    [Fact]
    public async Task A_failing_download_ends_failed()
    {
        // The update info now points at a path the server answers with 404, so the install fails
        // and leaves no installation folder behind.
        _distribPath = "/Updates/missing.zip";

        await ArManager.Instance.InstallFromWeb();

        Assert.Equal(ArStatus.Failed, ArManager.Instance.CurrentStatus);
        Assert.False(Directory.Exists(ArManager.Instance.InstallationFolder));
    }

    [Fact]
    public async Task Start_up_finds_a_newer_reader_on_the_update_server()
    {
        // Nothing is installed yet, so Init reports Missing.
        ArManager.Instance.Init();
        Assert.Equal(ArStatus.Missing, ArManager.Instance.CurrentStatus);

        await ArManager.Instance.InstallFromWeb();
        _serverVersion = "5.2";
        ArManager.Instance.Init();

        // After 5.2 is offered, the test polls for up to 5 seconds (100 × 50 ms) for the status to
        // become NewVersionAvailable rather than reading it right after Init.
        for (int i = 0; i < 100 && ArManager.Instance.CurrentStatus != ArStatus.NewVersionAvailable; i++)
            await Task.Delay(50);
        Assert.Equal(ArStatus.NewVersionAvailable, ArManager.Instance.CurrentStatus);

        // Uninstall returns the reader to Missing and leaves no local version.
        ArManager.Instance.Uninstall();
        Assert.Equal(ArStatus.Missing, ArManager.Instance.CurrentStatus);
        Assert.Equal(string.Empty, ArManager.Instance.GetLocalVersion());
    }

    [Fact]
    public async Task The_ocr_add_on_installs_into_the_reader_folder()
    {
        // Wiring sets WinArFolder to the reader installation folder, so the add-on's files land in
        // its SuryaOcr subfolder. The reader itself still reports Missing, since its own files are
        // not in place.
        SuryaOcrManager.Instance.StartInstallation();
        await WaitForOcr();

        Assert.Equal(ArStatus.Installed, SuryaOcrManager.Instance.CurrentStatus);
        Assert.True(File.Exists(Path.Combine(SuryaOcrManager.Instance.WinArFolder, "SuryaOcr", "LordaZo.exe")));
        ArManager.Instance.RefreshStatus();
        Assert.Equal(ArStatus.Missing, ArManager.Instance.CurrentStatus);

        // A download path the server answers with 404 makes the add-on install end as Failed.
        SuryaOcrManager.Instance.DistribUrl = _server.Url + "/Updates/missing.zip";
        SuryaOcrManager.Instance.StartInstallation();
        await WaitForOcr();

        Assert.Equal(ArStatus.Failed, SuryaOcrManager.Instance.CurrentStatus);
    }

    [Fact]
    public async Task Offline_install_gives_back_the_unchanged_status_and_asks_nothing()
    {
        // Offline, the install raises exactly one event carrying the unchanged Missing status and
        // sends no request.
        LicensingManager.Instance.OfflineActivationAllowed = true;
        var events = new List<ArDownloadingArgs>();
        SuryaOcrManager.Instance.Init();
        SuryaOcrManager.Instance.Downloading += Record;
        try
        {
            SuryaOcrManager.Instance.StartInstallation();
            await WaitForOcr();
        }
        finally
        {
            SuryaOcrManager.Instance.Downloading -= Record;
        }

        Assert.Equal(ArStatus.Missing, Assert.Single(events).CurrentStatus);
        Assert.Empty(_server.Requests);

        void Record(object? sender, ArDownloadingArgs e) => events.Add(e);
    }

    /// <summary>
    /// Polls every 50 ms for up to 10 seconds while a download is in progress, and returns silently
    /// when time runs out, leaving the assertions to fail.
    /// </summary>
    private static async Task WaitForOcr()
    {
        for (int i = 0; i < 200 && SuryaOcrManager.Instance.IsDownloadInProgress(); i++)
            await Task.Delay(50);
    }

    public void Dispose()
    {
        _server.Dispose();
        // The singleton outlives this test, so offline mode is turned off again here.
        LicensingManager.Instance.OfflineActivationAllowed = false;
        Directory.Delete(_root, true);
    }
}
