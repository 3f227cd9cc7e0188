// Stand-in for Unity's uGUI Image and RawImage: graphics showing a sprite or a texture (kept, not drawn). Part of the engine stand-in (see README).
namespace UnityEngine.UI
{
    /// <summary>
    /// Also a layout element: its preferred size is the sprite's size (sliced: its border). With
    /// alphaHitTestMinimumThreshold above 0 it is a raycast filter on the sprite's alpha.
    /// </summary>
    public class Image : MaskableGraphic, ILayoutElement, ICanvasRaycastFilter
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        // Unity measures UI sprites against the canvas's 100 reference pixels per unit.
        private const float REFERENCE_PIXELS_PER_UNIT = 100f;

        private Sprite _sprite;
        private Type _type = Type.Simple;
        private bool _preserveAspect;

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                if (_sprite == value) return;
                _sprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get => _type;
            set
            {
                _type = value;
                SetVerticesDirty();
            }
        }

        public bool preserveAspect
        {
            get => _preserveAspect;
            set
            {
                _preserveAspect = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Raycasts hit only where the sprite's alpha is at least this (0: everywhere; above 1: nowhere).</summary>
        public float alphaHitTestMinimumThreshold { get; set; }

        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            float threshold = alphaHitTestMinimumThreshold;
            if (threshold <= 0f) return true;
            if (threshold > 1f) return false;
            if (_sprite == null || _sprite.texture == null) return true;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out Vector2 local)) return false;
            Rect rect = GetPixelAdjustedRect();
            if (rect.width <= 0f || rect.height <= 0f) return false;
            // From the rect's corner, in the rect's pixels, to the sprite's texture pixels.
            Vector2 p = local - rect.position;
            Rect sr = _sprite.rect;
            float x = sr.x + (UsesBorder ? MapSliced(p.x, rect.width, sr.width, _sprite.border.x, _sprite.border.z) : p.x / rect.width * sr.width);
            float y = sr.y + (UsesBorder ? MapSliced(p.y, rect.height, sr.height, _sprite.border.y, _sprite.border.w) : p.y / rect.height * sr.height);
            return Alpha(_sprite.texture, x, y) >= threshold;
        }

        /// <summary>The border stays its sprite size (scaled by pixels per unit); the middle stretches.</summary>
        private float MapSliced(float at, float size, float spriteSize, float lowBorder, float highBorder)
        {
            float low = lowBorder / PixelsPerUnit;
            float high = highBorder / PixelsPerUnit;
            if (at < low) return at * PixelsPerUnit;
            if (at > size - high) return spriteSize - (size - at) * PixelsPerUnit;
            float middle = size - low - high;
            return lowBorder + (middle > 0f ? (at - low) / middle : 0f) * (spriteSize - lowBorder - highBorder);
        }

        /// <summary>Bilinear alpha at texture pixel coordinates, clamped to the edges.</summary>
        private static float Alpha(Texture2D tex, float x, float y)
        {
            float fx = Mathf.Clamp(x - 0.5f, 0f, tex.width - 1);
            float fy = Mathf.Clamp(y - 0.5f, 0f, tex.height - 1);
            int x0 = (int)fx, y0 = (int)fy;
            int x1 = Mathf.Min(x0 + 1, tex.width - 1), y1 = Mathf.Min(y0 + 1, tex.height - 1);
            float tx = fx - x0, ty = fy - y0;
            float bottom = Mathf.Lerp(tex.GetPixel(x0, y0).a, tex.GetPixel(x1, y0).a, tx);
            float top = Mathf.Lerp(tex.GetPixel(x0, y1).a, tex.GetPixel(x1, y1).a, tx);
            return Mathf.Lerp(bottom, top, ty);
        }

        private float PixelsPerUnit => _sprite != null && _sprite.pixelsPerUnit > 0f ? _sprite.pixelsPerUnit / REFERENCE_PIXELS_PER_UNIT : 1f;

        private bool UsesBorder => _type == Type.Sliced || _type == Type.Tiled;

        public float minWidth => _sprite != null && UsesBorder ? (_sprite.border.x + _sprite.border.z) / PixelsPerUnit : 0f;
        public float minHeight => _sprite != null && UsesBorder ? (_sprite.border.y + _sprite.border.w) / PixelsPerUnit : 0f;
        public float preferredWidth => _sprite == null ? 0f : UsesBorder ? minWidth : _sprite.rect.width / PixelsPerUnit;
        public float preferredHeight => _sprite == null ? 0f : UsesBorder ? minHeight : _sprite.rect.height / PixelsPerUnit;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture _texture;
        private Rect _uvRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => _texture;
            set
            {
                if (_texture == value) return;
                _texture = value;
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get => _uvRect;
            set
            {
                if (_uvRect == value) return;
                _uvRect = value;
                SetVerticesDirty();
            }
        }
    }
}
