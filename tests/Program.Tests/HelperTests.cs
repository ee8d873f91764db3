/*
 * Exercises several helpers. ConsoleHelper.CallCmd runs external programs. HttpHelper appends a
 * query parameter. The Arabic language supplies a filtration pattern. LogManager must keep writing
 * after its last records have been read. Only the log test touches a shared singleton.
 */
using System.Text.RegularExpressions;
using LicenseManager3.Logic.Entities.Languages;
using LicenseManager3.Logic.Helpers;
using LicenseManager3.Logic.Infrastructure;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The helpers that the converters, downloads, log and text filters rest on.
/// </summary>
public class HelperTests
{
    [Fact]
    public void Converter_calls_keep_paths_with_spaces_whole_and_read_long_output()
    {
        // The folder name ends in a space and both file names contain one, so an argument split at
        // a space would make cp fail and the copied text would not match.
        string folder = Directory.CreateTempSubdirectory("with space ").FullName;
        try
        {
            string source = Path.Combine(folder, "in put.wav");
            File.WriteAllText(source, "wav");

            string copied = ConsoleHelper.CallCmd("/bin/cp", source, Path.Combine(folder, "out put.wav"));
            // head prints 300000 zero bytes, which checks that long output is read to its end
            // rather than cut short.
            string printed = ConsoleHelper.CallCmd("/usr/bin/head", "-c", "300000", "/dev/zero");

            Assert.StartsWith("[ExitCode: 0]", copied);
            Assert.Equal("wav", File.ReadAllText(Path.Combine(folder, "out put.wav")));
            Assert.StartsWith("[ExitCode: 0]", printed);
            // The result is the 13-character "[ExitCode: 0]" prefix followed by all the program's
            // output, so 300000 bytes of output give a length of 300013.
            Assert.Equal(300000 + "[ExitCode: 0]".Length, printed.Length);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Adding_a_query_parameter_keeps_the_others_and_escapes_its_value()
    {
        string url = HttpHelper.AddQueryParamToUrl("http://127.0.0.1:8080/voice.dat?token=YWJjZA==&v=1", "ext", "a&b=c");

        // Only the new value is percent-escaped, with & becoming %26 and = becoming %3D. The
        // existing token, with its trailing "==", and the v parameter stay as they were.
        Assert.Equal("http://127.0.0.1:8080/voice.dat?token=YWJjZA==&v=1&ext=a%26b%3Dc", url);
    }

    [Fact]
    public void The_arabic_filter_admits_arabic_letters_only()
    {
        // FiltrationRegex is placed inside a character class anchored at both ends, so the pattern
        // accepts exactly one character. Latin, Cyrillic and Hebrew letters must all fail it.
        var arabicLetter = new Regex($"^[{new Arabic().FiltrationRegex}]$");

        Assert.Matches(arabicLetter, "ب");
        Assert.DoesNotMatch(arabicLetter, "a");
        Assert.DoesNotMatch(arabicLetter, "я");
        Assert.DoesNotMatch(arabicLetter, "א");
    }

    [Fact]
    public async Task Logging_goes_on_after_the_last_records_are_read()
    {
        LogManager.Instance.LogInfo("Before reading the log", null);
        await LogManager.Instance.GetLastRecords(10);

        // A new GUID for each run lets the search tell this record apart from any written earlier
        // to the same log.
        string marker = Guid.NewGuid().ToString();
        LogManager.Instance.LogInfo("After reading the log", marker);

        string records = string.Empty;
        // The record may appear in the log only after a delay, so the log is read up to 20 times,
        // 100 ms apart (about 2 seconds), until the marker shows up.
        for (int attempt = 0; attempt < 20 && !records.Contains(marker); attempt++)
        {
            await Task.Delay(100);
            records = await LogManager.Instance.GetLastRecords(10);
        }
        Assert.Contains(marker, records);
    }
}
