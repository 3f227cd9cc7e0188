// Stand-in for Unity's auto layout: ILayoutElement, LayoutElement, Horizontal/VerticalLayoutGroup, ContentSizeFitter, AspectRatioFitter and LayoutRebuilder, laying out RectTransforms for real. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sizes a component reports to layout; a negative value means "no opinion".</summary>
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    /// <summary>Overrides the sizes of the other layout elements on its object (priority 1), or leaves it out of layout.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        /// <summary>
        /// Unity's LayoutElement lets layoutPriority be set, with 1 as the default. In this stub it
        /// is fixed at 1, so a LayoutElement always outranks the priority-0 elements on the same
        /// object, such as Image and LayoutGroup.
        /// </summary>
        public int layoutPriority => 1;
    }

    /// <summary>Arranges the active, non-ignored child RectTransforms; its own sizes come from theirs.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        /// <summary>
        /// Unity's layout group returns totals that were stored by its last CalculateLayoutInput
        /// pass. This stub recalculates them from the current children on every read, so the values
        /// are never stale, but each read walks all the children.
        /// </summary>
        public float minWidth => Calc(0).x;
        public float preferredWidth => Calc(0).y;
        public float flexibleWidth => Calc(0).z;
        public float minHeight => Calc(1).x;
        public float preferredHeight => Calc(1).y;
        public float flexibleHeight => Calc(1).z;
        public int layoutPriority => 0;

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.Controllers.Add(this);
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.Controllers.Remove(this);
            base.OnDisable();
        }

        /// <summary>(min, preferred, flexible) of the group along an axis.</summary>
        internal abstract Vector3 Calc(int axis);

        /// <summary>Sets the children's positions (and sizes when controlled) along an axis.</summary>
        internal abstract void SetLayout(int axis);

        internal RectTransform Rect => transform as RectTransform;

        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            Transform t = transform;
            for (int i = 0; i < t.childCount; i++)
            {
                if (!(t.GetChild(i) is RectTransform child) || !child.gameObject.activeInHierarchy) continue;
                var le = child.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout) continue;
                list.Add(child);
            }
            return list;
        }

        internal float Alignment(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;

        internal float PaddingTotal(int axis) => axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;

        /// <summary>Start of the children's block, given the space they need, aligned inside the padding.</summary>
        internal float StartOffset(int axis, float requiredWithoutPadding)
        {
            float surplus = LayoutUtility.Axis(Rect.rect.size, axis) - (requiredWithoutPadding + PaddingTotal(axis));
            return (axis == 0 ? padding.left : padding.top) + surplus * Alignment(axis);
        }

        /// <summary>Places a child at an inset from the parent's left (x) or top (y) edge, as SetInsetAndSizeFromParentEdge does.</summary>
        internal static void SetChildAlongAxis(RectTransform child, int axis, float pos, float size)
        {
            Vector2 min = child.anchorMin, max = child.anchorMax, sd = child.sizeDelta, ap = child.anchoredPosition;
            if (axis == 0)
            {
                min.x = 0f; max.x = 0f; sd.x = size;
                ap.x = pos + size * child.pivot.x;
            }
            else
            {
                min.y = 1f; max.y = 1f; sd.y = size;
                ap.y = -pos - size * (1f - child.pivot.y);
            }
            child.anchorMin = min;
            child.anchorMax = max;
            child.sizeDelta = sd;
            child.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract bool IsVertical { get; }

        private bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        private bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        private void ChildSizes(RectTransform child, int axis, out float min, out float preferred, out float flexible)
        {
            if (Control(axis))
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            else
            {
                min = LayoutUtility.Axis(child.sizeDelta, axis);
                preferred = min;
                flexible = 0f;
            }
            if (Expand(axis)) flexible = Mathf.Max(flexible, 1f);
        }

        internal override Vector3 Calc(int axis)
        {
            float pad = PaddingTotal(axis);
            float totalMin = pad, totalPreferred = pad, totalFlexible = 0f;
            bool across = IsVertical ^ (axis == 1);
            List<RectTransform> children = Children();
            foreach (RectTransform child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                if (across)
                {
                    totalMin = Mathf.Max(min + pad, totalMin);
                    totalPreferred = Mathf.Max(preferred + pad, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + spacing;
                    totalPreferred += preferred + spacing;
                    totalFlexible += flexible;
                }
            }
            if (!across && children.Count > 0)
            {
                totalMin -= spacing;
                totalPreferred -= spacing;
            }
            return new Vector3(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible);
        }

        internal override void SetLayout(int axis)
        {
            float size = LayoutUtility.Axis(Rect.rect.size, axis);
            bool across = IsVertical ^ (axis == 1);
            List<RectTransform> children = Children();
            if (across)
            {
                float inner = size - PaddingTotal(axis);
                foreach (RectTransform child in children)
                {
                    ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                    float space = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = StartOffset(axis, space);
                    if (Control(axis)) SetChildAlongAxis(child, axis, start, space);
                    else
                    {
                        float own = LayoutUtility.Axis(child.sizeDelta, axis);
                        SetChildAlongAxis(child, axis, start + (space - own) * Alignment(axis), own);
                    }
                }
                return;
            }

            Vector3 totals = Calc(axis);
            float pos = axis == 0 ? padding.left : padding.top;
            float flexMultiplier = 0f;
            float surplus = size - totals.y;
            if (surplus > 0f)
            {
                if (totals.z == 0f) pos = StartOffset(axis, totals.y - PaddingTotal(axis));
                else flexMultiplier = surplus / totals.z;
            }
            float lerp = totals.x != totals.y ? Mathf.Clamp01((size - totals.x) / (totals.y - totals.x)) : 0f;

            foreach (RectTransform child in children)
            {
                ChildSizes(child, axis, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * flexMultiplier;
                if (Control(axis)) SetChildAlongAxis(child, axis, pos, childSize);
                else
                {
                    float own = LayoutUtility.Axis(child.sizeDelta, axis);
                    SetChildAlongAxis(child, axis, pos + (childSize - own) * Alignment(axis), own);
                }
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => false;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override bool IsVertical => true;
    }

    /// <summary>Sizes its own RectTransform to the min or preferred size of the layout elements on it.</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2,
        }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.Controllers.Add(this);
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.Controllers.Remove(this);
            base.OnDisable();
        }

        internal void SetLayout(int axis)
        {
            FitMode fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained || !(transform is RectTransform rt)) return;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            LayoutUtility.SetSizeWithCurrentAnchors(rt, axis, size);
        }
    }

    /// <summary>Keeps its RectTransform at an aspect ratio, from its own width/height or fitted to its parent.</summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None = 0,
            WidthControlsHeight = 1,
            HeightControlsWidth = 2,
            FitInParent = 3,
            EnvelopeParent = 4,
        }

        private AspectMode _aspectMode = AspectMode.None;
        private float _aspectRatio = 1f;

        public AspectMode aspectMode { get => _aspectMode; set { _aspectMode = value; UpdateRect(); } }
        public float aspectRatio { get => _aspectRatio; set { _aspectRatio = value; UpdateRect(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            LayoutRebuilder.Controllers.Add(this);
            UpdateRect();
        }

        protected override void OnDisable()
        {
            LayoutRebuilder.Controllers.Remove(this);
            base.OnDisable();
        }

        internal void UpdateRect()
        {
            if (!isActiveAndEnabled || !(transform is RectTransform rt) || _aspectRatio <= 0f) return;
            switch (_aspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    LayoutUtility.SetSizeWithCurrentAnchors(rt, 1, rt.rect.width / _aspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    LayoutUtility.SetSizeWithCurrentAnchors(rt, 0, rt.rect.height * _aspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                {
                    Vector2 parent = rt.parent is RectTransform p ? p.rect.size : Vector2.zero;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    // Fit: the axis where the parent is relatively longer is shortened; envelope: lengthened.
                    var sd = Vector2.zero;
                    if ((parent.y * _aspectRatio < parent.x) ^ (_aspectMode == AspectMode.FitInParent)) sd.y = parent.x / _aspectRatio - parent.y;
                    else sd.x = parent.y * _aspectRatio - parent.x;
                    rt.sizeDelta = sd;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Runs layout: the horizontal pass over the whole tree, then the vertical one (so heights
    /// that depend on widths, like wrapped text, see the final widths). On each object the
    /// fitters run before the layout group, then its children follow; children are visited only
    /// below objects that have layout controllers, as in Unity.
    /// </summary>
    public static class LayoutRebuilder
    {
        /// <summary>Enabled layout groups and fitters; every frame the roots among them are rebuilt.</summary>
        internal static readonly HashSet<UIBehaviour> Controllers = new HashSet<UIBehaviour>();

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Apply(layoutRoot, 0);
            Apply(layoutRoot, 1);
        }

        /// <summary>Rebuilds every layout root (a controller whose parent has no layout group), outermost first.</summary>
        internal static void RebuildAllRoots()
        {
            Controllers.RemoveWhere(c => c == null);
            var roots = new List<RectTransform>();
            foreach (UIBehaviour c in Controllers)
            {
                if (!c.isActiveAndEnabled || !(c.transform is RectTransform root)) continue;
                while (root.parent is RectTransform p && HasGroup(p)) root = p;
                if (!roots.Contains(root)) roots.Add(root);
            }
            roots.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
            foreach (RectTransform root in roots) ForceRebuildLayoutImmediate(root);
        }

        private static bool HasGroup(Transform t)
        {
            var g = t.GetComponent<LayoutGroup>();
            return g != null && g.isActiveAndEnabled;
        }

        private static int Depth(Transform t)
        {
            int d = 0;
            for (; t.parent != null; t = t.parent) d++;
            return d;
        }

        private static void Apply(RectTransform rt, int axis)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy) return;
            bool controlled = false;
            // Only ContentSizeFitter, AspectRatioFitter and LayoutGroup components are run here.
            // Unity runs every enabled ILayoutController, including custom ones. Unity also runs a
            // bottom-up CalculateLayoutInput pass before setting each axis, and this stub has no
            // such pass.
            foreach (Component c in rt.GetComponents<Component>())
            {
                if (c is ContentSizeFitter f && f.isActiveAndEnabled) { f.SetLayout(axis); controlled = true; }
                else if (c is AspectRatioFitter a && a.isActiveAndEnabled) { a.UpdateRect(); controlled = true; }
            }
            foreach (Component c in rt.GetComponents<Component>())
            {
                if (c is LayoutGroup g && g.isActiveAndEnabled) { g.SetLayout(axis); controlled = true; }
            }
            if (!controlled) return;
            for (int i = 0; i < rt.childCount; i++) Apply(rt.GetChild(i) as RectTransform, axis);
        }
    }

    /// <summary>Reads the min/preferred/flexible size of a RectTransform from its layout elements, as Unity's LayoutUtility.</summary>
    internal static class LayoutUtility
    {
        internal static float Axis(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        internal static float GetMinSize(RectTransform rt, int axis) =>
            Property(rt, axis == 0 ? (Func<ILayoutElement, float>)(e => e.minWidth) : e => e.minHeight);

        internal static float GetPreferredSize(RectTransform rt, int axis) =>
            Mathf.Max(GetMinSize(rt, axis), Property(rt, axis == 0 ? (Func<ILayoutElement, float>)(e => e.preferredWidth) : e => e.preferredHeight));

        internal static float GetFlexibleSize(RectTransform rt, int axis) =>
            Property(rt, axis == 0 ? (Func<ILayoutElement, float>)(e => e.flexibleWidth) : e => e.flexibleHeight);

        /// <summary>The value of the highest-priority element that has one (>= 0); among equals the largest.</summary>
        private static float Property(RectTransform rt, Func<ILayoutElement, float> get)
        {
            float result = 0f;
            int best = int.MinValue;
            foreach (Component c in rt.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                int priority = e.layoutPriority;
                if (priority < best) continue;
                float v = get(e);
                if (v < 0f) continue;
                if (priority > best)
                {
                    result = v;
                    best = priority;
                }
                else if (v > result)
                {
                    result = v;
                }
            }
            return result;
        }

        /// <summary>Sets the size along an axis keeping the anchors, as RectTransform.SetSizeWithCurrentAnchors.</summary>
        internal static void SetSizeWithCurrentAnchors(RectTransform rt, int axis, float size)
        {
            Vector2 parent = rt.parent is RectTransform p ? p.rect.size : Vector2.zero;
            Vector2 sd = rt.sizeDelta;
            if (axis == 0) sd.x = size - parent.x * (rt.anchorMax.x - rt.anchorMin.x);
            else sd.y = size - parent.y * (rt.anchorMax.y - rt.anchorMin.y);
            rt.sizeDelta = sd;
        }
    }
}
