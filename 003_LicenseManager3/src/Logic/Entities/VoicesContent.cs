/*
 * Data types shared by the speech logic: voice descriptions with derived ordering and language
 * codes, default-voice selection per language, pronunciation dictionary entries with a text
 * storage form, data contract response types, per-sentence playback state, sox effect settings and
 * event argument types. Most are plain property bags. The logic lives in computed properties such
 * as Voice.IsPersonal, Voice.LanguageHexId, SapiVoice.Priority and the SoxSettings conversions
 * that SoxWrapper inserts into sox arguments.
 */
using LicenseManager3.Logic.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace LicenseManager3.Logic.Entities;

/// <summary>
/// Keeps the underlying failure as the inner exception alongside the message.
/// </summary>
public class ApiConnectionException : Exception
{
    public ApiConnectionException(string msg, Exception innerException) : base(msg, innerException)
    {
    }
}

/// <summary>
/// For each language, a selected voice is used only if its LanguageCode matches that language;
/// otherwise the first non-personal voice of that language in AllVoices is used.
/// </summary>
public class DefaultVoices
{
    public const string ENGLISH = "en";
    public const string RUSSIAN = "ru";
    public const string ARABIC = "ar";
    public const string HEBREW = "he";

    public Voice English { get; set; }

    public Voice DefaultEnglish { get { return GetDefaultVoice(English, ENGLISH); } }

    public Voice DefaultRussian { get { return GetDefaultVoice(Russian, RUSSIAN); } }

    public Voice DefaultArabic { get { return GetDefaultVoice(Arabic, ARABIC); } }

    public Voice DefaultHebrew { get { return GetDefaultVoice(Hebrew, HEBREW); } }

    /// <summary>
    /// Returns selectedVoice when it is set and its code matches. Otherwise it returns the first
    /// non-personal voice in AllVoices with that code, or null if there is none. AllVoices must be
    /// set whenever the fallback is reached, or the Where call throws.
    /// </summary>
    private Voice GetDefaultVoice(Voice selectedVoice, string languageCode)
    {
        if (selectedVoice != null && selectedVoice.LanguageCode == languageCode) return selectedVoice;
        return AllVoices.Where(it => !it.IsPersonal && it.LanguageCode == languageCode).FirstOrDefault();
    }

    public Voice Russian { get; set; }

    public Voice Arabic { get; set; }

    public Voice Hebrew { get; set; }
    public List<Voice> AllVoices { get; set; }
}
[System.Diagnostics.DebuggerDisplay("{SourceWord} -> {Pronunciation}")]
public class DictionaryItem
{
    public string Source { get; set; }
    public string Substitute { get; set; }

    /// <summary>
    /// Унифицированная строка для ручного (текстового) хранения записи
    /// </summary>
    public string ToCombinedRow()
    {
        // Tab-separated, unlike the '=' form of ToStorageLine. The storage-line constructor does
        // not parse this form.
        return Source + "\t" + Substitute;
    }
    public DictionaryItem()
    {
    }

    public DictionaryItem(string sourceWord, string pronunciation)
    {
        Source = sourceWord;
        Substitute = pronunciation;
    }

    /// <summary>
    /// Parses a Source=Substitute line. A line with no '=' or with more than one throws, so neither
    /// part can contain '='. Example: "Dr=Doctor" gives Source "Dr" and Substitute "Doctor".
    /// </summary>
    public DictionaryItem(string storageLine)
    {
        string[] a = storageLine.Split(new[] { '=' });
        if (a.Length != 2)
            throw new ArgumentException("Wrong dictionary row: [" + storageLine + "]");
        Source = a[0];
        Substitute = a[1];
    }

