// Stand-in for Unity's uGUI Image and RawImage: graphics showing a sprite or a texture (kept, not drawn). Part of the engine stand-in (see README).
namespace UnityEngine.UI
{
    /// <summary>Also a layout element: its preferred size is the sprite's size (sliced: its border).</summary>
    public class Image : MaskableGraphic, ILayoutElement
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
