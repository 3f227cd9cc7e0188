// Stand-in for TextMeshPro's UI text (TextMeshProUGUI) and its sub-mesh component. Part of the engine stand-in (see README).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text
    {
        internal override Vector2 DefaultSize => new Vector2(200f, 50f);
    }

    /// <summary>Extra mesh for fallback-font glyphs under a UI text; never created by the stand-in.</summary>
    public class TMP_SubMeshUI : MaskableGraphic
    {
    }
}
