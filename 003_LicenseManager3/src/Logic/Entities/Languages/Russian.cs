/*
 * Cyrillic detector covering only 0x0410–0x044F, the basic upper and lower case letters.
 */
namespace LicenseManager3.Logic.Entities.Languages;

public class Russian : LanguageBase
{
    public override string Code
    {
        get { return "ru"; }
    }

    public override string FiltrationRegex
    {
        get { return "А-Яа-я"; }
    }

    protected override int[,] CharRange
    {
        get { return new[,] {{0x0410, 0x042F}, {0x0430, 0x044F}}; }
    }
}