    public string ToStorageLine()
    {
        return Source + "=" + Substitute;
    }

}
[DataContract]
public class EncryptedKeyDataResponse
{
    [DataMember(Name = "encryptedContent")]
    public string EncryptedContent { get; set; }
}
/// <summary>
/// Property names map to camelCase keys. ExpiryDate stays a string and is not parsed here.
/// </summary>
[DataContract]
public class ExpiryDateResponse
{
    [DataMember(Name = "expiryDate")]
    public string ExpiryDate { get; set; }

    [DataMember(Name = "purchasePage")]
    public string PurchasePage { get; set; }

    [DataMember(Name = "encryptedContent")]
    public string EncryptedContent { get; set; }
}

public class IsPaidResponse
{
    public bool IsPaid { get; set; }
}

[System.Diagnostics.DebuggerDisplay("{OrderNumber}: {Text}")]
public class PlaySentence
{
    public int OrderNumber { get; set; }

    public string Text { get; set; }

    public PlayRequest Request { get; set; }

    /// <summary>
    /// Created unsignaled for every sentence, so a wait on it blocks until Set is called.
    /// </summary>
    public System.Threading.ManualResetEvent ReadyWaiter { get; set; } = new System.Threading.ManualResetEvent(false);

    public MemoryStream Audio { get; set; }

    public PlaySentence(PlayRequest request, string text)
    {
        Request = request;
        Text = text;
    }

}
/// <summary>
/// Integer user settings, plus the derived strings that ChangeAudio inserts into the sox command
/// line.
/// </summary>
[DataContract]
public class SoxSettings
{
    [DataMember(Name = "rate")]
    public int Rate { get; set; }

    internal string RateReal
    {
        // Each rate step adds 5 percent of the base 1.2. Rate 0 gives "1.2", and Rate 10 gives (1
        // + 0.5) * 1.2 = "1.8". Invariant culture keeps the dot as decimal separator regardless of
        // system locale.
        get { return ((1.0 + (Rate / 20.0)) * 1.2).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }
    }

    [DataMember(Name = "bass")]
    public int Bass { get; set; }
    internal string BassReal
    {
        // Shifted by -6: Bass 0 gives "-6" and Bass 6 gives "0".
        get { return (Bass - 6).ToString("0"); }
    }

    [DataMember(Name = "treble")]
    public int Treble { get; set; }
    internal string TrebleReal
    {
        // Shifted by +6 with an explicit sign: Treble 0 gives "+6", Treble -10 gives "-4" and
        // Treble -6 gives "0".
        get { return (Treble + 6).ToString("+#;-#;0"); }
    }

    [DataMember(Name = "pitch")]
    public int Pitch { get; set; }

    internal string PitchReal
    {
        // sox pitch takes cents, so each step is 100 cents. Pitch 2 gives "200" and Pitch -1 gives
        // "-100".
        get { return (Pitch * 100).ToString("0"); }
    }

    /// <summary>
    /// Checks only the raw integers. For all-zero settings the sox strings are still tempo 1.2,
    /// bass -6 and treble +6.
    /// </summary>
    public bool IsCustomized { get { return Rate != 0 || Bass != 0 || Treble != 0 || Pitch != 0; } }
}

[System.Diagnostics.DebuggerDisplay("{Name}, IsPersonal: {IsPersonal}")]
public class Voice : ISapiVoice
{
    /// <summary>
    /// Explicit override for IsPersonal. Null means the value is derived from Age, Name and
    /// VoiceType.
    /// </summary>
    private bool? _isPersonal = null;
    public const string AGE_CHILD = "Child";
    public const string AGE_TEEN = "Teen";
    public const string AGE_ADULT = "Adult";
    public const string AGE_ELDER = "Elder";



