using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using MiroRo.Core;

namespace MiroRo.Spell
{
    /// <summary>
    /// One language's wordlist: the SymSpell index built from its word
    /// frequency file and an optional extra list, plus the project's own
    /// additional words.
    /// </summary>
    public sealed class SpellDictionary
    {
        /// <summary>The longest edit <see cref="Suggest"/> asks of
        /// SymSpell.</summary>
        public const int MaxEditDistance = 2;

        /// <summary>Prefix depth of the SymSpell deletes tree.</summary>
        const int PrefixLength = 7;

        /// <summary>Initial capacity of the index; a capacity short of the
        /// word count still works, it just rehashes.</summary>
        const int InitialCapacity = 90_000;

        const string BuiltInFolder = "spell";
        const string OwnFolder = "Spelling";

        // ---- the built-in wordlists ----

        /// <summary>One live instance per resolved token.</summary>
        static readonly Dictionary<string, SpellDictionary> _byToken =
            new Dictionary<string, SpellDictionary>(StringComparer.OrdinalIgnoreCase);

        public string Language { get; }
        public string Token { get; }

        SpellDictionary(string language, string token)
        {
            Language = language;
            Token = token;
        }

        public static SpellDictionary For(string language)
        {
            // A language name that cannot be made canonical is used as given, and null becomes an
            // empty string.
            string canon = LanguageCodes.TryCanonical(language, out var c) ? c : (language ?? "");
            string token = LanguageCodes.FilenameForm(canon);
            if (string.IsNullOrEmpty(token))
                token = canon.ToLowerInvariant(); // unshipped; refused openly when checked
            if (!_byToken.TryGetValue(token, out var d))
                _byToken[token] = d = new SpellDictionary(canon, token);
            return d;
        }

        public string BuiltInPath =>
            Path.Combine(Application.streamingAssetsPath, BuiltInFolder, Token + ".txt");
        public string ExtraPath =>
            Path.Combine(Application.streamingAssetsPath, BuiltInFolder, Token + ".extra.txt");
        public bool HasBuiltIn => File.Exists(BuiltInPath);
        public int ExtraWordCount { get; private set; }

        // ---- loading ----

        readonly HashSet<string> _own = new HashSet<string>();
        string _ownPath;

        SymSpell _sym;
        Task<SymSpell> _load;
        public bool IsReady => _sym != null;
        public bool IsLoading => _load != null && !_load.IsCompleted;
        public string LoadError { get; private set; }
        Stopwatch _loadClock;

        /// <summary>Builds the built-in + extra index off the main thread;
        /// the main thread picks it up through TryFinishLoad.</summary>
        public void BeginLoad()
        {
            // Calling this again while an index exists or is loading does nothing, and neither
            // does calling it for a language with no file.
            if (_sym != null || IsLoading || !HasBuiltIn) return;
            // Both paths are read here on the calling thread, so the worker task touches no Unity
            // property.
            string path = BuiltInPath;
            string extraPath = ExtraPath;
            LoadError = null;
            _loadClock = Stopwatch.StartNew();
            _load = Task.Run(() =>
            {
                // Arguments in order: initial capacity, max edit distance, prefix length, count
                // threshold 1, compact level 5.
                var sym = new SymSpell(InitialCapacity, MaxEditDistance, PrefixLength, 1, 5);
                // The term is column 0 and the frequency is column 1. A false result is turned
                // into a fault that TryFinishLoad reports.
                if (!sym.LoadDictionary(path, 0, 1))
                    throw new IOException("couldn't read " + path);
                int extra = 0;
                if (File.Exists(extraPath))
                    foreach (var line in File.ReadAllLines(extraPath))
                    {
                        string l = line.Trim();
                        if (l.Length == 0 || l.StartsWith("#")) continue;
                        int sp = l.IndexOf(' ');
                        string word = sp < 0 ? l : l.Substring(0, sp);
                        // A failed TryParse sets count to 0, so the default is put back. For
                        // example, "dragonkin" alone or "dragonkin abc" both get 100000.
                        long count = 100_000;
                        if (sp >= 0 && !long.TryParse(l.Substring(sp + 1).Trim(), out count))
                            count = 100_000;
                        // The frequency column ranks suggestions, so the
                        // extra list's own counts carry its words; a line
                        // without a count gets a default one.
                        if (sym.CreateDictionaryEntry(word.ToLowerInvariant(), count))
                            extra++;
                    }
                // Set on the worker thread; the main thread reads it only after the task has
                // completed.
                ExtraWordCount = extra;
                return sym;
            });
        }

