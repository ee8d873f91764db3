/*
 * Checks that DictionaryManager, given a key source that reports no saved licence key, saves a
 * dictionary in two forms: tab-separated lines in its combined text file, and storage lines that
 * GetDictionary reads back. The shared singleton is pointed at a temporary folder, which Dispose
 * deletes.
 */
using LicenseManager3.Logic;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Interfaces;
using Xunit;

namespace Program.Tests;

public class DictionaryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dictionary").FullName;

    /// <summary>
    /// Stands for a machine where no licence key is saved (the program reads it from the registry).
    /// </summary>
    private sealed class NoSavedKey : ICryptlexKey
    {
        public string? GetSavedLicenseKey() => null;
    }

    [Fact]
    public async Task Without_a_licence_key_the_dictionary_is_kept_in_its_file()
    {
        var dictionary = DictionaryManager.Instance;
        // The singleton keeps these settings between tests, so every one that SaveDictionary and
        // GetDictionary depend on is set again here.
        dictionary.Key = new NoSavedKey();
        dictionary.Ixnotra = IxnotraManager.Instance;
        dictionary.GenderVoiceSource = GenderVoiceManager.Instance;
        dictionary.StorageFileName = Path.Combine(_folder, "dictionary.ini");
        dictionary.CombinedDictionaryTxt = Path.Combine(_folder, "combinedDictionary.txt");

        await dictionary.SaveDictionary(new[] { new DictionaryItem("שלום", "shalom") });

        // The combined file separates the word from its replacement with a tab. The storage line
        // read back joins them with "=" instead.
        Assert.Equal(new[] { "שלום\tshalom" }, File.ReadAllLines(dictionary.CombinedDictionaryTxt));
        Assert.Equal("שלום=shalom", Assert.Single(await dictionary.GetDictionary()).ToStorageLine());
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }
}