    public string Id { get; set; }
    public string ExternalId { get; set; }
    public string Locale { get; set; }
    public string LanguageName { get; set; }
    public string LanguageCode { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public string LanguageHexId
    {
        // Checks locale first, then language code, and returns a fixed number as lowercase hex
        // without a prefix; for example, 1033 gives "409". Order matters because the en_GB and
        // en_AU locales must be tested before the generic en rule. Any language not listed throws
        // NotSupportedException, including when both Locale and LanguageCode are null.
        get
        {
            if (Locale == "en_US") return Convert.ToString(1033, 16);
            if (Locale == "en_GB") return Convert.ToString(2057, 16);
            if (Locale == "en_AU") return Convert.ToString(3081, 16);
            if (LanguageCode == "en") return Convert.ToString(1033, 16);
            if (LanguageCode == "ru") return Convert.ToString(1049, 16);
            if (LanguageCode == "ar") return Convert.ToString(1025, 16);
            if (LanguageCode == "he") return Convert.ToString(1037, 16);
            if (LanguageCode == "es") return Convert.ToString(3082, 16);
            if (LanguageCode == "de" || Locale == "de-DE" || Locale == "de-CH" || Locale == "de-AT") return Convert.ToString(1031, 16);
            if (Locale == "pt-PT") return Convert.ToString(2070, 16);
            if (LanguageCode == "pt" || Locale == "pt-BR") return Convert.ToString(1046, 16);
            if (LanguageCode == "fr" || Locale == "fr-CA" || Locale == "fr-FR") return Convert.ToString(1036, 16);
            if (LanguageCode == "zh") return Convert.ToString(2052, 16);
            throw new NotSupportedException(LanguageCode);
        }
    }
    public string Accent { get; set; }
    public string Name { get; set; }
    public string NameForSapi
    {
        get
        {
            // Adds the PELMENEX prefix unless the name already starts with pelmenex or personal in
            // any letter case, so the prefix is never doubled; "Anna" becomes "PELMENEX Anna". A
            // null Name throws.
            var trimmedLower = Name.ToLower().Trim();
            if (trimmedLower.StartsWith("pelmenex") || trimmedLower.StartsWith("personal")) return Name;
            else return "PELMENEX " + Name;
        }
    }
    public string Gender { get; set; }
    public string SampleUrl { get; set; }
    public string StorageUrl { get; set; }
    public string DownloadedPath { get; set; }
    public bool IsDownloaded { get; set; }
    public string Age { get; set; }
    public VoiceType VoiceType { get; set; }

    public string UniqueName { get { return $"{VoiceType}@{ExternalId}"; } }

    public int Version { get; set; }

    public bool IsOldVersion { get; set; }
    public bool IsRemoved { get; set; }
    public bool IsRecommended { get; set; }

    public bool IsImprovedHebrewOcr { get; set; }

    public bool IsPersonal
    {
        get
        {
            // An explicitly set value wins over the heuristic below.
            if (_isPersonal.HasValue) return _isPersonal.Value;

            // All conditions must hold: Age is empty; the name does not start with PELMENEX or
            // Acapela (case-sensitive); it has a Kolishi_ or personal_ prefix or contains letters
            // followed by an underscore and digits; and the voice is not an installed system
            // voice. The regex is unanchored, so "Anna_12" and "My Anna_3x" both match.
            if (string.IsNullOrWhiteSpace(Age)
                && !Name.StartsWith("PELMENEX")
                && !Name.StartsWith("Acapela")
                && (Name.StartsWith("Kolishi_") || Name.StartsWith("personal_") || Regex.IsMatch(Name, @"\p{L}*_\d{1,4}"))
                && VoiceType != VoiceType.ExternalSAPI) return true;
            return false;
        }
        set { _isPersonal = value; }
    }
    public override string ToString()
    {
        return Name;
    }
    /// <summary>
    /// Personal voices fall in the 10000 range and others in the 20000 range, and age order is
    /// added on top, so a personal adult voice gives 10003.
    /// </summary>
    public int TotalDisplayOrder { get { return (IsPersonal ? 10000 : 20000) + AgeDisplayOrder; } }
    public int PossibleSentenceCount
    {
        get
        {
            // Parses the second underscore-separated part of Name: "Anna_250" gives 250, and a
            // missing or non-numeric part gives 0.
            int res = 0;
            var nameParts = Name.Split('_');
            if (nameParts.Length >= 2) int.TryParse(nameParts[1], out res);
            return res;
        }
    }

    public int AgeDisplayOrder
    {
        get
        {
            // Child 1, Teen 2, Adult 3. Any other or missing age gets 4 and sorts last.
            int res = 0;
            if (Age == AGE_CHILD) res = 1;
            else if (Age == AGE_TEEN) res = 2;
            else if (Age == AGE_ADULT) res = 3;
            else res = 4;
            return res;
        }

    }

    public Voice()
    {
    }

    /// <summary>
    /// Only en-*, ru-RU and ar-* cultures set LanguageCode. Other cultures leave it null, and
    /// LanguageHexId then throws for such a voice.
    /// </summary>
    public Voice(System.Speech.Synthesis.InstalledVoice installed)
    {
        Name = installed.VoiceInfo.Name;
        ExternalId = installed.VoiceInfo.Id;
        VoiceType = VoiceType.ExternalSAPI;
        if (installed.VoiceInfo.Culture.Name.StartsWith("en-"))
        {
            LanguageCode = "en";
        }
        else if (installed.VoiceInfo.Culture.Name == "ru-RU")
        {
            LanguageCode = "ru";
        }
        else if (installed.VoiceInfo.Culture.Name.StartsWith("ar-"))
        {
            LanguageCode = "ar";
        }
    }
}

[System.Diagnostics.DebuggerDisplay("{Name}")]
public class SapiVoice
{
    private int _priority = 0;
    public System.Speech.Synthesis.VoiceInfo Token { get; set; }

