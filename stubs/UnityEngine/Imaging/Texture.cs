// Stand-in for Unity's Texture base class and its sampling enums: size and sampling settings only. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    /// <summary>Base of every texture; a UnityEngine.Object so Destroy and == null work on textures.</summary>
    public abstract class Texture : Object
    {
        public abstract int width { get; }
        public abstract int height { get; }

        // Sampling settings are held only: nothing is drawn.
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }
}
