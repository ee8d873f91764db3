/*
 * Holds three test classes. UpdateCheckTests compares a local version list with a server list of
 * three apps. VoiceQueueTests drives VoiceDownloadManager through a download method that waits for
 * the test's signal before it finishes. VoiceDownloadTests runs ResumableDownloader against a
 * server that sends a 20-character archive either whole or from a requested offset.
 */
using System.Text;
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Entities.Updater;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using LicenseManager3.Logic.Interfaces;
using Newtonsoft.Json;
using Program.Tests.Support;
using Xunit;
using Reply = Program.Tests.Support.FakeServer.Reply;

namespace Program.Tests;

public class UpdateCheckTests : IDisposable
{
    private readonly FakeServer _server;
    private readonly string _root;

    public UpdateCheckTests()
    {
        // Every path gets the same list, so the update info URL receives it.
        _server = new FakeServer(request => Reply.Json(new AppVersions
        {
            Apps = new[]
            {
                new AppVersion { Code = "LicenseManager", Name = "LicenseManager", Version = "3.1" },
                new AppVersion { Code = "LordaZo", Name = "LordaZo", Version = "5.1" },
                new AppVersion { Code = "Engine", Name = "Engine", Version = "2.0" }
            }
        }));
        _root = Wiring.Setup(_server.Url);
    }

    [Fact]
    public async Task Returns_exactly_the_new_and_changed_apps()
    {
        // Locally LicenseManager is at 3.0 and LordaZo at 5.1. The changed LicenseManager 3.1 and
        // the new Engine 2.0 come back in the server's order, and the unchanged LordaZo is left
        // out.
        File.WriteAllText(UpdateManager.Instance.LocalInfoPath, JsonConvert.SerializeObject(new AppVersions
        {
            Apps = new[]
            {
                new AppVersion { Code = "LicenseManager", Name = "LicenseManager", Version = "3.0" },
                new AppVersion { Code = "LordaZo", Name = "LordaZo", Version = "5.1" }
            }
        }));

        var changes = await UpdateManager.Instance.GetNewVersions();

        Assert.Equal(new[] { "LicenseManager 3.1", "Engine 2.0" }, changes.Select(it => $"{it.Code} {it.Version}"));
    }

    [Fact]
    public async Task Without_local_versions_takes_the_servers_list_as_installed()
    {
        // With no local file, nothing is reported as new, and the server's list is written as the
        // local list.
        Assert.Empty(await UpdateManager.Instance.GetNewVersions());

        var local = JsonConvert.DeserializeObject<AppVersions>(File.ReadAllText(UpdateManager.Instance.LocalInfoPath))!;
        Assert.Equal(new[] { "LicenseManager 3.1", "LordaZo 5.1", "Engine 2.0" }, local.Apps.Select(it => $"{it.Code} {it.Version}"));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }
}

public class VoiceQueueTests
{
    /// <summary>
    /// Each call records the voice, signals Started, then blocks until the test releases Finish, so
    /// the test decides when each download returns.
    /// </summary>
    private sealed class GatedDownload : IVoiceDownloadMethod
    {
        public readonly SemaphoreSlim Started = new(0);
        public readonly SemaphoreSlim Finish = new(0);
        public readonly List<string> Voices = new();

        public async Task<bool> PerformDownloadVoice(Voice voice)
        {
            Voices.Add(voice.Id);
            Started.Release();
            await Finish.WaitAsync();
            return true;
        }
    }

    /// <summary>
    /// Tells when the queue has seen an abort.
    /// </summary>
    private sealed class AbortSignal : ILogging
    {
        public readonly SemaphoreSlim Aborted = new(0);

        /// <summary>
        /// Releases Aborted only for the exact "Downloading aborted" message; every other log call
        /// is ignored.
        /// </summary>
        public void LogInfo(string message, string details = null)
        {
            if (message == "Downloading aborted")
                Aborted.Release();
        }

        public void LogDebug(string message, string details = null) { }
        public void LogError(string message, string details) { }
        public void LogFatalError(string message, string details) { }
        public void LogError(string message, Exception ex) { }
        public void LogFatalError(string message, Exception ex) { }
    }