    public string Name { get; set; }

    public int Priority
    {
        get
        {
            // Computed once and cached, with 0 meaning not yet computed. A name with an underscore
            // takes the number after its first underscore, so "anna_5" gives 5; a non-numeric part
            // makes TryParse store 0, so it is recomputed on every read and stays 0. Names without
            // an underscore get 1, 10 or 20 from the listed substrings, and int.MaxValue
            // otherwise.
            if (_priority == 0)
            {
                _priority = int.MaxValue;
                string name = Name.ToLower();
                if (name.Contains('_'))
                {
                    int.TryParse(name.Split('_')[1], out _priority);
                }
                else if (name.Contains("hazel"))
                {
                    _priority = 1;
                }
                else if (name.Contains("zira"))
                {
                    _priority = 10;
                }
                else if (name.Contains("david"))
                {
                    _priority = 20;
                }
            }
            return _priority;

        }
    }

    public override string ToString()
    {
        // Removes every case-sensitive "PELMENEX " occurrence for display.
        return Name.Replace("PELMENEX ", string.Empty);
    }
}

public class Mp3CreatedArgs : EventArgs
{
    public MemoryStream Mp3 { get; set; }

    public Mp3CreatedArgs(MemoryStream mp3)
    {
        Mp3 = mp3;
    }
}

public class ArDownloadingArgs : EventArgs
{
    public ArStatus CurrentStatus { get; private set; }
    public int PercentDownloaded { get; private set; }
    public long BytesReceived { get; private set; }
    public long TotalBytesToReceive { get; private set; }

    /// <summary>
    /// Byte counts default to 0 when only a status and percentage are reported.
    /// </summary>
    public ArDownloadingArgs(ArStatus status, int percentDownloaded, long bytesReceived = 0, long totalBytesToReceive = 0)
    {
        CurrentStatus = status;
        PercentDownloaded = percentDownloaded;
        BytesReceived = bytesReceived;
        TotalBytesToReceive = totalBytesToReceive;
    }

}

public class PlayRequest
{
    public int Rate { get; set; }

    public int Pitch { get; set; }

    public string Text { get; set; }

    public ISapiVoice Voice { get; set; }
}
