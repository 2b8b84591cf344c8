/*
 * Builds per-language lookup tables from tab-separated text. The first row names the languages
 * after a key column, and each later row holds one key and its texts. Lookups fall back to English
 * and then to the key itself, and formatting uses a culture mapped from the language name.
 */
namespace NorleMex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    internal sealed class TranslationCatalog
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        internal TranslationCatalog(TextReader reader)
        {
            string[] header = reader.ReadLine().Split('\t');
            // Column 0 is the key column. A repeated language name in the header makes Add throw.
            for (int i = 1; i < header.Length; i++)
                Languages.Add(header[i], new Dictionary<string, string>(StringComparer.Ordinal));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                string[] cells = line.Split('\t');
                // A row with more or fewer cells than the header is rejected.
                if (cells.Length != header.Length) throw new FormatException(
                    "Invalid translation row: " + cells[0]);
                // Add throws on a duplicate key, so a repeated key with text is rejected.
                for (int i = 1; i < header.Length; i++)
                    if (cells[i].Length > 0) Languages[header[i]].Add(cells[0], cells[i]);
            }
            if (!Languages.ContainsKey("English")) throw new FormatException("English fallback missing.");
        }

        internal string Get(string language, string key)
        {
            Dictionary<string, string> values;
            string value;
            // && binds tighter than ||. If German lacks a key, the English text is returned, and
            // if English lacks it too, the key itself is returned. A null language is treated as
            // English.
            return Languages.TryGetValue(language ?? "English", out values) &&
                values.TryGetValue(key, out value) ||
                Languages["English"].TryGetValue(key, out value) ? value : key;
        }

        internal string Format(string language, string key, params object[] args)
        {
            // When Get falls back to the key, the key itself is used as the format string. The
            // culture affects number output, so {0:N1} with 1.5 gives "1,5" under de-DE.
            return string.Format(Culture(language), Get(language, key), args);
        }

        private static Dictionary<string, CultureInfo> BuildCultures()
        {
            // The two arrays are paired by index, so both must stay the same length and in the
            // same order. A culture the runtime does not know maps to the invariant culture.
            string[] keys = { "English", "Swedish", "French", "Italian", "German", "Spanish",
                "Russian", "Romanian", "Bulgarian", "Macedonian", "Finnish", "Danish", "Norwegian",
                "Icelandic", "Turkish", "Lithuanian", "Czech", "Hungarian", "Slovak", "Polish",
                "Dutch", "Portuguese_European", "Portuguese_Brazilian", "Chinese", "Chinese_Trad",
                "Japanese", "Korean", "Hindi", "Thai", "Croatian", "Georgian", "Greek", "Serbian",
                "Ukrainian", "Latvian" };
            string[] values = { "en-US", "sv-SE", "fr-FR", "it-IT", "de-DE", "es-ES", "ru-RU",
                "ro-RO", "bg-BG", "mk-MK", "fi-FI", "da-DK", "nb-NO", "is-IS", "tr-TR", "lt-LT",
                "cs-CZ", "hu-HU", "sk-SK", "pl-PL", "nl-NL", "pt-PT", "pt-BR", "zh-CN", "zh-TW",
                "ja-JP", "ko-KR", "hi-IN", "th-TH", "hr-HR", "ka-GE", "el-GR", "sr-Latn-RS",
                "uk-UA", "lv-LV" };
            var result = new Dictionary<string, CultureInfo>(StringComparer.Ordinal);
            for (int i = 0; i < keys.Length; i++)
            {
                try { result.Add(keys[i], CultureInfo.GetCultureInfo(values[i])); }
                catch (CultureNotFoundException) { result.Add(keys[i], CultureInfo.InvariantCulture); }
            }
            return result;
        }

        internal static CultureInfo Culture(string language)
        {
            CultureInfo value;
            return cultures.TryGetValue(language ?? "English", out value) ? value : cultures["English"];
        }
        private static readonly Dictionary<string, CultureInfo> cultures = BuildCultures();
    }
}
