// Stand-in for Unity's TextCore FaceInfo: the metrics of the stand-in's single fixed-advance face. Part of the engine stand-in (see README).
namespace UnityEngine.TextCore
{
    /// <summary>
    /// Face metrics in font units. The stand-in face has a point size of 100, a line height of
    /// 1.2 em (ascent 0.95 em above the baseline, descent 0.25 em below), matching how TMP_Text
    /// measures text.
    /// </summary>
    public struct FaceInfo
    {
        public int pointSize { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float underlineOffset { get; set; }
        public float underlineThickness { get; set; }

        internal static FaceInfo StandIn => new FaceInfo
        {
            pointSize = 100,
            lineHeight = 120f,
            ascentLine = 95f,
            descentLine = -25f,
            underlineOffset = -10f,
            underlineThickness = 5f,
        };
    }
}
