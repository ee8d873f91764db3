/*
 * Runs two built console programs end to end through BuiltProgram. VoiceTest's data folder is
 * redirected by XDG_DATA_HOME to a temporary folder that xUnit creates anew for each test, since
 * it makes a new class instance per test. A failed run's output supplies a voice name, and the
 * tests then check exit codes, the saved WAV and pruning to the 20 newest results. CopyModels
 * works on the machine's real common application data folder, so its test records what was there
 * beforehand and removes only what it added.
 */
using Program.Tests.Support;
using Xunit;

namespace Program.Tests;

public class VoiceTestProgramTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("voicetest").FullName;

    private string ResultFolder => Path.Combine(_dataHome, "PelmenexLicenseManager3", "VoiceTest");

    private BuiltProgram.Result Run(params string[] args) =>
        BuiltProgram.Run("001_VoiceTest", "LicenseManager2.VoiceTest", new Dictionary<string, string> { ["XDG_DATA_HOME"] = _dataHome }, args);

    /// <summary>
    /// A voice that is not installed fails with -2; the installed voices it lists speak and keep their WAV.
    /// </summary>
    [Fact]
    public void Speaks_an_installed_voice_and_keeps_the_wav()
    {
        var missing = Run("No Such Voice");
        Assert.Equal(BuiltProgram.ExitCode(-2), missing.ExitCode);
        // The second output line is taken as the first voice listed after the failure message, so
        // this test depends on that output layout.
        string voice = missing.Output.Split('\n')[1].Trim();

        var result = Run(voice);

        Assert.Equal(0, result.ExitCode);
        // Exactly one WAV is expected because the result folder is new for this test.
        string wav = Assert.Single(Directory.GetFiles(ResultFolder, "*.wav"));
        byte[] audio = File.ReadAllBytes(wav);
        Assert.True(audio.Length > 1024);
        // A WAV file starts with "RIFF", then a 4-byte size, then "WAVE" at offset 8.
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(audio, 0, 4));
        Assert.Equal("WAVE", System.Text.Encoding.ASCII.GetString(audio, 8, 4));
    }

    [Fact]
    public void Without_a_voice_prints_the_usage()
    {
        var result = Run();

        Assert.Equal(BuiltProgram.ExitCode(-1), result.ExitCode);
        Assert.Contains("Usage: LicenseManager2.VoiceTest <voiceNameForSapi>", result.Output);
    }

    [Fact]
    public void Keeps_only_the_20_newest_results()
    {
        Directory.CreateDirectory(ResultFolder);
        for (int i = 0; i < 25; i++)
            File.WriteAllText(Path.Combine(ResultFolder, $"20200101-0000{i:00}_old.wav"), "old");
        string voice = Run("No Such Voice").Output.Split('\n')[1].Trim();

        Assert.Equal(0, Run(voice).ExitCode);

        var kept = Directory.GetFiles(ResultFolder, "*.wav").Select(Path.GetFileName).OrderBy(it => it).ToArray();
        Assert.Equal(20, kept.Length);
        // 25 old files plus 1 new one make 26, and keeping 20 drops the six oldest (000000 to
        // 000005), so 000006 sorts first and the new result sorts last.
        Assert.Equal("20200101-000006_old.wav", kept[0]);
        Assert.DoesNotContain("_old", kept[19]);
    }

    public void Dispose()
    {
        Directory.Delete(_dataHome, true);
    }
}

public class CopyModelsProgramTests : IDisposable
{
    private readonly string _source = Directory.CreateTempSubdirectory("models").FullName;
    /// <summary>
    /// A real machine-wide folder rather than a temporary one, which is why the constructor records
    /// its state.
    /// </summary>
    private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelmenex");
    private readonly string _voices;
    private readonly bool _rootExisted;
    private readonly string[] _filesBefore;

    public CopyModelsProgramTests()
    {
        _voices = Path.Combine(_root, "Voices");
        _rootExisted = Directory.Exists(_root);
        _filesBefore = Directory.Exists(_voices) ? Directory.GetFiles(_voices) : Array.Empty<string>();
    }

    [Fact]
    public void Copies_models_and_the_reader_archive_into_the_voices_folder()
    {
        // A unique prefix keeps the test's files apart from any already in the voices folder.
        string id = Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(_source, $"{id}-a.dat"), "model a");
        File.WriteAllText(Path.Combine(_source, $"{id}-b.dat"), "model b");
        File.WriteAllText(Path.Combine(_source, "WindowsPlayer_Signed.zip"), "reader");
        File.WriteAllText(Path.Combine(_source, $"{id}-notes.txt"), "notes");
        Directory.CreateDirectory(_voices);
        File.WriteAllText(Path.Combine(_voices, $"{id}-b.dat"), "already there");

        // Given the path of one model, the assertions expect the program to copy the .dat files
        // and the reader archive that sit beside it, leave other extensions behind and keep files
        // that already exist.
        var result = BuiltProgram.Run("002_LicenseManager2CopyModels", "LicenseManager2.CopyModels", new Dictionary<string, string>(), Path.Combine(_source, $"{id}-a.dat"));

        Assert.Equal(0, result.ExitCode);
        Assert.Equal("model a", File.ReadAllText(Path.Combine(_voices, $"{id}-a.dat")));
        Assert.Equal("already there", File.ReadAllText(Path.Combine(_voices, $"{id}-b.dat")));
        Assert.True(File.Exists(Path.Combine(_voices, "WindowsPlayer_Signed.zip")));
        Assert.False(File.Exists(Path.Combine(_voices, $"{id}-notes.txt")));
    }

    public void Dispose()
    {
        // A root that didn't exist is removed whole; otherwise only files absent before the test
        // are deleted, so earlier contents survive.
        if (!_rootExisted)
            Directory.Delete(_root, true);
        else
            foreach (var file in Directory.GetFiles(_voices).Except(_filesBefore))
                File.Delete(file);
        Directory.Delete(_source, true);
    }
}
