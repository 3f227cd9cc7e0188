// Stands in for the SymSpell spelling library (class SymSpell in the global namespace, as SpellDictionary calls it):
// a word-frequency dictionary with edit-distance lookups and word segmentation. Written from its caller
// (src/Spell/SpellDictionary.cs); see README.
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// A frequency dictionary answering "which known words are within N edits of this one?". Distance is the optimal
/// string alignment distance (insertions, deletions, substitutions, and swaps of two neighbouring letters). Words are
/// kept by length, so a lookup only measures words whose length is within reach of the input's.
/// </summary>
public class SymSpell
{
    /// <summary>How many suggestions a lookup returns.</summary>
    public enum Verbosity
    {
        /// <summary>The one nearest, most frequent word.</summary>
        Top,
        /// <summary>Every word at the nearest distance found, most frequent first.</summary>
        Closest,
        /// <summary>Every word within the distance asked, nearest first, then most frequent.</summary>
        All,
    }

    /// <summary>One suggestion: the word, its distance from the input and its frequency.</summary>
    public class SuggestItem : IComparable<SuggestItem>
    {
        public string term;
        public int distance;
        public long count;

        public SuggestItem(string term, int distance, long count)
        {
            this.term = term;
            this.distance = distance;
            this.count = count;
        }

        /// <summary>Nearer first, then more frequent, then in ordinal order so equal words list the same way every time.</summary>
        public int CompareTo(SuggestItem other)
        {
            int d = distance.CompareTo(other.distance);
            if (d != 0) return d;
            int c = other.count.CompareTo(count);
            return c != 0 ? c : string.CompareOrdinal(term, other.term);
        }

        public override string ToString() => term + ":" + distance + ":" + count;
    }

    private readonly int _maxDictionaryEditDistance;
    private readonly long _countThreshold;
    private readonly Dictionary<string, long> _words;
    // Words below the count threshold wait here until their counts add up to it.
    private readonly Dictionary<string, long> _belowThreshold = new Dictionary<string, long>();
    private readonly Dictionary<int, List<string>> _byLength = new Dictionary<int, List<string>>();
    private long _totalCount;
    private int _maxLength;

    /// <param name="initialCapacity">Expected word count (a hint only).</param>
    /// <param name="maxDictionaryEditDistance">The largest distance a lookup may ask for.</param>
    /// <param name="prefixLength">Kept for the caller's signature; every letter of a word is compared.</param>
    /// <param name="countThreshold">How often a word must be seen to count as known.</param>
    /// <param name="compactLevel">Kept for the caller's signature.</param>
    public SymSpell(int initialCapacity = 16, int maxDictionaryEditDistance = 2, int prefixLength = 7,
        int countThreshold = 1, byte compactLevel = 5)
    {
        if (maxDictionaryEditDistance < 0) throw new ArgumentOutOfRangeException(nameof(maxDictionaryEditDistance));
        if (countThreshold < 0) throw new ArgumentOutOfRangeException(nameof(countThreshold));
        _maxDictionaryEditDistance = maxDictionaryEditDistance;
        _countThreshold = countThreshold;
        _words = new Dictionary<string, long>(Math.Max(initialCapacity, 16));
    }

    /// <summary>The number of known words.</summary>
    public int WordCount => _words.Count;

    public int MaxDictionaryEditDistance => _maxDictionaryEditDistance;

    /// <summary>
    /// Adds to a word's count, or adds the word. True only when the word became known by this call: false when it
    /// was known already (its count grows) or is still below the count threshold.
    /// </summary>
    public bool CreateDictionaryEntry(string key, long count)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (count <= 0)
        {
            if (_countThreshold > 0) return false;
            count = 0;
        }

        if (_words.TryGetValue(key, out long known))
        {
            _words[key] = SaturatingAdd(known, count);
            _totalCount = SaturatingAdd(_totalCount, count);
            return false;
        }

        if (_countThreshold > 1)
        {
            _belowThreshold.TryGetValue(key, out long seen);
            count = SaturatingAdd(seen, count);
            if (count < _countThreshold)
            {
                _belowThreshold[key] = count;
                return false;
            }
            _belowThreshold.Remove(key);
        }

