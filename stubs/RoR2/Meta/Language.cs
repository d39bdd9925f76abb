// Stand-in for RoR2.Language (the game can't be had here): tokens kept per language name; lookups fall back
// to English, then to the token itself.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public readonly string name;

        private Language(string name) { this.name = name; }

        public static Language english => FindLanguageByName("en");
        public static Language currentLanguage { get; private set; } = english;
        public static string currentLanguageName => currentLanguage.name;

        public static Language FindLanguageByName(string languageName)
        {
            // An unknown name makes a new, empty language here; the game's lookup gives null for a
            // language it has not loaded.
            if (!languagesByName.TryGetValue(languageName, out Language language)) languagesByName[languageName] = language = new Language(languageName);
            return language;
        }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (stringsByToken.TryGetValue(token, out string text) || english.stringsByToken.TryGetValue(token, out text)) return text;
            return token;
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
    }
}
