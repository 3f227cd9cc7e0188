// Tests for the rules the banks rest on: CSV quoting and multi-line text, numbers that read the same
// on every machine, id prefixes, paths that must stay in their folder, and variation file names.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using Xunit;

namespace MiroRo.Tests.Data
{
    public class BankRulesTests
    {
        /// <summary>
        /// Each call gets a file name with a fresh 32-hex-digit Guid, so tests running side by side
        /// never share a bank file.
        /// </summary>
        private static string TempCsv() => Path.Combine(Path.GetTempPath(), "miroro-bank-" + Guid.NewGuid().ToString("N") + ".csv");

        /// <summary>
        /// A language bank with its id prefix, so Create numbers rows lb_1, lb_2 in order.
        /// </summary>
        private static CSVBank<LanguageBankData> LanguageBank(string path) =>
            new CSVBank<LanguageBankData>(path, LanguageBankData.IdPrefix, LanguageBankData.CsvColumns);

        [Fact]
        public void Csv_TextWithCommasQuotesAndLineBreaksRoundTrips()
        {
            string path = TempCsv();
            try
            {
                var bank = LanguageBank(path);
                bank.Load();
                LanguageBankData row = bank.Create();
                // The text holds a quote, a comma, a bare LF and a CRLF; the exact match after
                // reloading shows that each survives inside one quoted field.
                row.text = "She said \"wait,\nno\"\r\nthen left";
                row.character = "Mira, the elder";
                bank.Update(row);
                // A second row that is only created, never edited, so its x checks the values a
                // fresh row is given.
                bank.Create();
                bank.Save();

                var again = LanguageBank(path);
                again.Load();
                // A count of 2 shows that the line breaks inside the text did not split it into
                // extra rows.
                Assert.Equal(2, again.Count);
                Assert.Equal("She said \"wait,\nno\"\r\nthen left", again.Get("lb_1").text);
                Assert.Equal("Mira, the elder", again.Get("lb_1").character);
                Assert.Equal(500, again.Get("lb_2").x);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Csv_FileUnreadableAtLoad_IsNotOverwrittenByTheNextSave()
        {
            string path = TempCsv();
            try
            {
                File.WriteAllText(path, string.Join(",", LanguageBankData.CsvColumns) + "\nlb_7,true\n");
                var bank = LanguageBank(path);
                // The FileShare.None stream holds the file exclusively while Load runs, so the
                // read fails; the lock is released before Create and Save.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    bank.Load();
                bank.Create();
                bank.Save();

                // The old row is still there, so Save left a file it never read in place, and the
                // bank stays dirty rather than reporting a save.
                Assert.Contains("lb_7,true", File.ReadAllText(path));
                Assert.True(bank.IsDirty);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Csv_NumbersAreWrittenTheSameUnderAnyCulture()
        {
            string path = TempCsv();
            CultureInfo before = CultureInfo.CurrentCulture;
            try
            {
                // German culture writes 1.5 as "1,5", which would shift every later CSV column if
                // the bank used the current culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var bank = new CSVBank<ElementPositionData>(path, null, ElementPositionData.CsvColumns);
                ElementPositionData pos = bank.CreateWithId("f_1");
                pos.position_x = 1.5f;
                bank.Update(pos);
                bank.Save();
                Assert.Contains("f_1,true,,,1.5,0,", File.ReadAllText(path));

                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                bank.Load();
                Assert.Equal(1.5f, bank.Get("f_1").position_x);
                // writer_y is never set, and reading it back as NaN shows an unset number is kept
                // apart from 0.
                Assert.True(float.IsNaN(bank.Get("f_1").writer_y));
            }
            finally
            {
                CultureInfo.CurrentCulture = before;
                File.Delete(path);
            }
        }

        [Fact]
        public void Ids_ContinueAfterTheHighestLoadedAndPrefixesNameTheirType()
        {
            string path = TempCsv();
            try
            {
                // gm_x2 has no number after its prefix; Create still yields gm_8, one past the
                // highest numbered id, so the odd id neither breaks loading nor changes the count.
                File.WriteAllText(path, "id,active,description,type,value,display_order\ngm_7,false,old,Word,x,0\ngm_x2,true,odd,Number,1,0\n");
                var bank = new CSVBank<GlobalVariableData>(path, GlobalVariableData.IdPrefix, GlobalVariableData.CsvColumns);
                bank.Load();
                Assert.Equal("gm_8", bank.Create().Id);
                Assert.Equal(GlobalType.Word, bank.Get("gm_7").type);
            }
            finally
            {
                File.Delete(path);
            }

            // "de_3" and "d_3" land on different types, so a prefix is matched whole rather than
            // by its first letters; an unknown prefix gives null.
            Assert.Equal(ElementType.Description, ElementBankBridge.GetElementType("de_3"));
            Assert.Equal(ElementType.Dialogue, ElementBankBridge.GetElementType("d_3"));
            Assert.Equal(ElementType.ChoiceCase, ElementBankBridge.GetElementType("cc_12"));
            Assert.Equal(ElementType.EndOfChapter, ElementBankBridge.GetElementType("z_1"));
            Assert.Null(ElementBankBridge.GetElementType("sheet_1"));
        }

        [Fact]
        public void SafePath_KeepsJoinedPathsInsideTheirFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "root");
            Assert.Equal(Path.Combine(root, "Banks", "a.csv"), SafePath.Under(root, "Banks/a.csv"));
            // root2 begins with the same letters as root but lies outside it, which a plain
            // string-prefix test would accept.
            Assert.Null(SafePath.Under(root, "../root2/a.csv"));
            Assert.Null(SafePath.Under(root, "Banks/../../a.csv"));
            Assert.Null(SafePath.Under(root, Path.Combine(Path.GetTempPath(), "elsewhere.csv")));
            // "." resolves to the root itself, which is rejected: the joined path must name
            // something below root.
            Assert.Null(SafePath.Under(root, "."));
            // A name containing a double quote cannot be quoted as an argument and gives null; a
            // name with a space is wrapped in quotes.
            Assert.Null(SafePath.QuoteArg("a\"b.png"));
            Assert.Equal("\"a b.png\"", SafePath.QuoteArg("a b.png"));
        }

        [Fact]
        public void VariationFilename_SplitsNameTagAndDepth()
        {
            Assert.True(VariationFilename.TryParse("Forest[Night][z1.5]", out string b, out string tag, out double z));
            Assert.Equal(("Forest", "Night", 1.5), (b, tag, z));
            Assert.True(VariationFilename.TryParse("Forest[z2]", out b, out tag, out z));
            Assert.Equal(("Forest", "", 2.0), (b, tag, z));
            // "zebra" is not z followed by a number, so it is read as a tag and the depth stays 0.
            Assert.True(VariationFilename.TryParse("Forest[zebra]", out b, out tag, out z));
            Assert.Equal(("Forest", "zebra", 0.0), (b, tag, z));
            Assert.False(VariationFilename.TryParse("For[est", out _, out _, out _));
            Assert.False(VariationFilename.TryParse("[Night]", out _, out _, out _));
            // Matching ignores case, underscores versus spaces, doubled spaces and a leading
            // space, but two empty names never match.
            Assert.True(VariationFilename.Matches("Hair_Color", " hair  color"));
            Assert.False(VariationFilename.Matches("", ""));
        }
    }
}
