// The editor's own text (Loc) and colour names (NamedColors).
using MiroRo.Core;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Core
{
    [Collection("Engine")]
    public class CoreTextTests
    {
        [Fact]
        public void LocReadsTheLanguageFileAndFallsBackToEnglish()
        {
            // The fixtures ship as StreamingAssets/EditorText/editor_spanish.csv and editor_de.csv beside the tests.
            Loc.Set("es");
            try
            {
                Assert.Equal("Spanish", Loc.Current);
                Assert.Equal("Español", Loc.DisplayName("Spanish"));
                Assert.Equal("Guardar", Loc.T("Save"));
                Assert.Equal("Abrir, menú", Loc.T("Open", "menu"));
                Assert.Equal("Open", Loc.T("Open"));          // context rows answer only their context
                Assert.Equal("Empty", Loc.T("Empty"));        // an empty cell is untranslated
                Assert.Equal("Not here", Loc.T("Not here"));
                Assert.Equal("Broken 7", Loc.F("Broken {0}", 7)); // a bad translation falls back
                // editor_de.csv, named by the language's code, is read as German's file.
                Loc.Set("German");
                Assert.Equal("Speichern", Loc.T("Save"));
            }
            finally
            {
                Loc.Set("English");
            }
            Assert.Equal("Save", Loc.T("Save"));
        }

        [Fact]
        public void NamedColorsParseHexAndNamesAndRefuseTheUnknown()
        {
            Assert.True(NamedColors.TryParse("#FF8000", out Color hex));
            Assert.Equal(new Color(1f, 128 / 255f, 0f), hex);
            Assert.True(NamedColors.TryParse("ff8000", out _));
            Assert.True(NamedColors.TryParse("  Brick  Red ", out Color brick)); // spaces are not significant
            Assert.Equal("CB4154", ColorUtility.ToHtmlStringRGB(brick));
            Assert.True(NamedColors.TryParse("light grey", out _));             // the grey spelling matches
            Assert.False(NamedColors.TryParse("not a colour", out _));
            Assert.All(NamedColors.Typeahead("re", 5), s => Assert.StartsWith("re", s.name.ToLowerInvariant()));
        }
    }
}
