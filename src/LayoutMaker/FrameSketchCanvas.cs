using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Data.Undo;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.LayoutMaker
{
    /// <summary>
    /// The drawing pad of one frame: a 1920×1080 texture over the page preview holding the
    /// frame's quad (FrameData.quad, "x,y ×4 in 0..1 with y up, then RRGGBB") filled in its
    /// colour, under any other marks the stencil PNG already carried. It is saved as the frame's
    /// stencil, the PNG the PSD and theater exporters pick up, and its pixels are what the
    /// sketch undo stack keeps.
    /// </summary>
    public class FrameSketchCanvas : MonoBehaviour, ICanvasRaycastFilter
    {
        public const int WIDTH = 1920;
        public const int HEIGHT = 1080;
        private const string SKETCH_SUFFIX = "_sketch";

        /// <summary>
        /// The quad each PNG this session produced was painted from, keyed by frame and PNG hash,
        /// so restoring a PNG (undo) also puts its quad back instead of leaving the old fill as
        /// loose marks beside the current one.
        /// </summary>
        private static readonly Dictionary<string, string> _quadByPng = new Dictionary<string, string>();

        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        private string _frameId;
        private RawImage _image;
        private Texture2D _texture;
        private Color32[] _pixels;
        /// <summary>Marks that are not the quad's fill (from a loaded PNG); null when there are none.</summary>
        private Color32[] _ink;
        /// <summary>The quad string the pixels were last painted from; null before the first paint.</summary>
        private string _paintedQuad;
        private bool _dirty;
        /// <summary>True when the stencil stood on disk but couldn't be read; SaveToDisk then leaves it.</summary>
        private bool _unread;
        /// <summary>True once this mouse press has pushed its undo checkpoint, so a drag is one undo step.</summary>
        private bool _checkpointTaken;

        public string FrameId => _frameId;

        /// <summary>True when the pixels differ from the stencil on disk.</summary>
        public bool IsDirty => _dirty || CurrentQuad() != _paintedQuad;

        #region Create

        /// <summary>
        /// Builds the canvas over <paramref name="viewport"/> for a frame, loading its stencil PNG
        /// when one exists, and registers it as the frame's live canvas.
        /// </summary>
        public static FrameSketchCanvas Create(RectTransform viewport, string frameId)
        {
            var go = new GameObject("Sketch_" + frameId);
            go.transform.SetParent(viewport, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var canvas = go.AddComponent<FrameSketchCanvas>();
            canvas._frameId = frameId;
            canvas._texture = new Texture2D(WIDTH, HEIGHT, TextureFormat.RGBA32, false) { name = "Sketch_" + frameId };
            canvas._pixels = new Color32[WIDTH * HEIGHT];
            canvas._image = go.AddComponent<RawImage>();
            canvas._image.texture = canvas._texture;
            canvas._image.color = Palette.TrueWhite;
            // Display-only until the frame is the selected one.
            canvas._image.raycastTarget = false;
            canvas.LoadFromDisk();
            FrameSketchCanvasRegistry.Register(frameId, canvas);
            return canvas;
        }

        private void LoadFromDisk()
        {
            string path = GetSketchPath(_frameId);
            byte[] onDisk = null;
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) onDisk = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FrameSketchCanvas] Couldn't read sketch for {_frameId}: {ex.Message}");
                _unread = true;
            }

            if (onDisk == null)
            {
                Paint();
                // A quad with no stencil yet still needs its file, so the exporters find one.
                _dirty = HasAnyPixel(_pixels);
                return;
            }

            Color32[] loaded = Decode(onDisk);
            _ink = loaded != null ? InkOf(loaded, LookUpQuad(onDisk) ?? CurrentQuad()) : null;
            Paint();
            // The file was painted from an older quad when the fresh paint differs from it.
            _dirty = loaded == null || !SamePixels(loaded, _pixels);
        }

        private void Update()
        {
            // A press ends: the next edit starts a new undo step.
            if (!UnityEngine.Input.GetMouseButton(0)) _checkpointTaken = false;
        }

        private void LateUpdate()
        {
            // The quad can change from outside (a story undo, the quad drag rewriting its start),
            // so the pixels follow the bank rather than each caller.
            EnsurePainted();
        }

        private void OnDestroy()
        {
            FrameSketchCanvasRegistry.Unregister(_frameId, this);
            if (_texture != null) Destroy(_texture);
        }

        #endregion

        #region Quad edits

        /// <summary>
        /// Moves the quad by (dx, dy) in page units, held so no corner leaves the page further
        /// than it already is. Returns the offset actually applied.
        /// </summary>
        public Vector2 TranslateQuad(float dx, float dy)
        {
            FrameData data = FrameOf(_frameId);
            if (data == null || !TryParseQuad(data.quad, out Vector2[] pts, out string origin)) return Vector2.zero;

            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (Vector2 p in pts)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            // The limits always include 0, so a quad already hanging off an edge can still move
            // back in, just not further out.
            dx = Mathf.Clamp(dx, Mathf.Min(-minX, 0f), Mathf.Max(1f - maxX, 0f));
            dy = Mathf.Clamp(dy, Mathf.Min(-minY, 0f), Mathf.Max(1f - maxY, 0f));

            CheckpointBeforeEdit("move a picture");
            for (int i = 0; i < pts.Length; i++) pts[i] += new Vector2(dx, dy);
            WriteQuad(data, pts, origin);
            return new Vector2(dx, dy);
        }

        /// <summary>Replaces the quad's corners, keeping its colour.</summary>
        public void SetQuadCorners(Vector2[] corners)
        {
            FrameData data = FrameOf(_frameId);
            if (data == null || corners == null || corners.Length != 4) return;
            string origin = TryParseQuad(data.quad, out _, out string o) ? o : DefaultColorHex();
            CheckpointBeforeEdit("reshape a picture");
            WriteQuad(data, corners, origin);
        }

        /// <summary>Gives the quad a new colour ("RRGGBB"), keeping its corners.</summary>
        public void RecolorQuad(string hex)
        {
            FrameData data = FrameOf(_frameId);
            if (data == null || string.IsNullOrEmpty(hex)) return;
            if (!TryParseQuad(data.quad, out Vector2[] pts, out string origin)) return;
            if (string.Equals(origin, hex, StringComparison.OrdinalIgnoreCase)) return;
            CheckpointBeforeEdit("recolour a picture");
            WriteQuad(data, pts, hex);
        }

        /// <summary>True when the screen point lies inside the frame's quad.</summary>
        public bool QuadContains(Vector2 screenPoint, Camera eventCamera)
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || !TryParseQuad(CurrentQuad(), out Vector2[] pts, out _)) return false;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, eventCamera, out Vector2 local))
                return false;
            Rect r = rt.rect;
            if (r.width <= 0f || r.height <= 0f) return false;
            return PointInQuad(new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height), pts);
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => QuadContains(sp, eventCamera);

        /// <summary>Only the selected frame's canvas catches the pointer, and only inside its quad.</summary>
        public void SetInteractive(bool interactive)
        {
            if (_image != null) _image.raycastTarget = interactive;
        }

        /// <summary>True when an artist's drawing replaces this frame's sketch.</summary>
        public bool HasArtOverride()
        {
            return BankManager.Instance != null && BankManager.Instance.HasArtOverride(ArtKeyFor(_frameId));
        }

        private void CheckpointBeforeEdit(string description)
        {
            if (_checkpointTaken) return;
            UndoSystem undo = UndoSystem.Instance;
            if (undo == null || undo.IsRestoring) return;
            undo.CheckpointSketch(_frameId, GetPngBytes(), description);
            // A click (a swatch, a double-click squaring) is over by the time it acts, so only a
            // held press folds its later edits into this step.
            _checkpointTaken = UnityEngine.Input.GetMouseButton(0);
        }

        private static void WriteQuad(FrameData data, Vector2[] pts, string origin)
        {
            data.quad = FormatQuad(pts, origin);
            // Marked dirty so the bank saves the new quad; the pixels follow in LateUpdate.
            BankManager.Instance?.Frames?.MarkDirty();
        }

        #endregion

        #region Pixels

        /// <summary>The sketch as PNG bytes, as they would be saved.</summary>
        public byte[] GetPngBytes()
        {
            EnsurePainted();
            byte[] png = _texture.EncodeToPNG();
            RememberQuad(png, _paintedQuad);
            return png;
        }

        /// <summary>
        /// Shows the sketch held in <paramref name="png"/> (an undo step). A PNG this session made
        /// brings its quad back too; empty bytes mean there was no sketch.
        /// </summary>
        public void RestoreFromPng(byte[] png)
        {
            Color32[] loaded = png != null && png.Length > 0 ? Decode(png) : null;
            if (png != null && png.Length > 0 && loaded == null)
            {
                Debug.LogWarning($"[FrameSketchCanvas] Couldn't decode the sketch for {_frameId}; left as it is");
                return;
            }

            string quad = png != null ? LookUpQuad(png) : null;
            FrameData data = FrameOf(_frameId);
            if (quad != null && data != null && data.quad != quad)
            {
                data.quad = quad;
                BankManager.Instance?.Frames?.MarkDirty();
            }
            _ink = loaded != null ? InkOf(loaded, CurrentQuad()) : null;
            Paint();
            // The file on disk still holds the undone state until the next save.
            _dirty = true;
        }

        /// <summary>Writes the sketch to its stencil path.</summary>
        public void SaveToDisk()
        {
            string path = GetSketchPath(_frameId);
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogWarning($"[FrameSketchCanvas] No sketch path for {_frameId}; not saved");
                return;
            }
            if (_unread)
            {
                Debug.LogWarning($"[FrameSketchCanvas] Sketch for {_frameId} couldn't be read; not written over");
                return;
            }
            try
            {
                byte[] png = GetPngBytes();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, png);
                _dirty = false;
                Debug.Log($"[FrameSketchCanvas] Saved {_frameId} to {path}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[FrameSketchCanvas] Failed to save sketch for {_frameId}: {ex.Message}");
            }
        }

        private void EnsurePainted()
        {
            string quad = CurrentQuad();
            if (quad == _paintedQuad) return;
            Paint();
            _dirty = true;
        }

        /// <summary>Repaints the texture: the quad's fill, then the loose marks over it.</summary>
        private void Paint()
        {
            string quad = CurrentQuad();
            if (_ink != null) Array.Copy(_ink, _pixels, _pixels.Length);
            else Array.Clear(_pixels, 0, _pixels.Length);

            if (TryQuadFill(quad, out Vector2[] pts, out Color32 fill))
            {
                ForEachPixelIn(pts, i =>
                {
                    // Marks stay on top of the fill; only see-through pixels take its colour.
                    if (_ink == null || _ink[i].a == 0) _pixels[i] = fill;
                });
            }
            _texture.SetPixels32(_pixels);
            _texture.Apply();
            _paintedQuad = quad;
        }

        /// <summary>
        /// The loose marks of a painted sketch: its pixels with the quad's fill taken out. A mark
        /// in exactly the fill colour inside the quad is taken out too, which shows no difference.
        /// </summary>
        private static Color32[] InkOf(Color32[] painted, string quad)
        {
            var ink = (Color32[])painted.Clone();
            if (TryQuadFill(quad, out Vector2[] pts, out Color32 fill))
            {
                ForEachPixelIn(pts, i =>
                {
                    Color32 c = ink[i];
                    if (c.r == fill.r && c.g == fill.g && c.b == fill.b && c.a == fill.a) ink[i] = Clear;
                });
            }
            return HasAnyPixel(ink) ? ink : null;
        }

        /// <summary>Calls <paramref name="visit"/> with the index of every pixel whose centre is in the quad.</summary>
        private static void ForEachPixelIn(Vector2[] quad, Action<int> visit)
        {
            float minX = 1f, maxX = 0f, minY = 1f, maxY = 0f;
            foreach (Vector2 p in quad)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            int x0 = Mathf.Max(0, Mathf.FloorToInt(minX * WIDTH)), x1 = Mathf.Min(WIDTH - 1, Mathf.CeilToInt(maxX * WIDTH));
            int y0 = Mathf.Max(0, Mathf.FloorToInt(minY * HEIGHT)), y1 = Mathf.Min(HEIGHT - 1, Mathf.CeilToInt(maxY * HEIGHT));
            // Texture rows run bottom-up, the same way as the quad's y, so no flip is needed.
            for (int y = y0; y <= y1; y++)
            {
                float v = (y + 0.5f) / HEIGHT;
                for (int x = x0; x <= x1; x++)
                {
                    if (PointInQuad(new Vector2((x + 0.5f) / WIDTH, v), quad)) visit(y * WIDTH + x);
                }
            }
        }

        /// <summary>Decodes a PNG to WIDTH×HEIGHT pixels (nearest-neighbour when its size differs); null when it can't.</summary>
        private static Color32[] Decode(byte[] png)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!tex.LoadImage(png)) return null;
                Color32[] src = tex.GetPixels32();
                if (tex.width == WIDTH && tex.height == HEIGHT) return src;
                var dst = new Color32[WIDTH * HEIGHT];
                for (int y = 0; y < HEIGHT; y++)
                {
                    int sy = y * tex.height / HEIGHT;
                    for (int x = 0; x < WIDTH; x++)
                        dst[y * WIDTH + x] = src[sy * tex.width + x * tex.width / WIDTH];
                }
                return dst;
            }
            finally
            {
                Destroy(tex);
            }
        }

        private static bool HasAnyPixel(Color32[] pixels)
        {
            foreach (Color32 c in pixels)
                if (c.a != 0) return true;
            return false;
        }

        private static bool SamePixels(Color32[] a, Color32[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b || a[i].a != b[i].a) return false;
            }
            return true;
        }

        private void RememberQuad(byte[] png, string quad)
        {
            if (quad == null) return;
            _quadByPng[QuadKey(_frameId, png)] = quad;
        }

        private string LookUpQuad(byte[] png)
        {
            return _quadByPng.TryGetValue(QuadKey(_frameId, png), out string quad) ? quad : null;
        }

        private static string QuadKey(string frameId, byte[] png)
        {
            using (var sha = SHA256.Create())
                return frameId + "|" + Convert.ToBase64String(sha.ComputeHash(png));
        }

        #endregion

        #region Quad strings

        /// <summary>
        /// Reads "x,y,x,y,x,y,x,y,origin": four corners in page units and the ninth field (the
        /// colour) as <paramref name="origin"/>. False when a field is missing or not a number.
        /// </summary>
        public static bool TryParseQuad(string s, out Vector2[] pts, out string origin)
        {
            pts = null;
            origin = null;
            if (string.IsNullOrEmpty(s)) return false;
            string[] f = s.Split(',');
            if (f.Length < 9) return false;
            var corners = new Vector2[4];
            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(f[i * 2], NumberStyles.Float, inv, out float x)) return false;
                if (!float.TryParse(f[i * 2 + 1], NumberStyles.Float, inv, out float y)) return false;
                corners[i] = new Vector2(x, y);
            }
            pts = corners;
            origin = f[8].Trim();
            return true;
        }

        /// <summary>The quad string in the form the bank keeps (six decimals at most, invariant).</summary>
        public static string FormatQuad(Vector2[] pts, string origin)
        {
            var sb = new StringBuilder(96);
            CultureInfo inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < pts.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(pts[i].x.ToString("0.######", inv)).Append(',').Append(pts[i].y.ToString("0.######", inv));
            }
            return sb.Append(',').Append(origin).ToString();
        }

        private static bool TryQuadFill(string quad, out Vector2[] pts, out Color32 fill)
        {
            fill = Clear;
            if (!TryParseQuad(quad, out pts, out string hex)) return false;
            if (!ColorUtility.TryParseHtmlString("#" + hex, out Color c)) return false;
            fill = c;
            // The stencil is a solid shape; a see-through colour code still fills fully.
            fill.a = 255;
            return true;
        }

        private static bool PointInQuad(Vector2 p, Vector2[] q)
        {
            // Fanned from corner 0, so any winding works; points on an edge count as inside.
            for (int i = 1; i + 1 < q.Length; i++)
                if (PointInTri(p, q[0], q[i], q[i + 1])) return true;
            return false;
        }

        private static bool PointInTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float den = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            if (Mathf.Abs(den) < 1e-9f) return false;
            float u = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / den;
            float v = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / den;
            return u >= 0f && v >= 0f && 1f - u - v >= 0f;
        }

        private string CurrentQuad() => FrameOf(_frameId)?.quad ?? "";

        private static FrameData FrameOf(string frameId) =>
            string.IsNullOrEmpty(frameId) ? null : BankManager.Instance?.Frames?.Get(frameId);

        private static string DefaultColorHex()
        {
            Color c = LayoutMakerToolbar.Instance != null ? LayoutMakerToolbar.Instance.SelectedColor : Palette.Brush.All[0].Item2;
            return ColorUtility.ToHtmlStringRGB(c);
        }

        #endregion

        #region Names and paths

        /// <summary>The art key of a frame: its stencil name, or "&lt;id&gt;_sketch" when it has none.</summary>
        public static string ArtKeyFor(string elementId)
        {
            string stencil = StoryRegistry.Instance?.GetElement(elementId)?.stencilName;
            return !string.IsNullOrEmpty(stencil) ? stencil : elementId + SKETCH_SUFFIX;
        }

        /// <summary>
        /// Where a frame's sketch lives: Assets/images/stencils/&lt;chapter&gt;/&lt;art key&gt;.png, the
        /// folder the PSD exporter reads (chapter ch_1 when the frame has none). Null when there
        /// is no project or the name would lead outside the stencils folder.
        /// </summary>
        public static string GetSketchPath(string frameId)
        {
            BankManager bm = BankManager.Instance;
            if (bm == null || string.IsNullOrEmpty(bm.AssetsPath) || string.IsNullOrEmpty(frameId)) return null;
            string chapter = FrameOf(frameId)?.chapter;
            if (string.IsNullOrEmpty(chapter)) chapter = "ch_1";
            string stem = SanitizeStencilName(ArtKeyFor(frameId));
            if (stem.Length == 0) return null;
            string root = Path.Combine(bm.AssetsPath, "images", "stencils");
            return SafePath.Under(root, Path.Combine(chapter, stem + ".png"));
        }

        /// <summary>
        /// A frame name made fit to be a stencil file stem: characters no file name can hold and
        /// the brackets that mark variation tags are dropped, runs of white space become one
        /// space, and the ends lose spaces and dots (Windows refuses a trailing dot).
        /// </summary>
        public static string SanitizeStencilName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string s = VariationFilename.StripIllegal(name);
            var sb = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                if (c == '[' || c == ']') continue;
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    space = true;
                    continue;
                }
                if (space && sb.Length > 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString().Trim(' ', '.');
        }

        /// <summary>
        /// <paramref name="name"/>, or "name (2)", "name (3)"… when another frame already has a
        /// stencil name that would land on the same file (compared the loose way file names are).
        /// </summary>
        public static string EnsureUniqueStencilName(string name, string elementId)
        {
            StoryRegistry reg = StoryRegistry.Instance;
            if (reg == null || string.IsNullOrEmpty(name)) return name;
            var taken = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element e in reg.GetAllElements())
            {
                if (e == null || e.id == elementId || e.elementType != ElementType.Frame) continue;
                if (!string.IsNullOrEmpty(e.stencilName)) taken.Add(VariationFilename.Normalize(e.stencilName));
            }
            if (!taken.Contains(VariationFilename.Normalize(name))) return name;
            for (int i = 2; i < 1000; i++)
            {
                string next = name + " (" + i + ")";
                if (!taken.Contains(VariationFilename.Normalize(next))) return next;
            }
            // Every number up to 999 is taken: the name is returned as it came.
            return name;
        }

        #endregion
    }
}