        _words[key] = count;
        _totalCount = SaturatingAdd(_totalCount, count);
        if (!_byLength.TryGetValue(key.Length, out var list))
            _byLength[key.Length] = list = new List<string>();
        list.Add(key);
        if (key.Length > _maxLength) _maxLength = key.Length;
        return true;
    }

    /// <summary>
    /// Reads a frequency list: one word and its count a line, split on spaces or tabs, the word in column
    /// <paramref name="termIndex"/> and the count in column <paramref name="countIndex"/>. Lines without a count
    /// that parses are skipped. False when the file doesn't exist.
    /// </summary>
    public bool LoadDictionary(string corpus, int termIndex, int countIndex, char[] separatorChars = null)
    {
        if (!File.Exists(corpus)) return false;
        using (var reader = new StreamReader(File.OpenRead(corpus)))
            return LoadDictionary(reader, termIndex, countIndex, separatorChars);
    }

    public bool LoadDictionary(TextReader reader, int termIndex, int countIndex, char[] separatorChars = null)
    {
        char[] separators = separatorChars ?? new[] { ' ', '\t' };
        int needed = Math.Max(termIndex, countIndex) + 1;
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string[] parts = line.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < needed) continue;
            if (!long.TryParse(parts[countIndex], out long count)) continue;
            CreateDictionaryEntry(parts[termIndex], count);
        }
        return true;
    }

    /// <summary>
    /// Known words within <paramref name="maxEditDistance"/> edits of <paramref name="input"/>, sorted nearest
    /// first, then most frequent; how many depends on <paramref name="verbosity"/>. An exact match is returned
    /// alone except with <see cref="Verbosity.All"/>.
    /// </summary>
    public List<SuggestItem> Lookup(string input, Verbosity verbosity, int maxEditDistance)
    {
        if (maxEditDistance > _maxDictionaryEditDistance)
            throw new ArgumentOutOfRangeException(nameof(maxEditDistance), "Distance is larger than the dictionary's maximum.");

        var results = new List<SuggestItem>();
        if (input == null) return results;

        if (_words.TryGetValue(input, out long exact))
        {
            results.Add(new SuggestItem(input, 0, exact));
            if (verbosity != Verbosity.All) return results;
        }
        if (maxEditDistance == 0) return results;

        // The nearest distance found so far narrows the search for Top and Closest.
        int limit = maxEditDistance;
        for (int len = Math.Max(1, input.Length - maxEditDistance); len <= input.Length + maxEditDistance; len++)
        {
            if (Math.Abs(len - input.Length) > limit) continue;
            if (!_byLength.TryGetValue(len, out var words)) continue;
            foreach (string word in words)
            {
                if (word == input) continue;
                int d = Distance(input, word, limit);
                if (d < 0) continue;
                if (verbosity != Verbosity.All && d < limit)
                {
                    // Something nearer: everything found so far is farther and goes.
                    results.RemoveAll(s => s.distance > d);
                    limit = d;
                }
                results.Add(new SuggestItem(word, d, _words[word]));
            }
        }

        results.Sort();
        if (verbosity != Verbosity.All)
        {
            int best = results.Count > 0 ? results[0].distance : 0;
            results.RemoveAll(s => s.distance > best);
            if (verbosity == Verbosity.Top && results.Count > 1) results.RemoveRange(1, results.Count - 1);
        }
        return results;
    }

    /// <summary>
    /// Splits a run of letters into the most probable sequence of words (each word correctable by up to
    /// <paramref name="maxEditDistance"/> edits). Known words score by their frequency; an unknown stretch scores
    /// less the longer it is, so "allright" becomes "all right" when both halves are known.
    /// </summary>
    public (string segmentedString, string correctedString, int distanceSum, decimal probabilityLogSum)
        WordSegmentation(string input, int maxEditDistance = 0, int maxSegmentationWordLength = 0)
    {
        if (string.IsNullOrEmpty(input)) return ("", "", 0, 0m);
        if (maxSegmentationWordLength <= 0) maxSegmentationWordLength = Math.Max(_maxLength, 1);
        if (maxEditDistance > _maxDictionaryEditDistance) maxEditDistance = _maxDictionaryEditDistance;
        double n = Math.Max(_totalCount, 1);

        int len = input.Length;
        // best[i]: the best way to write input[0, i).
        var score = new double[len + 1];
        var from = new int[len + 1];
        var corrected = new string[len + 1];
        var distance = new int[len + 1];
        for (int i = 1; i <= len; i++) score[i] = double.NegativeInfinity;

        for (int end = 1; end <= len; end++)
        {
            for (int start = Math.Max(0, end - maxSegmentationWordLength); start < end; start++)
            {
                if (double.IsNegativeInfinity(score[start])) continue;
                string part = input.Substring(start, end - start);
                string lower = part.ToLowerInvariant();
                string word = part;
                int d = 0;
                double logP;
                List<SuggestItem> hits = Lookup(lower, Verbosity.Top, Math.Min(maxEditDistance, _maxDictionaryEditDistance));
                if (hits.Count > 0)
                {
                    word = hits[0].distance == 0 ? part : hits[0].term;
                    d = hits[0].distance;
                    logP = Math.Log10(Math.Max(hits[0].count, 1) / n);
                }
                else
                {
                    // An unknown word: less likely the longer it is.
                    logP = Math.Log10(10.0 / (n * Math.Pow(10.0, part.Length)));
                }

                double total = score[start] + logP;
                if (total > score[end])
                {
                    score[end] = total;
                    from[end] = start;
                    corrected[end] = word;
                    distance[end] = distance[start] + d + (start > 0 ? 1 : 0);
                }
            }
        }

        var segmented = new List<string>();
        var correctedParts = new List<string>();
        for (int end = len; end > 0; end = from[end])
        {
            segmented.Add(input.Substring(from[end], end - from[end]));
            correctedParts.Add(corrected[end]);
        }
        segmented.Reverse();
        correctedParts.Reverse();
        return (string.Join(" ", segmented), string.Join(" ", correctedParts), distance[len], (decimal)score[len]);
    }

    /// <summary>Optimal string alignment distance, or -1 once it must exceed <paramref name="max"/>.</summary>
    private static int Distance(string a, string b, int max)
    {
        int n = a.Length, m = b.Length;
        if (Math.Abs(n - m) > max) return -1;
        var prev2 = new int[m + 1];
        var prev = new int[m + 1];
        var cur = new int[m + 1];
        for (int j = 0; j <= m; j++) prev[j] = j;
        for (int i = 1; i <= n; i++)
        {
            cur[0] = i;
            int rowMin = cur[0];
            for (int j = 1; j <= m; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                int v = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    v = Math.Min(v, prev2[j - 2] + 1);
                cur[j] = v;
                if (v < rowMin) rowMin = v;
            }
            if (rowMin > max) return -1;
            var t = prev2; prev2 = prev; prev = cur; cur = t;
        }
        return prev[m] <= max ? prev[m] : -1;
    }

    private static long SaturatingAdd(long a, long b) => long.MaxValue - a > b ? a + b : long.MaxValue;
}
