/*
 * Loads a tab-separated translation table embedded in the assembly the first time it is needed,
 * and looks up keys in the game's selected language. Translations holds one row per key, mapping
 * each language name to its text. Translate resolves a key against the language from
 * GetCurrentLanguage, which passes through LanguageAliases. If that language has no text it falls
 * back to English, and then to the key itself.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VanillaBarrelPlus.Localization
{
    internal static class LocalizationManager
    {
        private const string ResourceName = "VanillaBarrelPlus.Resources.localization.tsv";
        /// <summary>
        /// The outer key is a localization key without its leading '$'. The inner key is a language
        /// column header. Both lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps other spellings of a language name to the column header used in the table, for
        /// example "Portuguese (Brazil)" to "Portuguese_Brazilian".
        /// </summary>
        private static readonly Dictionary<string, string> LanguageAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Portuguese", "Portuguese_Brazilian" },
            { "PortugueseBrazilian", "Portuguese_Brazilian" },
            { "Portuguese (Brazil)", "Portuguese_Brazilian" },
            { "ChineseTrad", "Chinese_Trad" },
            { "ChineseTraditional", "Chinese_Trad" },
            { "Traditional Chinese", "Chinese_Trad" }
        };
        private static bool _loaded;

        /// <summary>
        /// Forces the table to load up front instead of on the first Translate call.
        /// </summary>
        internal static void Register()
        {
            EnsureLoaded();
        }

        internal static string Translate(string localizationKey)
        {
            EnsureLoaded();
            if (string.IsNullOrWhiteSpace(localizationKey)) return string.Empty;
            // Whitespace and one leading '$' run are stripped, so "$vbp_display_contents" and
            // "vbp_display_contents" hit the same row. An unknown key returns the caller's string
            // unchanged, '$' included.
            string key = localizationKey.Trim().TrimStart('$');
            if (!Translations.TryGetValue(key, out var languages)) return localizationKey;

            string language = GetCurrentLanguage();
            // A blank cell counts as missing. A row with no text for the current language uses its
            // English cell, and with neither it returns the original key.
            if (languages.TryGetValue(language, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
            if (languages.TryGetValue("English", out value) && !string.IsNullOrWhiteSpace(value)) return value;
            return localizationKey;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading, so loading runs only once, even when the resource is
            // missing or an exception stops it partway. Rows read before a failure stay in the
            // table.
            _loaded = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log?.LogError("Localization resource not found: " + ResourceName);
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string headerLine = reader.ReadLine();
                        if (string.IsNullOrWhiteSpace(headerLine)) return;
                        string[] headers = headerLine.Split('\t');
                        headers[0] = headers[0].Trim().Trim('\uFEFF');
                        while (reader.ReadLine() is string line)
                        {
                            // Blank lines, and lines starting with '#' after leading whitespace,
                            // are skipped.
                            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                            string[] fields = line.Split('\t');
                            string key = fields[0].Trim().TrimStart('$');
                            if (string.IsNullOrEmpty(key)) continue;
                            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 1; i < headers.Length; i++)
                            {
                                string language = headers[i].Trim();
                                if (string.IsNullOrEmpty(language)) continue;
                                // Each non-blank header from column 1 on becomes a language. A row
                                // shorter than the header gets empty strings for its missing
                                // cells. A repeated key replaces the earlier row entirely.
                                values[language] = i < fields.Length ? fields[i].Trim() : string.Empty;
                            }
                            Translations[key] = values;
                        }
                    }
                }
                Plugin.Log?.LogInfo("Localization resource loaded: " + Translations.Count + " keys.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("Could not load localization: " + ex.Message);
            }
        }

        private static string GetCurrentLanguage()
        {
            try
            {
                if (global::Localization.instance == null) return "English";
                // GetSelectedLanguage is invoked by name through reflection. A null instance, a
                // blank result or any exception yields "English".
                string language = Traverse.Create(global::Localization.instance)
                    .Method("GetSelectedLanguage")
                    .GetValue<string>();
                if (string.IsNullOrWhiteSpace(language)) return "English";
                language = language.Trim();
                return LanguageAliases.TryGetValue(language, out string canonical) ? canonical : language;
            }
            catch { return "English"; }
        }
    }
}
