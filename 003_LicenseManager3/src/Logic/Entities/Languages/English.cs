/*
 * ASCII-only Latin detector: only A–Z and a–z count, so accented letters make a text less English.
 */
namespace LicenseManager3.Logic.Entities.Languages;

public class English : LanguageBase
{
    public const string CODE = "en";

    public override string Code
    {
        get { return CODE; }
    }

    public override string FiltrationRegex
    {
        get { return "a-zA-Z"; }
    }

    protected override int[,] CharRange
    {
        get { return new[,] {{0x0041, 0x005A}, {0x0061, 0x007A}}; }
    }
}
