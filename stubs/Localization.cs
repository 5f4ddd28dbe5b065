/*
 * Stand-in for the game's localisation: the current language and text sheets of keyed entries.
 * SwitchLanguage and Set are the host's part, filling what the game loads from its files.
 */
using System.Collections.Generic;

namespace TeamCherry.Localization
{
    public enum LanguageCode { EN, DE, ES, FR, IT, JA, KO, PT, RU, ZH, ZH_SC, ZH_CH, ZH_TW, ZH_MO }

    public static class Language
    {
        static LanguageCode current = LanguageCode.EN;
        static readonly Dictionary<(string, string), string> Entries = new();

        public static LanguageCode CurrentLanguage() => current;
        public static void SwitchLanguage(LanguageCode code) => current = code;
        public static void Set(string sheetTitle, string key, string text) => Entries[(sheetTitle, key)] = text;
        public static bool Has(string key, string sheetTitle) => Entries.ContainsKey((sheetTitle, key));
        public static string Get(string key, string sheetTitle) => Entries.TryGetValue((sheetTitle, key), out string text) ? text : "!!" + key + "!!";
    }
}
