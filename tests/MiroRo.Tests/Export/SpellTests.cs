// Tests for spell check's dictionary: the English list built from Debian's word list finds a misspelling and
// suggests the word, offers a clean two-word split, and the project's ignore list learns and unlearns words.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MiroRo.Spell;
using Xunit;

namespace MiroRo.Tests.Export
{
    public class SpellTests
    {
        private static SpellDictionary English()
        {
            SpellDictionary d = SpellDictionary.For("english");
            Assert.True(d.HasBuiltIn, "StreamingAssets/spell/english.txt is made from /usr/share/dict/american-english (package wamerican)");
            d.BeginLoad();
            var clock = Stopwatch.StartNew();
            while (!d.TryFinishLoad() && clock.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(20);
            Assert.True(d.IsReady, d.LoadError ?? "timed out");
            return d;
        }

        [Fact]
        public void Misspelling_IsDoubted_AndTheWordIsSuggested()
        {
            SpellDictionary d = English();

            Assert.True(d.Knows("dictionary"));
            Assert.False(d.Knows("dictionery"));
            Assert.Contains("dictionary", d.Suggest("dictionery", 3));
            Assert.Contains("red house", d.Suggest("redhouse", 3));
        }

        [Fact]
        public void IgnoredWord_IsKeptInTheProjectList_UntilUndone()
        {
            SpellDictionary d = English();
            string project = Path.Combine(Path.GetTempPath(), "miroro-spell-" + Guid.NewGuid().ToString("N"));
            try
            {
                d.ReadOwnWords(project);
                Assert.False(d.Knows("zorblax"));

                d.AddOwnWord("zorblax");
                d.ReadOwnWords(project);
                Assert.True(d.Knows("zorblax"));
                Assert.Equal(new[] { "zorblax" }, File.ReadAllLines(Path.Combine(project, "Spelling", "english.txt")));

                d.RemoveOwnWord("zorblax");
                d.ReadOwnWords(project);
                Assert.False(d.Knows("zorblax"));

                // A list that can't be read at open is not written over by the next word learned.
                string list = Path.Combine(project, "Spelling", "english.txt");
                File.WriteAllText(list, "quillet\n");
                using (new FileStream(list, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    d.ReadOwnWords(project);
                d.AddOwnWord("zorblax");
                Assert.Equal(new[] { "quillet" }, File.ReadAllLines(list));
            }
            finally
            {
                if (Directory.Exists(project)) Directory.Delete(project, true);
            }
        }
    }
}