        /// <summary>Called from the main thread: adopts the finished index,
        /// surfaces a read failure, or does nothing while the worker runs.</summary>
        public bool TryFinishLoad()
        {
            if (_sym != null) return true;
            if (_load == null || !_load.IsCompleted) return false;
            if (_load.IsFaulted)
            {
                // The failed task is dropped, so a later BeginLoad can try again.
                LoadError = _load.Exception?.GetBaseException().Message ?? "unknown error";
                _load = null;
                return false;
            }
            // Result is read only after IsCompleted and a false IsFaulted, so it does not block
            // here.
            _sym = _load.Result;
            _load = null;
            _loadClock?.Stop();
            UnityEngine.Debug.Log($"[Spell] {Token}: {_sym.WordCount} words ({ExtraWordCount} from the extra list) ready in {_loadClock?.ElapsedMilliseconds ?? 0} ms");
            return true;
        }

        // ---- the folder's own words ----

        /// <summary>Reads the words the project has learned, from the
        /// Spelling folder inside the project folder. The SymSpell index
        /// outlives a project, the own-words set does not.</summary>
        public void ReadOwnWords(string seriesPath)
        {
            _own.Clear();
            // With no project path, or a list that can't be read, additions stay in memory only,
            // because WriteOwn returns early when _ownPath is null.
            _ownPath = string.IsNullOrEmpty(seriesPath) ? null
                : Path.Combine(seriesPath, OwnFolder, Token + ".txt");
            if (_ownPath == null || !File.Exists(_ownPath)) return;
            try
            {
                foreach (var line in File.ReadAllLines(_ownPath))
                {
                    // Lines go through KeyOf, the same normalisation as lookups, and lines that
                    // reduce to empty are dropped.
                    string key = SpellText.KeyOf(line);
                    if (key.Length > 0) _own.Add(key);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Spell] couldn't read {_ownPath}: {e.Message}");
                _ownPath = null;
            }
        }

        public bool IsOwnWord(string key) => _own.Contains(key);
        public int OwnWordCount => _own.Count;

        public void AddOwnWord(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // The file is rewritten only when the set actually changes, so duplicate adds and
            // removals of absent words cause no I/O.
            if (_own.Add(key)) WriteOwn();
        }

        public void RemoveOwnWord(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (_own.Remove(key)) WriteOwn();
        }

        void WriteOwn()
        {
            if (_ownPath == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_ownPath));
                var list = new List<string>(_own);
                // Ordinal sorting gives the same file for the same set, whatever order the words
                // were added in.
                list.Sort(StringComparer.Ordinal);
                File.WriteAllLines(_ownPath, list);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Spell] couldn't write {_ownPath}: {e.Message}");
            }
        }

        // ---- checking ----

        /// <summary>True when the key is a known word: in the corpus or in
        /// this folder. While the index is not loaded every word reads as
        /// known.</summary>
        public bool Knows(string key)
        {
            // An empty key is never reported as a doubt.
            if (string.IsNullOrEmpty(key)) return true;
            if (_own.Contains(key)) return true;
            if (_sym == null) return true;
            // Passing edit distance 0 asks only for an exact match; a distance-0 hit means the key
            // is in the corpus.
            var hit = _sym.Lookup(key, SymSpell.Verbosity.Top, 0);
            return hit.Count > 0 && hit[0].distance == 0;
        }

        /// <summary>Up to <paramref name="max"/> replacement spellings for
        /// a key, nearest and most frequent first. Empty when nothing is
        /// within <see cref="MaxEditDistance"/>.</summary>
        public List<string> Suggest(string key, int max)
        {
            var list = new List<string>();
            if (_sym == null || string.IsNullOrEmpty(key) || max <= 0) return list;
            foreach (var hit in _sym.Lookup(key, SymSpell.Verbosity.Closest, MaxEditDistance))
            {
                // The key itself and any repeated term are skipped, so the offer never includes
                // the word being corrected.
                if (hit.term == key || list.Contains(hit.term)) continue;
                list.Add(hit.term);
                if (list.Count >= max) break;
            }
            // A longer word may be two known words run together: offer the
            // split when it is exactly that.
            if (key.Length >= 6)
            {
                try
                {
                    string split = _sym.WordSegmentation(key, 0).segmentedString;
                    if (IsCleanSplit(split, key) && !list.Contains(split))
                    {
                        // The split displaces the weakest edit candidate
                        // rather than growing the offer.
                        if (list.Count >= max) list.RemoveAt(list.Count - 1);
                        list.Add(split);
                    }
                }
                catch (Exception)
                {
                    // Segmentation can throw on odd tokens; the suggestion
                    // list must not be the casualty.
                }
            }
            return list;
        }

        /// <summary>True when <paramref name="split"/> is exactly two known,
        /// content-sized words that spell <paramref name="key"/>: the only
        /// kind of segmentation safe to offer as a guess.</summary>
        bool IsCleanSplit(string split, string key)
        {
            if (string.IsNullOrEmpty(split)) return false;
            // The split may only insert spaces, never change letters. For example, "allright" to
            // "all right" passes, while "alrigt" to "all right" does not.
            if (split.Replace(" ", "") != key) return false;
            var parts = split.Split(' ');
            if (parts.Length != 2) return false;
            foreach (string part in parts)
                if (part.Length < 3 || !Knows(part)) return false;
            return true;
        }
    }
}
