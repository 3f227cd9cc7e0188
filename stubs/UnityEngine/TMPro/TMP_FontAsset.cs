// Stand-in for TextMeshPro's font asset and settings: a named face with the stand-in metrics and a fallback list. Part of the engine stand-in (see README).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    /// <summary>
    /// Every asset measures with the same fixed-advance metrics (see TMP_Text), so an asset only
    /// carries its name, its source font and the fallback list.
    /// </summary>
    public class TMP_FontAsset : ScriptableObject
    {
        private FaceInfo _faceInfo = FaceInfo.StandIn;
        internal Font SourceFont;

        public FaceInfo faceInfo
        {
            get => _faceInfo;
            set => _faceInfo = value;
        }

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public bool isMultiAtlasTexturesEnabled { get; set; }

        /// <summary>Returns null for a missing font, as Unity does when the font file cannot be read.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.SourceFont = font;
            asset.name = font.name + " SDF";
            return asset;
        }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _defaultFontAsset;

        /// <summary>The font new text objects start with; made once, as TMP's settings asset would hold it.</summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_defaultFontAsset == null)
                {
                    _defaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    _defaultFontAsset.name = "LiberationSans SDF";
                }
                return _defaultFontAsset;
            }
        }
    }
}
