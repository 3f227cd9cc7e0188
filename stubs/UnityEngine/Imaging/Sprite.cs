// Stand-in for Unity's Sprite: a region of a Texture2D with pivot, pixels-per-unit and 9-slice border. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public class Sprite : Object
    {
        private Vector2 _pivotNormalized;

        private Sprite() { }

        public Texture2D texture { get; private set; }

        /// <summary>The region of the texture, in pixels.</summary>
        public Rect rect { get; private set; }

        /// <summary>The pivot in pixels from the rect's bottom-left corner (Unity reports pixels, not 0..1).</summary>
        public Vector2 pivot => Vector2.Scale(_pivotNormalized, rect.size);

        /// <summary>9-slice border in pixels: left, bottom, right, top.</summary>
        public Vector4 border { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>Local bounds in world units, around the pivot (depth 0.2 as Unity's sprite meshes).</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        /// <summary>pivot is normalised (0..1 over the rect); extrude and meshType only matter to rendering.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                _pivotNormalized = pivot,
                pixelsPerUnit = pixelsPerUnit,
                border = border,
            };
        }
    }
}
