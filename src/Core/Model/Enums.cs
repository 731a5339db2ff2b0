/*
 * Enums shared by the model, plus a string extension that shortens an engine name to a code.
 */
using System.Linq;

namespace Core.Model
{
    public enum LanguageType
    {
        ZH,
        EN
    }

    public enum DomainType
    {
        General,
        Medical
    }

    public enum EBilingualType
    {
    }

    public enum RunMode
    {
    }

    public enum TranslateMode
    {
    }

    public enum LoginApp
    {
    }

    public static class EngineTypeExtensions
    {
        // "DeepL" -> "DL"
        public static string ToEngineTypeCodeFromName(this string name)
        {
            // Keeps upper-case letters and digits, so "MyEngine2" gives "ME2"; a name with
            // neither, such as "abc", comes back unchanged, and a null name throws.
            var code = new string(name.Where(c => char.IsUpper(c) || char.IsDigit(c)).ToArray());
            return code.Length > 0 ? code : name;
        }
    }
}
