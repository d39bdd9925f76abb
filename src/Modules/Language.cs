using R2API;

namespace NarutoSixPathsMod.Modules
{
    /// <summary>
    /// Tokens go straight to R2API's LanguageAPI: English without a language name, the Spanish
    /// texts under "es-419" and "es-ES".
    /// </summary>
    public static class Language
    {
        // LanguageAPI keeps the tokens itself, so there is nothing to set up before the first Add.
        public static void Init()
        {
        }

        public static void Add(string token, string text)
        {
            LanguageAPI.Add(token, text);
        }

        public static void Add(string token, string text, string language)
        {
            LanguageAPI.Add(token, text, language);
        }

        public static string GetString(string token) => RoR2.Language.GetString(token);
    }
}
