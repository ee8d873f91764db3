/*
 * Arabic script detector with code "ar", a filtration range string and CharRange rows for
 * LanguageBase's character tests.
 */
namespace LicenseManager3.Logic.Entities.Languages;

public class Arabic : LanguageBase
{
    public override string Code
    {
        get { return "ar"; }
    }

    /// <summary>
    /// The rows above 0xFFFF stand as their UTF-16 surrogate units, as a character class matches
    /// single units.
    /// </summary>
    public override string FiltrationRegex
    {
        get { return "\u0600-ۿݐ-ݿࢠ-ࣿﭐ-﷿ﹰ-\uFEFF\uD803\uDE60-\uDE7F\uD83B\uDC70-\uDCBF\uDD00-\uDD4F\uDE00-\uDEFF"; }
    }

    /// <summary>
    /// Rows above 0xFFFF can only match when IsSuitableText receives code point values directly,
    /// because the string overload passes single UTF-16 units.
    /// </summary>
    protected override int[,] CharRange
    {
        get
        {
            return new[,]
            {
                {0x0600, 0x06FF},
                {0x0750, 0x077F},
                {0x08A0, 0x08FF},
                {0xFB50, 0xFDFF},
                {0xFE70, 0xFEFF},
                {0x10E60, 0x10E7F},
                {0x1EC70, 0x1ECBF},
                {0x1ED00, 0x1ED4F},
                {0x1EE00, 0x1EEFF}
            };
        }
    }
}
