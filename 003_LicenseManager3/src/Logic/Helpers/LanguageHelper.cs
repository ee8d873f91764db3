/*
 * Detects which of a fixed set of languages a text or character belongs to by asking four language
 * objects in turn. The objects are created once in static fields and shared by all calls. Their
 * order in _allLanguage decides the result when several accept the same input, with Hebrew tried
 * first. FiltrationRegex concatenates each language's pattern fragment, and a separate switch maps
 * integer codes to replacement strings.
 */
#region using
using System.Collections.Generic;
using System.Linq;
using LicenseManager3.Logic.Entities.Languages;
#endregion

namespace LicenseManager3.Logic.Helpers
{
    public static class LanguageHelper
    {
        private static Hebrew _hebrew = new Hebrew();
        private static Russian _russian = new Russian();
        private static English _english = new English();
        private static Arabic _arabic = new Arabic();
        /// <summary>
        /// ParseLanguage and IsKnownChar stop at the first match, so the order Hebrew, Russian,
        /// English, Arabic decides ties.
        /// </summary>
        private static LanguageBase[] _allLanguage = { _hebrew, _russian, _english, _arabic };

        public static string ParseLanguage(string text)
        {
            // Returns the code of the first language whose IsSuitableText accepts the text, or an
            // empty string when none does.
            foreach (var item in _allLanguage)
            {
                if (item.IsSuitableText(text))
                {
                    return item.Code;
                }
            }
            return string.Empty;

        }

        #region private methods

        /// <summary>
        /// Maps each listed integer code to a fixed replacement string. Some entries give a space
        /// or an empty string, and any code not listed gives a single space, so the result is never
        /// null.
        /// </summary>
        internal static string ReplaceFb2x(int code)
        {
            switch (code)
            {
                case 64288:
                    return "ע";
                case 64289:
                    return "א";
                case 64290:
                    return "ד";
                case 64291:
                    return "ה";
                case 64292:
                    return "כ";
                case 64293:
                    return "ל";
                case 64294:
                    return "ם";
                case 64295:
                    return "ר";
                case 64296:
                    return "ת";
                case 64297:
                    return " ";
                case 64298:
                    return "ש";
                case 64299:
                    return "ש";
                case 64300:
                    return "ש";
                case 64301:
                    return "ש";
                case 64302:
                    return "אַ";
                case 64303:
                    return "אָ";
                case 64304:
                    return "א";
                case 64305:
                    return "בּ";
                case 64306:
                    return "ג";
                case 64307:
                    return "ד";
                case 64308:
                    return "ה";
                case 64309:
                    return "ו";
                case 64310:
                    return "ז";
                case 64311:
                    return "ח";
                case 64312:
                    return "ט";
                case 64313:
                    return "י";
                case 64314:
                    return "ךּ";
                case 64315:
                    return "כּ";
                case 64316:
                    return "ל";
                case 64317:
                    return " ";
                case 64318:
                    return "מ";
                case 64319:
                    return " ";
                case 64320:
                    return "נ";
                case 64321:
                    return "ס";
                case 64322:
                    return "";
                case 64323:
                    return "ףּ";
                case 64324:
                    return "פּ";
                case 64325:
                    return "";
                case 64326:
                    return "צ";
                case 64327:
                    return "ק";
                case 64328:
                    return "ר";
                case 64329:
                    return "ש";
                case 64330:
                    return "ת";
                case 64331:
                    return "ו";
                case 64332:
                    return "ב";
                case 64333:
                    return "כ";
                case 64334:
                    return "פ";
                case 64335:
                    return "א";
                default:
                    return " ";
            }
        }
        /// <summary>
        /// Returns the character codes that remain after removing digits, the listed punctuation
        /// and symbols, the space and one specific code. Letters and all other characters,
        /// including tabs and newlines, pass through; for "Ab 1," the result is 65 and 98.
        /// </summary>
        private static IEnumerable<int> FilterText(string text)
        {
            return text.ToCharArray().Where(item =>
                    !(
                    (item >= '0' && item <= '9') ||
                    item == ',' ||
                    item == '.' ||
                    item == ' ' ||
                    item == '?' ||
                    item == '!' ||
                    item == '\'' ||
                    item == '\"' ||
                    item == '-' ||
                    item == ':' ||
                    item == ';' ||
                    item == '%' ||
                    item == '$' ||
                    item == '#' ||
                    item == '+' ||
                    item == '/' ||
                    item == '\"' ||
                    (item == 64258)))
                    .Select(item => (int)item);
        }
        #endregion
        public static bool IsEnglishChar(int charCode)
        {
            return _english.IsSuitableChar(charCode);
        }
        public static bool IsHebrewChar(int charCode)
        {
            return _hebrew.IsSuitableChar(charCode);
        }

        /// <summary>
        /// True if any language accepts the code. The loop stops at the first match.
        /// </summary>
        public static bool IsKnownChar(int charCode)
        {
            var isSuitable = false;
            foreach (var item in _allLanguage)
            {
                if (item.IsSuitableChar(charCode))
                {
                    isSuitable = true;
                    break;
                }
            }
            return isSuitable;
        }

        /// <summary>
        /// Only Russian and English count as left-to-right. Any other code returns false, including
        /// Arabic, Hebrew or an unknown one.
        /// </summary>
        public static bool IsLtrLanguage(string languageCode)
        {
            return _russian.Code == languageCode || _english.Code == languageCode;
        }

        public static string FiltrationRegex
        {
            get
            {
                // Rebuilt on every read by joining the fragments in _allLanguage order with no
                // separator, so the combined pattern depends on how the fragments read side by
                // side.
                return string.Join("", _allLanguage.Select(item => item.FiltrationRegex));
            }
        }
    }
}
