/*
 * Base for the script detectors. Each subclass supplies inclusive code ranges, a language code and
 * a filtration range string without brackets. This class decides whether a text is mainly in that
 * script: it passes when more than half of its counted characters fall inside the ranges. Line
 * feeds, spaces, dollar signs, periods and ASCII digits are left out of the count.
 */
namespace LicenseManager3.Logic.Entities.Languages;

public abstract class LanguageBase
{
    protected abstract int[,] CharRange { get; }

    public abstract string Code { get; }

    public abstract string FiltrationRegex { get; }

    /// <summary>
    /// Scans the rows in order; both bounds are inclusive, and a row with equal bounds admits one
    /// code point.
    /// </summary>
    public bool IsSuitableChar(int chr)
    {
        var res = false;

        for (var i = 0; i <= CharRange.GetUpperBound(0); i++)
            if (chr >= CharRange[i, 0] && chr <= CharRange[i, 1])
            {
                res = true;
                break;
            }

        return res;
    }

    public bool IsSuitableText(string text)
    {
        return IsSuitableText(text.ToCharArray().Select(item => (int) item));
    }

    bool IsSystemChar(int chr)
    {
        switch (chr)
        {
            case 10:
            case 32:
            case 36:
            case 46:
                return true;
            default:
                if (chr >= 48 && chr <= 57)
                    return true;
                return false;
        }
    }

    /// <summary>
    /// The early break compares against half of the full count, system characters included. The
    /// final test recomputes half from arrLen, which has only lost the system characters seen
    /// before the break. Example for English with "ab 1": count is 4 and half is 2; a and b make
    /// cnt 2, the space and 1 drop arrLen to 2, half becomes 1, and 2 &gt; 1 gives true.
    /// </summary>
    public bool IsSuitableText(IEnumerable<int> charCodes)
    {
        var half = charCodes.Count() / 2;
        var cnt = 0;

        var arrLen = charCodes.Count();

        if (arrLen > 0)
        {
            foreach (var item in charCodes)
            {
                if (IsSystemChar(item))
                {
                    arrLen--;
                    continue;
                }

                if (IsSuitableChar(item))
                    cnt++;

                if (cnt > half)
                    break;
            }
        }

        half = arrLen / 2;

        // An empty or system-only text leaves arrLen at 0, which equals half, so it returns true.
        return cnt > half || arrLen == half;
    }
}
