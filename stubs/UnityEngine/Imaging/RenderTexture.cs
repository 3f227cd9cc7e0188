// Stand-in for Unity's RenderTexture: a render target holder; nothing draws into it, so it stays cleared. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public class RenderTexture : Texture
    {
        private readonly int _width;
        private readonly int _height;
        private Color32[] _pixels;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width;
            _height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>The target ReadPixels copies from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        public override int width => _width;
        public override int height => _height;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>The target's pixels, bottom row first; cleared (transparent black) until something writes them.</summary>
        internal Color32[] Pixels => _pixels ??= new Color32[_width * _height];

        public bool Create()
        {
            _ = Pixels;
            return true;
        }

        public void Release() => _pixels = null;
    }
}
