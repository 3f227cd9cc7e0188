/*
 * Hands out the fonts, sizes and colours that text across the app uses, reading them from one
 * FontConfig asset in Resources and falling back to built-in or TMP defaults whenever the asset or
 * one of its fields is absent. Every static getter goes through Instance, so callers never hold
 * the asset themselves. Writer fonts are built at runtime: GetWriterFont maps a role to a font
 * file, BuildWriterFont turns that file into a TMP font asset, and GetCjkCompanion supplies the
 * role's Japanese asset, which is hung behind it as a fallback. Both kinds of built asset are
 * cached in static dictionaries for the rest of the session.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace MiroRo.Core
{
    /// <summary>
    /// Global font configuration for MiroRo.
    /// Create via Assets > Create > MiroRo > Font Config
    /// Place in Resources folder for runtime loading.
    /// </summary>
    [CreateAssetMenu(fileName = "FontConfig", menuName = "MiroRo/Font Config")]
    public class FontConfig : ScriptableObject
    {
        private static FontConfig _instance;

        [Header("Primary Font (Klee One)")]
        [Tooltip("The main font used throughout the application. Default: Klee One (matches Vue theater)")]
        public Font primaryFont;

        [Header("TextMeshPro Font Asset")]
        [Tooltip("TMP Font Asset for crisp text rendering.")]
        public TMP_FontAsset tmpFontAsset;
        
        [Header("Alternative Fonts")]
        [Tooltip("Secondary font for emphasis or headers")]
        public Font secondaryFont;
        [Tooltip("Secondary TMP Font Asset (Federo) — for UI labels and prompts")]
        public TMP_FontAsset secondaryTmpFontAsset;
        [Tooltip("Klee One Regular — used for consent dialog body text and buttons")]
        public TMP_FontAsset kleeFontAsset;
        [Tooltip("Klee One SemiBold — used for consent dialog header")]
        public TMP_FontAsset kleeSemiBoldFontAsset;
        [Tooltip("Monospace font for code or technical content")]
        public Font monoFont;

        [Header("Font Sizes (TextMesh fontSize values)")]
        [Tooltip("Default font size for layoutMaker text. 48 is comfortable for mobile at 1080p equivalent.")]
        public int layoutMakerTextSize = 48;
        [Tooltip("Font size for card labels")]
        public int cardLabelSize = 24;
        [Tooltip("Font size for UI elements")]
        public int uiFontSize = 32;

        [Header("Character Size (world units per character)")]
        [Tooltip("Controls how large text appears in world space. 0.17 = ~4% of layoutMaker height")]
        public float layoutMakerCharacterSize = 0.17f;
        
        [Header("Font Colors")]
        [Tooltip("Default text color - off-white for visibility on dark surfaces")]
        public Color defaultTextColor = MiroRo.Core.Palette.OffWhite;
        [Tooltip("Dialogue bubble text color - dark family shadow on parchment bubble")]
        public Color dialogueTextColor = MiroRo.Core.Palette.Dialogue.Shadow;
        public Color placeholderTextColor = MiroRo.Core.Palette.DimTextOnDark;

        public static FontConfig Instance {
            get {
                // A failed load leaves _instance null, so the next access loads again and logs the
                // warning again; once the asset is found it is reused without touching Resources.
                if (_instance == null)
                {
                    _instance = Resources.Load<FontConfig>("FontConfig");
                    if (_instance == null)
                    {
                        Debug.LogWarning("FontConfig not found in Resources. Using default fonts.");
                    }
                }
                return _instance;
            }
        }

        public static Font GetPrimaryFont()
        {
            // The asset and its field can each be missing, and in either case the Arial font built
            // into Unity is returned instead.
            if (Instance != null && Instance.primaryFont != null)
                return Instance.primaryFont;
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        public static int GetLayoutMakerTextSize()
        {
            // Without the asset this returns 24, not the field's initial 48, because that
            // initializer only applies to a loaded asset.
            return Instance != null ? Instance.layoutMakerTextSize : 24;
        }

        public static Color GetDefaultTextColor()
        {
            return Instance != null ? Instance.defaultTextColor : MiroRo.Core.Palette.OffWhite;
        }

        public static Color GetPlaceholderColor()
        {
            return Instance != null ? Instance.placeholderTextColor : MiroRo.Core.Palette.DimTextOnDark;
        }

        public static float GetLayoutMakerCharacterSize()
        {
            return Instance != null ? Instance.layoutMakerCharacterSize : 0.17f;
        }

        public static Color GetDialogueTextColor()
        {
            return Instance != null ? Instance.dialogueTextColor : MiroRo.Core.Palette.Dialogue.Shadow;
        }

        public static TMP_FontAsset GetSecondaryTMPFontAsset()
        {
            if (Instance != null && Instance.secondaryTmpFontAsset != null)
                return Instance.secondaryTmpFontAsset;
            // Chains to the primary TMP asset and from there to TMP's project default, so a null
            // result means none of the three is set.
            return GetTMPFontAsset();
        }

        public static TMP_FontAsset GetKleeRegular()
        {
            // There is no default here: callers get null when the asset is missing or the field is
            // unassigned, and must handle that themselves.
            return Instance != null ? Instance.kleeFontAsset : null;
        }

        public static TMP_FontAsset GetKleeSemiBold()
        {
            return Instance != null ? Instance.kleeSemiBoldFontAsset : null;
        }

        public static TMP_FontAsset GetTMPFontAsset()
        {
            if (Instance != null && Instance.tmpFontAsset != null)
                return Instance.tmpFontAsset;
            return TMP_Settings.defaultFontAsset;
        }

        // Writer multifonts. Each role is a distinct typeface; a TMP font asset's atlas holds
        // exactly one face, so the registry builds one asset per role, lazily, from
        // Resources/Fonts. The dialogue role uses the main TMP font asset.

        private static readonly Dictionary<WriterFontRole, TMP_FontAsset> _writerFonts =
            new Dictionary<WriterFontRole, TMP_FontAsset>();

        // Japanese companions, one per font file in its own asset. TMP falls back to the next
        // font asset when the current one lacks a glyph.
        private static readonly Dictionary<string, TMP_FontAsset> _cjkFonts =
            new Dictionary<string, TMP_FontAsset>();

        /// <summary>
        /// Paths are Resources-relative and have no extension, as Resources.Load expects; Dialogue
        /// and any role not listed give null.
        /// </summary>
        private static string WriterFontFile(WriterFontRole role)
        {
            switch (role)
            {
                case WriterFontRole.Narration:  return "Fonts/CourierPrime-Regular";
                case WriterFontRole.WrittenIn:  return "Fonts/Handlee-Regular";
                case WriterFontRole.Title:      return "Fonts/PermanentMarker-Regular";
                case WriterFontRole.PrePrinted: return "Fonts/GlacialIndifference-Regular";
                case WriterFontRole.Receipt:    return "Fonts/LiberationSans";
                default:                        return null;
            }
        }

        private static string WriterCjkFontFile(WriterFontRole role)
        {
            switch (role)
            {
                case WriterFontRole.Narration:  return "Fonts/ShipporiMincho-Regular";
                case WriterFontRole.WrittenIn:  return "Fonts/Yomogi-Regular";
                case WriterFontRole.Title:      return "Fonts/YuseiMagic-Regular";
                // PrePrinted and Receipt share one file, and since _cjkFonts is keyed by file
                // rather than role, they also share one built asset.
                case WriterFontRole.PrePrinted:
                case WriterFontRole.Receipt:    return "Fonts/ZenKakuGothicNew-Regular";
                default:                        return null;
            }
        }

        /// <summary>A face's Japanese companion as its own TMP font asset; null when there is none.</summary>
        private static TMP_FontAsset GetCjkCompanion(WriterFontRole role)
        {
            string file = WriterCjkFontFile(role);
            if (file == null) return null;

            // The != null test uses Unity's overloaded equality, so an entry whose asset has been
            // destroyed is rebuilt rather than returned.
            if (_cjkFonts.TryGetValue(file, out var cached) && cached != null)
                return cached;

            Font db = Resources.Load<Font>(file);
            if (db == null)
            {
                Debug.LogWarning($"FontConfig: Japanese companion for {role} not found at Resources/{file}.");
                return null;
            }
            // A failure here is warned about but not cached, so the next call for the same role
            // tries the load and build again.
            TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(db);
            if (asset == null)
            {
                Debug.LogWarning($"FontConfig: could not build Japanese companion for {role} ({file}).");
                return null;
            }
            // Japanese needs more glyphs than one atlas page holds, so let the asset add pages.
            asset.isMultiAtlasTexturesEnabled = true;
            asset.name = $"Writer_{role}_JA";

            _cjkFonts[file] = asset;
            return asset;
        }

        public static TMP_FontAsset GetWriterFont(WriterFontRole role)
        {
            // Dialogue bypasses the cache and follows whatever GetTMPFontAsset returns at the time
            // of each call.
            if (role == WriterFontRole.Dialogue) return GetTMPFontAsset();

            // If the stored fallback is itself null because no TMP asset exists anywhere, this
            // lookup misses and the build, with its warning, runs again on every call.
            if (_writerFonts.TryGetValue(role, out var cached) && cached != null)
                return cached;

            TMP_FontAsset asset = BuildWriterFont(role);
            _writerFonts[role] = asset; // cache the fallback too, so a missing file warns once
            return asset;
        }

        private static TMP_FontAsset BuildWriterFont(WriterFontRole role)
        {
            string file = WriterFontFile(role);
            Font db = file != null ? Resources.Load<Font>(file) : null;
            // A role with no file reaches this branch with file null, so the warning prints an
            // empty path.
            if (db == null)
            {
                Debug.LogWarning($"FontConfig: Writer font for {role} not found at Resources/{file}; using fallback.");
                return GetSecondaryTMPFontAsset();
            }

            TMP_FontAsset fontAsset = TMP_FontAsset.CreateFontAsset(db);
            if (fontAsset == null)
            {
                Debug.LogWarning($"FontConfig: could not build TMP font asset for {role} ({file}); using fallback.");
                return GetSecondaryTMPFontAsset();
            }
            fontAsset.name = $"Writer_{role}";
            TMP_FontAsset cjk = GetCjkCompanion(role);
            // The fallback list is replaced, not appended to; a glyph the Latin face lacks, such
            // as a kana in a Narration line, is then drawn from the Narration companion.
            if (cjk != null)
                fontAsset.fallbackFontAssetTable = new List<TMP_FontAsset> { cjk };
            return fontAsset;
        }
    }
}