    [Fact]
    public async Task A_running_download_counts_and_voices_started_after_an_abort_are_downloaded()
    {
        var method = new GatedDownload();
        var signal = new AbortSignal();
        var queue = VoiceDownloadManager.Instance;
        queue.Log = signal;
        queue.DownloadMethod = method;

        queue.StartDownload(new Voice { Id = "first", Name = "First" });
        Assert.True(await method.Started.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(queue.IsDownloading);
        // Releasing Finish before the abort lets the first download return.
        method.Finish.Release();

        queue.AbortDownloading();
        Assert.True(await signal.Aborted.WaitAsync(TimeSpan.FromSeconds(5)));
        // The second release leaves a permit waiting, so the second download returns right after
        // it starts. Voices then lists both ids in the order they started.
        method.Finish.Release();
        queue.StartDownload(new Voice { Id = "second", Name = "Second" });

        Assert.True(await method.Started.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { "first", "second" }, method.Voices);
        await LicensingManager.Instance.WaitSampleDownloading();
    }
}

public class VoiceDownloadTests : IDisposable
{
    /// <summary>
    /// All characters are ASCII, so the 20 characters are also 20 bytes.
    /// </summary>
    private const string ARCHIVE = "0123456789abcdefghij";
    private readonly string _partial = Path.Combine(Directory.CreateTempSubdirectory("voice").FullName, "voice.v1.partial");
    private readonly FakeServer _server;
    private bool _rangeSatisfiable = true;

    public VoiceDownloadTests()
    {
        // A request without Range gets the whole archive with status 200. With a Range header and
        // _rangeSatisfiable set, it gets the rest from the start offset with status 206. For
        // example, "bytes=8-" gives the 12 bytes "89abcdefghij" with Content-Range "bytes
        // 8-19/20". With _rangeSatisfiable cleared, the answer is 416.
        _server = new FakeServer(request =>
        {
            if (request.Range == null)
                return Reply.Text(ARCHIVE);
            if (!_rangeSatisfiable)
                return Reply.Empty(416);
            // Only the open-ended form "bytes=N-" is parsed.
            int from = int.Parse(request.Range.Replace("bytes=", "").TrimEnd('-'));
            return new Reply(206, Encoding.ASCII.GetBytes(ARCHIVE[from..]),
                new Dictionary<string, string> { ["Content-Range"] = $"bytes {from}-{ARCHIVE.Length - 1}/{ARCHIVE.Length}" });
        });
    }

    /// <summary>
    /// Each progress callback adds the received byte count to the list when one is given.
    /// </summary>
    private Task Download(List<long>? progress = null) =>
        ResumableDownloader.DownloadAsync(_server.Url + "/voice.dat", _partial, LogManager.Instance, (received, total) => progress?.Add(received), CancellationToken.None);

    [Fact]
    public async Task A_partial_file_is_completed_with_a_range_request()
    {
        // The first 8 characters are already on disk, so the single request asks for "bytes=8-".
        // The downloader appends the remaining 12, and the last progress value is 20.
        File.WriteAllText(_partial, ARCHIVE[..8]);
        var progress = new List<long>();

        await Download(progress);

        Assert.Equal("bytes=8-", Assert.Single(_server.Requests).Range);
        Assert.Equal(ARCHIVE, File.ReadAllText(_partial));
        Assert.Equal(ARCHIVE.Length, progress.Last());
    }

    [Fact]
    public async Task An_unsatisfiable_range_starts_over()
    {
        // The 416 answer makes the download throw IOException and delete the partial file. With no
        // partial file left, the next download sends no Range and gets the whole archive, even
        // though ranges are still refused.
        File.WriteAllText(_partial, "not a prefix of the archive at all");
        _rangeSatisfiable = false;

        await Assert.ThrowsAsync<IOException>(() => Download());
        Assert.False(File.Exists(_partial));

        await Download();
        Assert.Null(_server.Requests.Last().Range);
        Assert.Equal(ARCHIVE, File.ReadAllText(_partial));
    }

    public void Dispose()
    {
        _server.Dispose();
        // The partial file sits in its own temporary folder, which is deleted as a whole.
        Directory.Delete(Path.GetDirectoryName(_partial)!, true);
    }
}
