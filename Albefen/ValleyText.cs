/*
 * Dialect text is translated to Italian when the stored preference is "it", using a table loaded
 * once from Resources. T first tries the whole text as an exact key. Otherwise it goes line by
 * line, where a line is either an exact key or has every known phrase replaced through one
 * combined regex. Results are memoised, and translated outputs are recorded so that passing a
 * translation back into T returns it unchanged. SetItalian saves the choice and clears both
 * caches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Albefen
{
    /// <summary>Turns the valley's dialect text into Italian when Italian is chosen. The translations
    /// ship in Resources/ValPesio/lang-it.json, keyed by the original text.</summary>
    internal static class ValleyText
    {
        private const string LanguageKey = "Albefen.Lang";

        /// <summary>
        /// JsonUtility fills these fields by name, so they have to match the keys in the JSON file.
        /// </summary>
        [System.Serializable]
        private sealed class Entry
        {
            public string p;
            public string i;
        }

        [System.Serializable]
        private sealed class Table
        {
            public Entry[] entries;
        }

        /// <summary>
        /// Stays null until Load runs. It is left empty when the asset is missing, and phrases then
        /// stays null.
        /// </summary>
        private static Dictionary<string, string> whole;
        private static Regex phrases;
        private static readonly Dictionary<string, string> memo = new Dictionary<string, string>();
        private static readonly HashSet<string> produced = new HashSet<string>();

        /// <summary>Text listed here is left as it is.</summary>
        public static readonly HashSet<string> Verbatim = new HashSet<string>();

        /// <summary>
        /// Read from PlayerPrefs once, when the class is first used. The default "pms" means not
        /// Italian.
        /// </summary>
        public static bool Italian { get; private set; } = PlayerPrefs.GetString(LanguageKey, "pms") == "it";

        public static void SetItalian(bool italian)
        {
            Italian = italian;
            PlayerPrefs.SetString(LanguageKey, italian ? "it" : "pms");
            PlayerPrefs.Save();
            memo.Clear();
            produced.Clear();
        }

        /// <summary>Returns the Italian rendering of a text when Italian is chosen, otherwise the
        /// text itself.</summary>
        public static string T(string text)
        {
            // The produced check keeps an already translated string from being translated a second
            // time.
            if (!Italian || string.IsNullOrEmpty(text) || Verbatim.Contains(text) || produced.Contains(text))
            {
                return text;
            }

            if (memo.TryGetValue(text, out var cached))
            {
                return cached;
            }

            Load();
            var result = whole.TryGetValue(text, out var exact)
                ? exact
                : string.Join("\n", text.Split('\n').Select(Line));

            // When the cap is exceeded, both caches are emptied wholesale and then refilled as
            // texts come in.
            if (memo.Count > 4000)
            {
                memo.Clear();
                produced.Clear();
            }

            memo[text] = result;
            // Only changed results are recorded, so untranslated text still goes through the cache
            // path.
            if (result != text)
            {
                produced.Add(result);
            }

            return result;
        }

        /// <summary>One line: its exact translation, or else every known phrase swapped inside it.</summary>
        private static string Line(string line)
        {
            if (line.Length == 0)
            {
                return line;
            }

            if (whole.TryGetValue(line, out var exact))
            {
                return exact;
            }

            // Every alternative in phrases is an escaped key and the match is case-sensitive, so
            // each match is exactly a key in whole.
            return phrases == null
                ? line
                : phrases.Replace(line, match => whole[match.Value]);
        }

        /// <summary>Reads the translation table once and builds one alternation of its phrases,
        /// longest first.</summary>
        private static void Load()
        {
            if (whole != null)
            {
                return;
            }

            whole = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>("ValPesio/lang-it");
            if (asset == null)
            {
                return;
            }

            // A missing entries array counts as empty. Empty sources are skipped, and for a
            // repeated source the first entry wins.
            foreach (var entry in JsonUtility.FromJson<Table>(asset.text).entries ?? System.Array.Empty<Entry>())
            {
                if (!string.IsNullOrEmpty(entry.p) && !whole.ContainsKey(entry.p))
                {
                    whole[entry.p] = entry.i;
                }
            }

            // Regex alternation takes the first alternative that matches at a position, so with
            // longest first, "a b c" wins over "a b". Keys shorter than 3 characters, mostly
            // whitespace, or spanning lines are left out.
            var eligible = whole.Keys
                .Where(key => key.Length >= 3 && key.Trim().Length >= 2 && !key.Contains('\n'))
                .OrderByDescending(key => key.Length)
                // Lookarounds keep a phrase from matching inside a longer word; they are added only on
                // a side where the phrase starts or ends with a letter.
                .Select(key => (char.IsLetter(key[0]) ? @"(?<!\p{L})" : "")
                    + Regex.Escape(key)
                    + (char.IsLetter(key[key.Length - 1]) ? @"(?!\p{L})" : ""));
            phrases = new Regex(string.Join("|", eligible), RegexOptions.CultureInvariant);
        }
    }
}
