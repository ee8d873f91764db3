/*
 * Hebrew script detector with code "he". The filtration range covers only the main Hebrew block,
 * while CharRange also admits 0xFB00–0xFB1C and two single code points.
 */
namespace LicenseManager3.Logic.Entities.Languages;

public class Hebrew : LanguageBase
{
    public const string CODE = "he";

    public override string Code
    {
        get { return CODE; }
    }

    public override string FiltrationRegex
    {
        get { return "\u0590-\u05FF"; }
    }

    protected override int[,] CharRange
    {
        get
        {
            return new[,]
            {
                {0x0590, 0x05F4},
                {0xFB00, 0xFB1C},
                {0x202A, 0x202A},
                {0x20AA, 0x20AA}
            };
        }
    }
}
