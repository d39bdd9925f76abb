// Working replacement for R2API's LanguageAPI (the real R2API isn't served here): tokens go into
// the game's Language ("en" when no language is named, which every language falls back to).
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Add(key, value, "en");

        public static void Add(string key, string value, string language)
        {
            Language.FindLanguageByName(language).SetStringByToken(key, value);
        }
    }
}
