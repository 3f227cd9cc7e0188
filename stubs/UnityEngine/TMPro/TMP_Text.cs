// Stand-in for TextMeshPro's TMP_Text: the text properties, measuring and textInfo of a text object, rendering nothing. Part of the engine stand-in (see README).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// The shared base of TextMeshProUGUI and TextMeshPro. Layout follows the stand-in model in
    /// <see cref="TextLayout"/> and is redone lazily: setters mark it stale, and the rect is
    /// compared on each read so a resized parent is noticed. ForceMeshUpdate and the canvas
    /// rebuild of a changed text lay it out and raise TMPro_EventManager.TEXT_CHANGED_EVENT, as a
    /// mesh regeneration does in TMP.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private const float LARGE = 1e6f;

        private string _text = "";
        private TMP_FontAsset _font;
        private float _fontSize = 36f;
        private float _fontSizeMin = 18f;
        private float _fontSizeMax = 72f;
        private bool _enableAutoSizing;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private FontStyles _fontStyle = FontStyles.Normal;
        private bool _enableWordWrapping = true;
        private TextOverflowModes _overflowMode = TextOverflowModes.Overflow;
        private bool _richText = true;
        private float _lineSpacing;
        private float _characterSpacing;
        private int _maxVisibleCharacters = 99999;

        private bool _dirty = true;
        private Rect _layoutRect;
        private TMP_TextInfo _textInfo = new TMP_TextInfo();
        private Bounds _textBounds;
        private float _resolvedFontSize = 36f;

        // Preferred sizes are asked for often by layout groups, so each is kept until a setter
        // changes the text object (the version) or, for the height, the rect width changes.
        private int _version;
        private int _prefWidthVersion = -1;
        private float _prefWidth;
        private int _prefHeightVersion = -1;
        private float _prefHeightWidth;
        private float _prefHeight;

        /// <summary>Local units per point: 1 for UI text; 3D text is a tenth of that, as in TMP.</summary>
        internal virtual float UnitScale => 1f;

        /// <summary>The box TMP gives a new text whose rect still has the default 100 x 100 size.</summary>
        internal abstract Vector2 DefaultSize { get; }

        protected override void Awake()
        {
            base.Awake();
            RectTransform rt = rectTransform;
            if (rt != null && rt.sizeDelta == new Vector2(100f, 100f)) rt.sizeDelta = DefaultSize;
        }

        public string text
        {
            get => _text;
            set { if (_text != value) { _text = value; MarkDirty(); } }
        }

        public TMP_FontAsset font
        {
            get => _font != null ? _font : _font = TMP_Settings.defaultFontAsset;
            set { _font = value; MarkDirty(); }
        }

        /// <summary>With auto-sizing on, reads back the size the last layout chose.</summary>
        public float fontSize
        {
            get
            {
                if (!_enableAutoSizing) return _fontSize;
                EnsureLayout();
                return _resolvedFontSize;
            }
            set { _fontSize = value; MarkDirty(); }
        }

        public float fontSizeMin { get => _fontSizeMin; set { _fontSizeMin = value; MarkDirty(); } }
        public float fontSizeMax { get => _fontSizeMax; set { _fontSizeMax = value; MarkDirty(); } }
        public bool enableAutoSizing { get => _enableAutoSizing; set { _enableAutoSizing = value; MarkDirty(); } }
        public TextAlignmentOptions alignment { get => _alignment; set { _alignment = value; MarkDirty(); } }
        public FontStyles fontStyle { get => _fontStyle; set { _fontStyle = value; MarkDirty(); } }
        public bool enableWordWrapping { get => _enableWordWrapping; set { _enableWordWrapping = value; MarkDirty(); } }
        public TextOverflowModes overflowMode { get => _overflowMode; set { _overflowMode = value; MarkDirty(); } }
        public bool richText { get => _richText; set { _richText = value; MarkDirty(); } }
        public float lineSpacing { get => _lineSpacing; set { _lineSpacing = value; MarkDirty(); } }
        public float characterSpacing { get => _characterSpacing; set { _characterSpacing = value; MarkDirty(); } }
        public int maxVisibleCharacters { get => _maxVisibleCharacters; set { _maxVisibleCharacters = value; MarkDirty(); } }

        /// <summary>Outline of the glyphs' distance field (0..1); kept, as nothing is drawn.</summary>
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public TMP_TextInfo textInfo
        {
            get { EnsureLayout(); return _textInfo; }
        }

        /// <summary>Bounds of the visible characters in local space; empty when none is visible.</summary>
        public Bounds textBounds
        {
            get { EnsureLayout(); return _textBounds; }
        }

        // ---- ILayoutElement: preferred sizes as TMP reports them ----

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        /// <summary>The width of the text on unbounded lines (only its own line breaks).</summary>
        public virtual float preferredWidth
        {
            get
            {
                if (_prefWidthVersion != _version)
                {
                    _prefWidth = Measure(_text, LARGE).x;
                    _prefWidthVersion = _version;
                }
                return _prefWidth;
            }
        }

        /// <summary>The height of the text wrapped at the current rect width.</summary>
        public virtual float preferredHeight
        {
            get
            {
                float width = CurrentRect().width;
                if (_prefHeightVersion != _version || _prefHeightWidth != width)
                {
                    _prefHeight = Measure(_text, width).y;
                    _prefHeightVersion = _version;
                    _prefHeightWidth = width;
                }
                return _prefHeight;
            }
        }

        /// <summary>Size of the given text on unbounded lines.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            return Measure(text, LARGE);
        }

        /// <summary>Size of the given text wrapped at <paramref name="width"/> (when wrapping is on).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return Measure(text, width);
        }

        /// <summary>Relays the text out now and raises TEXT_CHANGED_EVENT.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            _dirty = true;
            EnsureLayout();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        /// <summary>Pushes edited vertex streams to the mesh; there is no mesh here, so nothing happens.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        /// <summary>
        /// The canvas rebuild of a changed text: one quad per visible character in the text's
        /// colour. Regenerating is what raises TEXT_CHANGED_EVENT in TMP, so it is raised here too.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            TMP_TextInfo info = textInfo;
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible) continue;
                int first = vh.currentVertCount;
                v.position = c.bottomLeft; vh.AddVert(v);
                v.position = c.topLeft; vh.AddVert(v);
                v.position = c.topRight; vh.AddVert(v);
                v.position = c.bottomRight; vh.AddVert(v);
                vh.AddTriangle(first, first + 1, first + 2);
                vh.AddTriangle(first + 2, first + 3, first);
            }
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        // ---- Layout ----

        private void MarkDirty()
        {
            _dirty = true;
            _version++;
            SetVerticesDirty();
        }

        private Rect CurrentRect()
        {
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private LayoutSettings Settings(float size, float wrapWidth, Rect rect)
        {
            return new LayoutSettings
            {
                FontSize = size,
                UnitScale = UnitScale,
                CharacterSpacing = _characterSpacing,
                LineSpacing = _lineSpacing,
                RichText = _richText,
                Wrap = _enableWordWrapping,
                WrapWidth = wrapWidth,
                Alignment = _alignment,
                Rect = rect,
                MaxVisibleCharacters = _maxVisibleCharacters,
            };
        }

        // Preferred values use the largest size when auto-sizing, as TMP does.
        private Vector2 Measure(string source, float width)
        {
            float size = _enableAutoSizing ? _fontSizeMax : _fontSize;
            TextLayout.Run(source, Settings(size, width, default), out Vector2 measured, out _);
            return measured;
        }

        private void EnsureLayout()
        {
            Rect rect = CurrentRect();
            if (!_dirty && rect == _layoutRect) return;
            _dirty = false;
            _layoutRect = rect;

            float size = _fontSize;
            if (_enableAutoSizing) size = FitSize(rect);
            _resolvedFontSize = size;
            _textInfo = TextLayout.Run(_text, Settings(size, rect.width, rect), out _, out _);
            _textBounds = VisibleBounds(_textInfo);
        }

        /// <summary>The largest size in [min, max] at which the text fits the rect without breaking a word.</summary>
        private float FitSize(Rect rect)
        {
            bool Fits(float size)
            {
                TextLayout.Run(_text, Settings(size, rect.width, rect), out Vector2 m, out bool brokeWord);
                return !brokeWord && m.y <= rect.height + 0.01f && (_enableWordWrapping || m.x <= rect.width + 0.01f);
            }

            float lo = Mathf.Min(_fontSizeMin, _fontSizeMax), hi = _fontSizeMax;
            if (Fits(hi)) return hi;
            if (!Fits(lo)) return lo;
            for (int i = 0; i < 12 && hi - lo > 0.05f; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Fits(mid)) lo = mid; else hi = mid;
            }
            return lo;
        }

        private static Bounds VisibleBounds(TMP_TextInfo info)
        {
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible) continue;
                min = Vector2.Min(min, new Vector2(c.bottomLeft.x, c.descender));
                max = Vector2.Max(max, new Vector2(c.topRight.x, c.ascender));
            }
            if (min.x > max.x) return default;
            Vector2 center = (min + max) / 2f;
            return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(max.x - min.x, max.y - min.y, 0f));
        }
    }
}
