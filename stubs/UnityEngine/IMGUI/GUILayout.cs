// Stand-in for Unity's GUILayout, GUILayoutOption and GUILayoutUtility: automatic IMGUI layout with real rects. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        /// <summary>
        /// This only reserves a rect in the layout. Unity's Label also draws the text, which this
        /// stub never does.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.AddLeaf(new GUIContent(text), style, 0f, 0f, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.DoButton(GUILayoutUtility.AddLeaf(new GUIContent(text), style, 0f, 0f, options));
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect rect = GUILayoutUtility.AddLeaf(new GUIContent(text ?? ""), style, 0f, 0f, options);
            // Editing only happens at the end of the text, by typing and backspace. Unity's cursor
            // movement, selection and clipboard keys do nothing here.
            return GUI.DoTextField(rect, text, maxLength);
        }

        public static void Space(float pixels) => GUILayoutUtility.AddSpace(pixels, false);
        public static void FlexibleSpace() => GUILayoutUtility.AddSpace(0f, true);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        /// <summary>Lays its contents out in its own vertical flow inside the rect, inset by the style's padding.</summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) => GUILayoutUtility.BeginArea(screenRect, style);
        public static void EndArea() => GUILayoutUtility.EndArea();

        /// <summary>A vertical group shown through a clipped view; returns the position clamped to the content.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            GUILayoutUtility.BeginScrollView(scrollPosition, options);

        public static void EndScrollView() => GUILayoutUtility.EndGroup();
    }

    /// <summary>
    /// Each pass records the layout calls as a tree and, when its area ends, computes the rects
    /// (widths first, then heights, so wrapped text knows its width). A call gets its rect from the
    /// previous pass's tree at the same position, as Unity's Layout pass feeds the passes after it;
    /// a call with no match (first pass, or the layout changed) gets (0, 0, 1, 1), as in Layout.
    /// </summary>
    public static class GUILayoutUtility
    {
        private enum NodeKind { Leaf, Space, Flexible, Group }

        private sealed class Node
        {
            public NodeKind kind;
            public bool vertical;
            public bool scroll;
            public GUIStyle style = GUIStyle.none;
            public GUIContent content;
            public float reqW, reqH, space;
            public float fixedW = -1f, fixedH = -1f;
            public bool stretchW, stretchH, explicitStretchH;
            public List<Node> children;
            public float prefW, prefH, contentH;
            public Rect rect;

            public RectOffset Margin => kind == NodeKind.Leaf ? style.margin : Zero;
            public RectOffset Padding => kind == NodeKind.Group && !scroll ? style.padding : Zero;
        }

        private sealed class Scope
        {
            public int index;
            public Node root;
            public bool isArea;
            public readonly List<Node> nodes = new List<Node>();
            public readonly List<Node> open = new List<Node>();
            public List<Node> previous;
        }

        private static readonly RectOffset Zero = new RectOffset();
        private static readonly List<Scope> s_scopes = new List<Scope>();
        private static readonly Dictionary<int, List<Node>> s_computed = new Dictionary<int, List<Node>>();
        private static int s_scopeCount;
        private static Rect s_lastRect = new Rect(0f, 0f, 1f, 1f);

        /// <summary>
        /// On a Layout pass this usually returns the real rect from the previous pass. Unity
        /// returns (0, 0, 1, 1) from GetLastRect during every Layout event.
        /// </summary>
        public static Rect GetLastRect() => s_lastRect;

        /// <summary>A rect of at least the given size in the current flow; it stretches across like Unity's.</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            AddLeaf(null, GUIStyle.none, width, height, options);

        // ---- recording -------------------------------------------------------------------

        internal static Rect AddLeaf(GUIContent content, GUIStyle style, float width, float height, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            var node = new Node
            {
                kind = NodeKind.Leaf,
                style = style,
                content = content,
                reqW = width,
                reqH = height,
                stretchW = style.stretchWidth,
                stretchH = style.stretchHeight,
            };
            ApplyOptions(node, options);
            return s_lastRect = Add(node).rect;
        }

        internal static void AddSpace(float pixels, bool flexible)
        {
            Scope scope = Current();
            bool vertical = scope.open[scope.open.Count - 1].vertical;
            var node = new Node { kind = flexible ? NodeKind.Flexible : NodeKind.Space, space = pixels };
            if (flexible)
            {
                node.stretchW = !vertical;
                node.stretchH = vertical;
            }
            Add(node);
        }

        internal static void BeginGroup(bool vertical, GUILayoutOption[] options)
        {
            var node = new Node { kind = NodeKind.Group, vertical = vertical, stretchW = true, children = new List<Node>() };
            ApplyOptions(node, options);
            Add(node);
            Current().open.Add(node);
        }

        internal static Vector2 BeginScrollView(Vector2 scrollPosition, GUILayoutOption[] options)
        {
            var node = new Node
            {
                kind = NodeKind.Group,
                vertical = true,
                scroll = true,
                stretchW = true,
                stretchH = true,
                explicitStretchH = true,
                children = new List<Node>(),
            };
            ApplyOptions(node, options);
            Node laidOut = Add(node);
            // No scrollbars are laid out or drawn, unlike Unity's scroll view, so the view keeps
            // its full width.
            Rect view = laidOut.rect;
            scrollPosition = GUI.DoScrollWheel(view, scrollPosition);
            // Only vertical scrolling: content is laid out to the view's width.
            float maxY = laidOut == node ? float.MaxValue : Math.Max(0f, laidOut.contentH - view.height);
            scrollPosition = new Vector2(0f, Mathf.Clamp(scrollPosition.y, 0f, maxY));
            Current().open.Add(node);
            GUI.PushClip(view, scrollPosition);
            return scrollPosition;
        }

        internal static void EndGroup()
        {
            Scope scope = s_scopes.Count > 0 ? s_scopes[s_scopes.Count - 1] : null;
            // The root is never closed here: an unmatched End is ignored, as Unity only logs it.
            if (scope == null || scope.open.Count < 2) return;
            Node node = scope.open[scope.open.Count - 1];
            scope.open.RemoveAt(scope.open.Count - 1);
            // A group stretches along with anything stretchy inside it (a FlexibleSpace, say).
            if (!node.explicitStretchH) node.stretchH = node.children.Exists(c => c.stretchH);
            int at = scope.nodes.IndexOf(node);
            s_lastRect = Match(scope, at, node)?.rect ?? new Rect(0f, 0f, 1f, 1f);
            if (node.scroll) GUI.PopClip();
        }

        internal static void BeginArea(Rect screenRect, GUIStyle style)
        {
            // The style's padding insets the flow, but nothing draws the style's background, which
            // Unity's BeginArea does.
            OpenScope(new Rect(0f, 0f, screenRect.width, screenRect.height), style ?? GUIStyle.none, true);
            // Inside an area, rects are relative to its corner, as in Unity.
            GUI.PushClip(screenRect, Vector2.zero);
        }

        internal static void EndArea()
        {
            // Closes the innermost area, with any implicit scope or groups left open inside it.
            while (s_scopes.Count > 0)
            {
                Scope scope = s_scopes[s_scopes.Count - 1];
                CloseScope();
                if (scope.isArea)
                {
                    GUI.PopClip();
                    break;
                }
            }
        }

        /// <summary>Called by GUI between passes: finishes whatever layout is still open.</summary>
        internal static void EndPass()
        {
            while (s_scopes.Count > 0) CloseScope();
            s_scopeCount = 0;
        }

        internal static void ResetStatics()
        {
            s_scopes.Clear();
            s_computed.Clear();
            s_scopeCount = 0;
            s_lastRect = new Rect(0f, 0f, 1f, 1f);
        }

        private static void ApplyOptions(Node node, GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width:
                        node.fixedW = o.value;
                        node.stretchW = false;
                        break;
                    case GUILayoutOption.Kind.Height:
                        node.fixedH = o.value;
                        node.stretchH = false;
                        node.explicitStretchH = true;
                        break;
                    case GUILayoutOption.Kind.ExpandWidth:
                        node.stretchW = o.value != 0f;
                        break;
                    case GUILayoutOption.Kind.ExpandHeight:
                        node.stretchH = o.value != 0f;
                        node.explicitStretchH = true;
                        break;
                }
            }
        }

        private static Scope Current()
        {
            // GUILayout used outside any area lays out across the whole screen.
            if (s_scopes.Count == 0)
            {
                Vector2 size = GUI.ScreenSize();
                OpenScope(new Rect(0f, 0f, size.x, size.y), GUIStyle.none, false);
            }
            return s_scopes[s_scopes.Count - 1];
        }

        /// <summary>Records the node and returns the matching node of the last computed layout (or itself).</summary>
        private static Node Add(Node node)
        {
            Scope scope = Current();
            int at = scope.nodes.Count;
            scope.nodes.Add(node);
            scope.open[scope.open.Count - 1].children.Add(node);
            // Matching ignores the event type, so Layout passes also get last pass's real rects.
            // Unity's GetRect returns (0, 0, 1, 1) for every Layout event.
            Node match = Match(scope, at, node);
            if (match != null) return match;
            node.rect = new Rect(0f, 0f, 1f, 1f);
            return node;
        }

        private static Node Match(Scope scope, int at, Node node)
        {
            if (scope.previous == null || at < 0 || at >= scope.previous.Count) return null;
            Node old = scope.previous[at];
            return old.kind == node.kind && old.vertical == node.vertical && old.scroll == node.scroll ? old : null;
        }

        private static void OpenScope(Rect rect, GUIStyle style, bool isArea)
        {
            var root = new Node
            {
                kind = NodeKind.Group,
                vertical = true,
                style = style,
                rect = rect,
                children = new List<Node>(),
            };
            var scope = new Scope { index = s_scopeCount++, root = root, isArea = isArea };
            s_computed.TryGetValue(scope.index, out scope.previous);
            scope.open.Add(root);
            s_scopes.Add(scope);
        }

        private static void CloseScope()
        {
            Scope scope = s_scopes[s_scopes.Count - 1];
            s_scopes.RemoveAt(s_scopes.Count - 1);
            while (scope.open.Count > 1)
            {
                Node node = scope.open[scope.open.Count - 1];
                scope.open.RemoveAt(scope.open.Count - 1);
                if (!node.explicitStretchH) node.stretchH = node.children.Exists(c => c.stretchH);
                if (node.scroll) GUI.PopClip();
            }
            Layout(scope.root);
            s_computed[scope.index] = scope.nodes;
        }

        // ---- computing -------------------------------------------------------------------

        private static void Layout(Node root)
        {
            Rect area = root.rect;
            MeasureWidth(root, true);
            ArrangeWidth(root, area.x, area.width);
            MeasureHeight(root, true);
            ArrangeHeight(root, area.y, area.height);
        }

        // Spacing along a flow: adjacent margins overlap (the larger wins), as in Unity.
        private static float Gaps(List<Node> children, bool vertical)
        {
            float total = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                RectOffset m = children[i].Margin;
                float start = vertical ? m.top : m.left;
                float prevEnd = i == 0 ? 0f : (vertical ? children[i - 1].Margin.bottom : children[i - 1].Margin.right);
                total += i == 0 ? start : Math.Max(prevEnd, start);
            }
            if (children.Count > 0)
            {
                RectOffset last = children[children.Count - 1].Margin;
                total += vertical ? last.bottom : last.right;
            }
            return total;
        }

        private static void MeasureWidth(Node n, bool parentVertical)
        {
            switch (n.kind)
            {
                case NodeKind.Leaf:
                    n.prefW = n.fixedW >= 0f ? n.fixedW : n.content != null ? n.style.CalcSize(n.content).x : n.reqW;
                    break;
                case NodeKind.Space:
                    n.prefW = parentVertical ? 0f : n.space;
                    break;
                case NodeKind.Flexible:
                    n.prefW = 0f;
                    break;
                default:
                    float w = 0f;
                    foreach (Node c in n.children)
                    {
                        MeasureWidth(c, n.vertical);
                        w = n.vertical ? Math.Max(w, c.prefW + c.Margin.horizontal) : w + c.prefW;
                    }
                    if (!n.vertical) w += Gaps(n.children, false);
                    n.prefW = n.fixedW >= 0f ? n.fixedW : w + n.Padding.horizontal;
                    break;
            }
        }

        private static void ArrangeWidth(Node g, float x, float width)
        {
            g.rect.x = x;
            g.rect.width = width;
            if (g.kind != NodeKind.Group) return;
            float innerX = g.scroll ? 0f : x + g.Padding.left;
            float innerW = width - g.Padding.horizontal;
            if (g.vertical)
            {
                foreach (Node c in g.children)
                {
                    RectOffset m = c.Margin;
                    float room = innerW - m.horizontal;
                    float w = c.fixedW >= 0f ? c.fixedW : c.stretchW ? room : Math.Min(c.prefW, room);
                    ArrangeWidth(c, innerX + m.left, Math.Max(0f, w));
                }
                return;
            }
            float used = Gaps(g.children, false);
            int stretchers = 0;
            foreach (Node c in g.children)
            {
                used += c.prefW;
                if (c.stretchW) stretchers++;
            }
            float extra = stretchers > 0 ? Math.Max(0f, innerW - used) / stretchers : 0f;
            float cursor = innerX;
            for (int i = 0; i < g.children.Count; i++)
            {
                Node c = g.children[i];
                float prevEnd = i == 0 ? 0f : g.children[i - 1].Margin.right;
                cursor += i == 0 ? c.Margin.left : Math.Max(prevEnd, c.Margin.left);
                float w = c.prefW + (c.stretchW ? extra : 0f);
                ArrangeWidth(c, cursor, w);
                cursor += w;
            }
        }

        private static void MeasureHeight(Node n, bool parentVertical)
        {
            switch (n.kind)
            {
                case NodeKind.Leaf:
                    if (n.fixedH >= 0f) n.prefH = n.fixedH;
                    else if (n.content == null) n.prefH = n.reqH;
                    else n.prefH = n.style.wordWrap ? n.style.CalcHeight(n.content, n.rect.width) : n.style.CalcSize(n.content).y;
                    break;
                case NodeKind.Space:
                    n.prefH = parentVertical ? n.space : 0f;
                    break;
                case NodeKind.Flexible:
                    n.prefH = 0f;
                    break;
                default:
                    float h = 0f;
                    foreach (Node c in n.children)
                    {
                        MeasureHeight(c, n.vertical);
                        h = n.vertical ? h + c.prefH : Math.Max(h, c.prefH + c.Margin.vertical);
                    }
                    if (n.vertical) h += Gaps(n.children, true);
                    n.contentH = h + n.Padding.vertical;
                    // A stretching scroll view asks for nothing: it takes what is left and scrolls the rest.
                    n.prefH = n.fixedH >= 0f ? n.fixedH : n.scroll && n.stretchH ? 0f : n.contentH;
                    break;
            }
        }

        private static void ArrangeHeight(Node g, float y, float height)
        {
            g.rect.y = y;
            g.rect.height = height;
            if (g.kind != NodeKind.Group) return;
            float innerY = g.scroll ? 0f : y + g.Padding.top;
            float innerH = g.scroll ? Math.Max(height, g.contentH) : height - g.Padding.vertical;
            if (!g.vertical)
            {
                foreach (Node c in g.children)
                {
                    RectOffset m = c.Margin;
                    float h = c.fixedH >= 0f ? c.fixedH : c.stretchH ? innerH - m.vertical : c.prefH;
                    ArrangeHeight(c, innerY + m.top, Math.Max(0f, h));
                }
                return;
            }
            float used = Gaps(g.children, true);
            int stretchers = 0;
            foreach (Node c in g.children)
            {
                used += c.prefH;
                if (c.stretchH) stretchers++;
            }
            float extra = stretchers > 0 ? Math.Max(0f, innerH - used) / stretchers : 0f;
            float cursor = innerY;
            for (int i = 0; i < g.children.Count; i++)
            {
                Node c = g.children[i];
                float prevEnd = i == 0 ? 0f : g.children[i - 1].Margin.bottom;
                cursor += i == 0 ? c.Margin.top : Math.Max(prevEnd, c.Margin.top);
                float h = c.prefH + (c.stretchH ? extra : 0f);
                ArrangeHeight(c, cursor, h);
                cursor += h;
            }
        }
    }
}
