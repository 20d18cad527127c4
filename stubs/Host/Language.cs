// Stand-in for Risk of Rain 2 (no registry serves it): only what AiqueOdio calls.
using System.Collections.Generic;
namespace RoR2
{
    public class Language
    {
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>();
        public static string currentLanguageName = "en";
        public static string GetString(string token) =>
            texts.TryGetValue(currentLanguageName + "\n" + token, out var s) || texts.TryGetValue("*\n" + token, out s) || texts.TryGetValue("\n" + token, out s) ? s : token;
        internal static void Set(string token, string text, string language = "*") => texts[language + "\n" + token] = text;
        internal static void SetDefault(string token, string text) => Set(token, text, "");
    }
}
