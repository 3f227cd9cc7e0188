using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// A table of interface strings, keyed by the English text they stand in for.
    /// Each language is a CSV in StreamingAssets/EditorText, named for itself
    /// ("editor_spanish.csv"); with no file for the current language
    /// <see cref="T"/> returns its argument — English.
    ///
    /// The chosen language is remembered in PlayerPrefs.
    /// </summary>
    public static class Loc
    {
        /// <summary>The source language: strings with no translation stay in it.</summary>
        public const string DEFAULT = "English";

        const string PREF_KEY = "editor.language";
        const string FOLDER = "EditorText"; // StreamingAssets subfolder
        const string PREFIX = "editor_";    // editor_spanish.csv
        const string META_NAME = "@name";   // the endonym, carried inside each file
        const string META_FONT = "@font";   // the language's font choice, carried inside each file
        /// <summary>
        /// The control character can't appear in normal interface text, so the "english+ctx" keys
        /// never collide with plain ones.
        /// </summary>
        const char CTX_SEP = '\u0001';      // joins an English key and its context

        static Dictionary<string, string> _table;       // English → translation, current language
        static Dictionary<string, string> _endonyms;    // canonical → its own name for itself
        static Dictionary<string, string> _fonts;       // canonical → the language's font choice
        static Dictionary<string, string> _paths;       // canonical → the file the scan found
        static List<string> _available;                 // English + what ships
        static string _current;

        /// <summary>Raised when the current language changes.</summary>
        public static event Action OnChanged;

        /// <summary>The current language, loaded on first ask.</summary>
        public static string Current
        {
            get
            {
                // The first read loads the saved language. An unknown saved value, or one with no
                // file, falls back to English.
                if (_current == null)
                    Load(PlayerPrefs.GetString(PREF_KEY, DEFAULT));
                return _current;
            }
        }

        /// <summary>English plus every language an editor_*.csv ships for.</summary>
        public static IReadOnlyList<string> Available
        {
            get
            {
                if (_available == null) Scan();
                return _available;
            }
        }

        /// <summary>
        /// The editor's own text in the current language.
        /// <paramref name="english"/> is the source string;
        /// <paramref name="ctx"/> selects a context-specific translation when one
        /// exists, falling back to the plain one.
        /// </summary>
        public static string T(string english, string ctx = null)
        {
            if (string.IsNullOrEmpty(english)) return english;
            if (_current == null)
                Load(PlayerPrefs.GetString(PREF_KEY, DEFAULT));
            // A null table means English is current; every string returns unchanged.
            if (_table == null) return english; // English: the source string, no lookup at all

            if (ctx != null
                && _table.TryGetValue(english + CTX_SEP + ctx, out string a)
                && !string.IsNullOrEmpty(a))
                return a;
            // An empty translation cell counts as untranslated and returns the English.
            return _table.TryGetValue(english, out a) && !string.IsNullOrEmpty(a) ? a : english;
        }

        /// <summary><see cref="T"/> with substitutions — <c>{0}</c> in, filled out
        /// in the current language. A broken translation falls back to the English.</summary>
        public static string F(string english, params object[] args)
        {
            string template = T(english);
            try
            {
                return string.Format(template, args);
            }
            catch (FormatException)
            {
                Debug.LogWarning($"[Loc] Bad placeholder in the {Current} translation of \"{english}\".");
                // If the English template itself is malformed, this call throws as well.
                return string.Format(english, args);
            }
        }

        /// <summary>A language's name for itself, from its file's <c>@name</c> row;
        /// the canonical name when none is given.</summary>
        public static string DisplayName(string canonical)
        {
            if (_endonyms == null) Scan();
            return !string.IsNullOrEmpty(canonical)
                && _endonyms.TryGetValue(canonical, out string name) && !string.IsNullOrEmpty(name)
                ? name : canonical;
        }

        /// <summary>A language's font choice, set in its own CSV by the <c>@font</c>
        /// row. Empty when the file names none.</summary>
        public static string FontFor(string canonical)
        {
            if (_fonts == null) Scan();
            return string.IsNullOrEmpty(canonical) || !_fonts.TryGetValue(canonical, out string a)
                ? "" : a;
        }

        /// <summary>
        /// Switches the editor's language and remembers it in PlayerPrefs.
        /// Unknown languages are ignored; one without a file falls back to English.
        /// </summary>
        public static void Set(string canonical)
        {
            if (string.IsNullOrEmpty(canonical)) return;
            // Reassigns canonical, so "es" and "Spanish" both resolve to "Spanish" before the
            // check and before it is saved.
            if (!LanguageCodes.TryCanonical(canonical, out canonical)) return;
            if (canonical == _current) return;

            Load(canonical);
            PlayerPrefs.SetString(PREF_KEY, canonical);
            PlayerPrefs.Save();
            OnChanged?.Invoke();
        }

        // ---- files ------------------------------------------------------

        static string Folder => Path.Combine(Application.streamingAssetsPath, FOLDER);

        /// <summary>What ships: English, then every editor_*.csv for a known
        /// language, in the order LanguageCodes.DisplayOrder gives them.</summary>
        static void Scan()
        {
            _available = new List<string> { DEFAULT };
            _endonyms = new Dictionary<string, string> { [DEFAULT] = DEFAULT };
            _fonts = new Dictionary<string, string>();

            var found = _paths = new Dictionary<string, string>(); // canonical → path
            try
            {
                if (Directory.Exists(Folder))
                    foreach (string path in Directory.GetFiles(Folder, PREFIX + "*.csv"))
                    {
                        // For "editor_es.csv" this gives "es", which maps to Spanish; aliases work
                        // as file names too.
                        string code = Path.GetFileNameWithoutExtension(path).Substring(PREFIX.Length);
                        if (!LanguageCodes.TryCanonical(code, out string canon))
                        {
                            Debug.LogWarning($"[Loc] Ignoring {Path.GetFileName(path)} — '{code}' is not a language LanguageCodes knows.");
                            continue;
                        }
                        if (canon == DEFAULT) continue; // the source strings need no file
                        // If two files name the same language, for example editor_es and
                        // editor_spanish, the one enumerated last wins.
                        found[canon] = path;
                    }
            }
            catch (Exception e) { Debug.LogWarning($"[Loc] Could not read {Folder}: {e.Message}"); }

            foreach (string canon in LanguageCodes.DisplayOrder)
            {
                if (!found.TryGetValue(canon, out string path)) continue;
                _available.Add(canon);
                // The endonym and font choice ride along in the file as @name / @font rows.
                var rows = Read(path);
                if (rows.TryGetValue(META_NAME, out string name) && !string.IsNullOrEmpty(name))
                    _endonyms[canon] = name;
                if (rows.TryGetValue(META_FONT, out string font) && !string.IsNullOrEmpty(font))
                    _fonts[canon] = font;
            }
        }

        static void Load(string canonical)
        {
            if (!LanguageCodes.TryCanonical(canonical, out string canon)) canon = DEFAULT;
            // Load depends on the scan so that a saved language whose file is gone falls back to
            // English.
            if (_available == null) Scan();
            if (!_available.Contains(canon)) canon = DEFAULT;

            _current = canon;
            _table = canon == DEFAULT ? null
                : Read(_paths[canon]);
        }

        // CSV escaping: fields with commas/quotes are wrapped in double quotes;
        // embedded quotes are doubled.
        static Dictionary<string, string> Read(string path)
        {
            var table = new Dictionary<string, string>();
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) { Debug.LogWarning($"[Loc] Could not read {Path.GetFileName(path)}: {e.Message}"); return table; }

            // Expected columns: English, context, an unused third column, then the translation.
            // Rows with fewer than four fields are skipped.
            for (int i = 1; i < lines.Length; i++)          // skip the header row
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var f = ParseCsvLine(lines[i]);
                if (f.Count < 4) continue;
                string english = f[0], key = f[1], french = f[3];
                if (string.IsNullOrEmpty(english)) continue;
                // Rows with a context are stored only under the combined key, so T finds them only
                // when it is given that same context.
                if (!string.IsNullOrEmpty(key)) english += CTX_SEP + key;
                // A repeated key keeps its last row.
                table[english] = french;
            }
            return table;
        }

        /// <summary>Splits one CSV record, honouring double-quoted fields.</summary>
        static List<string> ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            // Works on one physical line only, so a quoted field that contains a line break is
            // split across records.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c != '"') sb.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is always added, so an empty line gives one empty field and "a,"
            // gives two.
            fields.Add(sb.ToString());
            return fields;
        }
    }
}
