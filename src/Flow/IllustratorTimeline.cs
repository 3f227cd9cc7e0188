/*
 * Builds a story timeline board for one page out of Unity UI objects and keeps its playhead,
 * selection and swell animation in step. Refresh drives the build. Gather sorts the page's
 * elements into a stem, fork cases and riders. Fit asks TimelineLayout for a layout whose unit
 * length lets the stem fit the board. The Draw methods then spawn cars, Moment diamonds or arrows,
 * riders, junction lines and the playhead under the chart. Only pieces on the previewed route get
 * Slots, and the playhead, branch and new-rider queries search only those Slots. The nested
 * pointer components only raise the public Action callbacks, so the playhead moves only through
 * MovePlayhead or Refresh, and Moments swell only while Tick is called each frame.
 */
using System;
using System.Collections.Generic;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// The story of one page as a track: the stem of Moments, the cases of each fork on their own
    /// lanes, riders standing on their hosts, and a scrub rail with a playhead along the stem.
    /// </summary>
    public class IllustratorTimeline
    {
        // --- The board ---------------------------------------------------------------------------

        /// <summary>Space kept at each end for the route number and the add verbs.</summary>
        private const float BAND_PAD = 18f;

        /// <summary>The ordinary ink.</summary>
        private const float LINE_PX = 3f;

        /// <summary>The heavier ink on the previewed route.</summary>
        private const float ROUTE_LINE_PX = 5f;

        private const float OFF_ROUTE = 0.5f;

        /// <summary>The dark outline round each block.</summary>
        private const float BORDER_PX = 3f;

        /// <summary>
        /// Text sizes: LABEL_FONT is the ceiling for the auto-sized car labels, SMALL_FONT serves
        /// the route count and the page numbers on door arrows, and HEADER_FONT the page name.
        /// </summary>
        private const float LABEL_FONT = 17f;
        private const float SMALL_FONT = 15f;
        private const float HEADER_FONT = 21f;

        /// <summary>How far the fill is held in from the outline at full swell.</summary>
        private const float GLOW_PX = 7f;

        /// <summary>The unit length the fit may choose, kept inside a band that is easy to see.</summary>
        private const float MIN_UNIT = 26f;

        /// <summary>
        /// Upper bound of the unit length the fit may choose; it also serves as the width of the
        /// chapter link.
        /// </summary>
        private const float MAX_UNIT = 190f;

        /// <summary>
        /// Height of the chapter link block.
        /// </summary>
        private const float LINE_LEAD = 40f;

        /// <summary>
        /// Along-stem width of a rider. IsTaken also uses it as the distance within which a spot
        /// counts as held, and it is the base of a new rider's forward step.
        /// </summary>
        private const float RIDER_W = 17f;
        /// <summary>
        /// Rider height as a multiple of its host car's thickness, so a rider on a 40 px car is
        /// about 53.6 px tall.
        /// </summary>
        private const float RIDER_TALL = 1.34f;

        /// <summary>
        /// Along-stem width of a Moment diamond. Half of it keeps the diamond clear of the car ends
        /// and pushes the car label away from the diamond.
        /// </summary>
        private const float DIAMOND_W = 21f;
        /// <summary>
        /// Diamond height as a multiple of its car's thickness.
        /// </summary>
        private const float DIAMOND_TALL = 1.34f;

        /// <summary>How much larger a Moment grows when the playhead is on it.</summary>
        private const float MOMENT_GROW = 1.42f;

        private const float SELECTED_BORDER_PX = 7f;

        /// <summary>A new rider on a taken spot steps forward by this many rider widths at most.</summary>
        private const float NEW_RIDER_STEP = 1.5f;

        /// <summary>Slots this close ahead of a spot do not count as the next obstacle.</summary>
        private const float AHEAD_EPS = 0.5f;

        /// <summary>
        /// An arrow's length as a fraction of its car's thickness, and how many pixels of it
        /// overlap the car's end. With thickness 40 the arrow is 34.4 long and its centre stands
        /// 12.2 beyond the car's end.
        /// </summary>
        private const float ARROW_LEN = 0.86f;
        private const float ARROW_BITE = 5f;

        /// <summary>The time a Moment takes to swell or shrink fully.</summary>
        private const float SWELL_S = 0.13f;

        // --- The playhead ------------------------------------------------------------------------

        private const float PLAYHEAD_PX = 3f;

        /// <summary>Square button, so both arrows read as part of the same chrome.</summary>
        private const float ARROW_PX = 40f;

        /// <summary>
        /// Glyph size shared by the route arrows and the two scrub arrows.
        /// </summary>
        private const float ARROW_FONT = 26f;

        /// <summary>Room for the route count and its two arrows.</summary>
        private const float ROUTE_STACK_PX = 82f;

        /// <summary>
        /// Text size of the two add verbs and the chapter link.
        /// </summary>
        private const float VERB_FONT = 20.8f;

        /// <summary>Miriro on one line without nudging the rail.</summary>
        private const float VERB_W = 200f;

        /// <summary>
        /// Height of each add verb's tap box.
        /// </summary>
        private const float VERB_H = 34f;
        private const float VERB_GAP = 18f;

        // --- The scrub rail: a draggable playhead along the shared stem -------------------------

        private const float RAIL_CROSS = 72f;
        /// <summary>
        /// Rail geometry: RAIL_CROSS is how far the rail sits off the stem across the band, RAIL_PX
        /// the drawn thickness of its two halves, and RAIL_HIT_PX the thickness that takes presses.
        /// RAIL_HIT_PX also caps car thickness in Fit and is the shortest car that gets a label.
        /// HANDLE_PX and HANDLE_EDGE size the handle square and its dark frame.
        /// </summary>
        private const float RAIL_PX = 20f;
        private const float RAIL_HIT_PX = 46f;
        private const float HANDLE_PX = 32f;
        private const float HANDLE_EDGE = 3f;

        /// <summary>Space kept clear of the chart at its top.</summary>
        private const float CHART_TOP = 100f;

        /// <summary>Space kept clear of the chart at its foot.</summary>
        private const float CHART_TAIL = 12f;

        /// <summary>
        /// _root is the whole band and parent of the chrome and the playhead. _chart is the inset
        /// area that every spawned car, Moment and rider is parented to.
        /// </summary>
        private readonly RectTransform _root;
        private readonly RectTransform _chart;

        /// <summary>
        /// The Moment id that is currently meant to be swollen; ApplyCursor and PressMoment move
        /// it, and Clear resets it.
        /// </summary>
        private string _lit;
        /// <summary>
        /// An id parked on by Refresh. Pick prefers it while the playhead stays over it, and
        /// ReleasePinIfLeft drops it once the playhead moves off.
        /// </summary>
        private string _pinned;

        /// <summary>
        /// Orientation handed to every TimelineLayout conversion. SetDirection changes it, but
        /// drawn pieces keep their places until the next Refresh.
        /// </summary>
        private TimelineDirection _direction;

        /// <summary>The page's own name, with its number when it has one.</summary>
        private TextMeshProUGUI _headerLabel;

        /// <summary>"Route 2 of 4", hidden on a page with one route.</summary>
        private TextMeshProUGUI _routeLabel;

        /// <summary>
        /// Parent of the route count and its two arrows, hidden whole when the page has a single
        /// route.
        /// </summary>
        private GameObject _routeStack;

        /// <summary>
        /// Fades the whole board and turns its hit-testing on or off for SetShown.
        /// </summary>
        private CanvasGroup _group;

        /// <summary>
        /// The playhead line, rebuilt on each Refresh, and the rail handle, built once.
        /// PlacePlayhead moves both along the stem.
        /// </summary>
        private RectTransform _playRect;
        private RectTransform _handleRect;

        /// <summary>
        /// The rail's two coloured halves and the scrub arrows at its ends, which PlacePlayhead
        /// resizes and parks.
        /// </summary>
        private RectTransform _railPast;
        private RectTransform _railAhead;
        private RectTransform _scrubBack;
        private RectTransform _scrubOn;

        /// <summary>
        /// _u0 and _u1 are the layout's stem ends widened by 40 on each side, and the playhead
        /// fraction maps linearly between them. _uMid is their midpoint, passed to every ToLocal
        /// and ToU call so that drawing and hit-testing agree.
        /// </summary>
        private float _u0;
        private float _u1;
        private float _uMid;
        /// <summary>
        /// Playhead position as a fraction 0..1 of the padded stem.
        /// </summary>
        private float _playheadT;

        /// <summary>
        /// Requests raised to the owner. OnRouteStepRequested carries -1 or +1, and OnPlayheadMoved
        /// carries a stem fraction that the owner is expected to feed back through MovePlayhead.
        /// </summary>
        public Action OnChapterRequested;
        public Action<int> OnRouteStepRequested;
        public Action<float> OnPlayheadMoved;

        /// <summary><c>+1</c> / <c>-1</c> while a scrub arrow is held down, <c>0</c> on release or
        /// when the pointer leaves it.</summary>
        public Action<int> OnScrubHeld;

        /// <summary>A rider being dragged: its id, the U under the pointer and the branch under it.</summary>
        public Action<string, float, string> OnOrbMoved;

        /// <summary>The gesture is over. The flag is whether anything actually moved.</summary>
        public Action<bool> OnGestureEnded;

        /// <summary>A press on a piece, before anything is decided.</summary>
        public Action OnGestureBegan;

        /// <summary>"Add a picture" at the top of the board.</summary>
        public Action OnAddPictureRequested;

        /// <summary>"Add a sound" at the top of the board.</summary>
        public Action OnAddSoundRequested;

        /// <summary>
        /// The slots of the last Refresh, holding only pieces and riders on the previewed route.
        /// </summary>
        public TimelineDirection Direction => _direction;
        public IReadOnlyList<Slot> Slots => _slots;

        /// <summary>The length of the stem itself, between its two padded ends.</summary>
        public float LineLength => _u1 - _u0;

        /// <summary>
        /// Every object spawned by a Refresh, destroyed by Clear. Chrome built in the constructor
        /// is not in this list.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Lanes and cars of the last layout. Cars are keyed by element id, and both are searched
        /// by the anchor, branch and playhead queries.
        /// </summary>
        private readonly List<TimelineLayout.Lane> _lanes = new List<TimelineLayout.Lane>();
        private readonly Dictionary<string, TimelineLayout.Car> _cars = new Dictionary<string, TimelineLayout.Car>();

        /// <summary>Where each rider's orb was drawn on the chart, so a drag can move it.</summary>
        private readonly Dictionary<string, RectTransform> _orbRects = new Dictionary<string, RectTransform>();

        /// <summary>
        /// Swell state for on-route Moments and riders, keyed by Moment id. Tick animates only the
        /// entries here.
        /// </summary>
        private readonly Dictionary<string, Moment> _moments = new Dictionary<string, Moment>();

        /// <summary>
        /// Builds the band and all of its chrome once; the chart content itself is drawn later by
        /// Refresh.
        /// </summary>
        public IllustratorTimeline(Transform parent, TimelineDirection direction)
        {
            _direction = direction;
            var obj = new GameObject("IllustratorTimeline");
            obj.transform.SetParent(parent, false);
            _root = obj.AddComponent<RectTransform>();
            _root.anchorMin = BandMin;
            _root.anchorMax = BandMax;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;

            // A transparent, raycast-receiving image over the whole band, so presses on empty
            // board land on the board, while RectMask2D clips anything drawn past the band's
            // edges.
            var board = obj.AddComponent<Cutout>();
            board.color = Palette.Transparent;
            board.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            board.raycastTarget = true;
            obj.AddComponent<RectMask2D>();
            // SetShown drives this group's alpha and blocksRaycasts.
            _group = obj.AddComponent<CanvasGroup>();

            var chart = new GameObject("Chart");
            chart.transform.SetParent(_root, false);
            _chart = chart.AddComponent<RectTransform>();
            _chart.anchorMin = Vector2.zero;
            _chart.anchorMax = Vector2.one;
            // The chart stretches over the band minus CHART_TOP and CHART_TAIL, and the direction
            // decides which sides those are taken from.
            ApplyChartInset();

            // Chrome is added after the chart, so as later siblings the verbs, links, header and
            // rail draw over the chart.
            BuildAddVerbs();
            BuildChapterLink();
            BuildRouteControl();
            BuildHeader();
            BuildRail();
        }

        /// <summary>
        /// In a horizontal layout the chart keeps 12 px clear at the bottom and 100 px at the top.
        /// In a vertical layout the same margins are taken from the left and right sides instead.
        /// </summary>
        private void ApplyChartInset()
        {
            bool v = TimelineLayout.IsVertical(_direction);
            _chart.offsetMin = v ? new Vector2(CHART_TAIL, 0f) : new Vector2(0f, CHART_TAIL);
            _chart.offsetMax = v ? new Vector2(-CHART_TOP, 0f) : new Vector2(0f, -CHART_TOP);
        }

        /// <summary>
        /// The page's name, centred at the top. The label belongs to the page (<c>Sheet.name</c>).
        /// </summary>
        private void BuildHeader()
        {
            // Spans the middle 40% of the band's width, with a 30 px tall strip running from 4 px
            // to 34 px below the top edge.
            var block = NewChrome("SheetName",
                new Vector2(0.3f, 1f), new Vector2(0.7f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -34f), new Vector2(0f, -4f));
            // The text is set later by RefreshHeader.
            _headerLabel = Label(block, HEADER_FONT, 0.8f, TextAlignmentOptions.Top);
        }

        /// <summary>
        /// Enters the parent chapter.
        /// </summary>
        private void BuildChapterLink()
        {
            // Zero anchors and zero offsets at the top-left corner; the size and position are set
            // just below.
            var block = NewChrome("ChapterLink", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Vector2.zero);
            var rt = block.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(MAX_UNIT, LINE_LEAD);
            rt.anchoredPosition = new Vector2(CHART_TAIL, -6f);
            var label = Label(block, VERB_FONT, 0.75f, TextAlignmentOptions.Left);
            LocalizedText.Apply(label, "‹ Chapter");
            // Label turns raycasts off by default, so they are turned back on here so that the
            // text itself receives the tap.
            label.raycastTarget = true;
            block.AddComponent<Tap>().Bind(() => OnChapterRequested?.Invoke());
        }

        private void BuildRouteControl()
        {
            // Pinned to the top-right corner, 230 px wide, holding the previous arrow at its top,
            // the count in the middle and the next arrow at its foot.
            _routeStack = NewChrome("RouteSelector", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            var rt = _routeStack.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(230f, ROUTE_STACK_PX);
            rt.anchoredPosition = new Vector2(-10f, -2f);

            // The arrow anchored at the top steps back one route; the arrow anchored at the foot
            // steps forward one.
            Arrow(_routeStack.transform, "Prev", "‹", -1, 1f);

            var countHost = new GameObject("Count");
            countHost.transform.SetParent(_routeStack.transform, false);
            var count = countHost.AddComponent<RectTransform>();
            count.anchorMin = Vector2.zero;
            count.anchorMax = Vector2.one;
            // The count fills the stack minus 28 px at the top and the bottom, leaving room for
            // the arrows.
            count.offsetMin = new Vector2(0f, 28f);
            count.offsetMax = new Vector2(0f, -28f);
            _routeLabel = Label(countHost, SMALL_FONT, 0.75f, TextAlignmentOptions.Center);

            Arrow(_routeStack.transform, "Next", "›", +1, 0f);
        }

        /// <summary>
        /// A chevron turned a quarter round, at the top or the foot of the route selector.
        /// </summary>
        private void Arrow(Transform parent, string name, string glyph, int delta, float anchorY)
        {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            var rt = host.AddComponent<RectTransform>();
            // A zero-size anchor at the horizontal centre of the parent's top (anchorY 1) or foot
            // (anchorY 0).
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, anchorY);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(ARROW_PX, ARROW_PX);
            // Moves the button half its size inward so it sits inside the stack. With anchorY 1 it
            // sits at -20 px, and with anchorY 0 at +20 px.
            rt.anchoredPosition = new Vector2(0f, (anchorY > 0.5f ? -1f : 1f) * (ARROW_PX * 0.5f));
            // A quarter turn clockwise, so sideways chevron glyphs point up and down.
            rt.localEulerAngles = new Vector3(0f, 0f, -90f);
            var label = Label(host, ARROW_FONT, 0.75f, TextAlignmentOptions.Center);
            label.text = glyph;
            label.raycastTarget = true;
            // The closure captures delta, so each arrow always reports its own step.
            host.AddComponent<Tap>().Bind(() => OnRouteStepRequested?.Invoke(delta));
        }

        /// <summary>The two things that can come next, either side of the page name.</summary>
        private void BuildAddVerbs()
        {
            // "Add a picture" ends at 30% of the band's width, and "Add a sound" starts at 70%,
            // leaving the middle to the page name.
            LocalizedText.Apply(AddVerb("AddPicture", 0.3f, 1f, TextAlignmentOptions.TopRight, Palette.Frame.Highlight,
                () => OnAddPictureRequested?.Invoke()), "Add a picture");
            LocalizedText.Apply(AddVerb("AddSound", 0.7f, 0f, TextAlignmentOptions.TopLeft, Palette.Sound.Highlight,
                () => OnAddSoundRequested?.Invoke()), "Add a sound");
        }

        private TMP_Text AddVerb(string name, float anchorX, float pivotX, TextAlignmentOptions align, Color ink, Action act)
        {
            var host = new GameObject(name);
            host.transform.SetParent(_root, false);
            var rt = host.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(anchorX, 1f);
            rt.pivot = new Vector2(pivotX, 1f);
            rt.sizeDelta = new Vector2(VERB_W, VERB_H);
            // A pivot on the right (1) pulls the box 18 px left of its anchor, and a pivot on the
            // left (0) pushes it 18 px right, so each verb keeps BAND_PAD clear of the header
            // strip.
            rt.anchoredPosition = new Vector2(pivotX > 0.5f ? -BAND_PAD : BAND_PAD, -6f);
            var label = Label(host, VERB_FONT, 0.9f, align);
            label.color = ink;
            label.raycastTarget = true;
            host.AddComponent<Tap>().Bind(act);
            // The verb grows to 108% while hovered.
            var h = host.AddComponent<HoverScale>();
            h.target = rt;
            h.hoverScale = 1.08f;
            // The label is returned so the caller can apply its localized text.
            return label;
        }

        /// <summary>
        /// One interactive rail along the stem, with its "past" and "ahead" halves, the handle and the
        /// two scrub arrows. Dragging along it slides the playhead.
        /// </summary>
        private void BuildRail()
        {
            // Built once. SetDirection relays it through ApplyRailAxis, and PlacePlayhead moves
            // its children as the playhead changes.
            var host = new GameObject("Rail");
            host.transform.SetParent(_root, false);
            var rt = host.AddComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 0.5f);
            ApplyRailAxis(rt);

            // A transparent image so the full hit thickness takes presses for the Scrubber.
            var hit = host.AddComponent<Cutout>();
            hit.color = Palette.Transparent;
            hit.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            hit.raycastTarget = true;
            host.AddComponent<Scrubber>().Bind(this);
            // The past half takes the route colour and the ahead half the plain ink; both start
            // with no size until PlacePlayhead measures them.
            _railPast = RailPiece(host.transform, "Past", Palette.RouteHighlight);
            _railAhead = RailPiece(host.transform, "Ahead", Palette.Blackboard.Ink);

            // The handle is a dark square with a route-coloured grip inset HANDLE_EDGE on each
            // side, which leaves a 3 px dark frame. Neither part takes raycasts, so presses on it
            // fall through to the rail.
            var hmt = new GameObject("Handle");
            hmt.transform.SetParent(host.transform, false);
            _handleRect = hmt.AddComponent<RectTransform>();
            _handleRect.anchorMin = _handleRect.anchorMax = new Vector2(0.5f, 0.5f);
            _handleRect.pivot = new Vector2(0.5f, 0.5f);
            _handleRect.sizeDelta = new Vector2(HANDLE_PX, HANDLE_PX);
            var hcut = hmt.AddComponent<Cutout>();
            hcut.color = Palette.OffBlack;
            hcut.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            hcut.raycastTarget = false;
            var grip = new GameObject("Grip");
            grip.transform.SetParent(hmt.transform, false);
            var gt = grip.AddComponent<RectTransform>();
            gt.anchorMin = Vector2.zero; gt.anchorMax = Vector2.one;
            gt.offsetMin = new Vector2(HANDLE_EDGE, HANDLE_EDGE);
            gt.offsetMax = new Vector2(-HANDLE_EDGE, -HANDLE_EDGE);
            var gcut = grip.AddComponent<Cutout>();
            gcut.color = Palette.RouteHighlight;
            gcut.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            gcut.raycastTarget = false;
            // Their positions are left for PlacePlayhead, which parks them just beyond the stem
            // ends.
            _scrubBack = ScrubArrow(host.transform, "ScrubBack", "‹", -1);
            _scrubOn   = ScrubArrow(host.transform, "ScrubOn",   "›", +1);
        }

        /// <summary>
        /// A zero-size, centred, non-interactive bar, sized and placed later by Half.
        /// </summary>
        private RectTransform RailPiece(Transform parent, string name, Color ink)
        {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            var rt = host.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var c = host.AddComponent<Cutout>();
            c.color = ink;
            c.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            c.raycastTarget = false;
            return rt;
        }

        /// <summary>
        /// Unlike the route arrows, a scrub arrow uses Hold, so it reports press and release rather
        /// than taps.
        /// </summary>
        private RectTransform ScrubArrow(Transform parent, string name, string glyph, int dir)
        {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            var rt = host.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(ARROW_PX, ARROW_PX);
            var t = Label(host, ARROW_FONT, 0.75f, TextAlignmentOptions.Center);
            t.text = glyph;
            t.raycastTarget = true;
            host.AddComponent<Hold>().Bind(this, dir);
            return rt;
        }

        /// <summary>
        /// Chrome is parented to _root, not _chart, so the chart inset does not shift it and Clear
        /// never destroys it.
        /// </summary>
        private GameObject NewChrome(string name, Vector2 aMin, Vector2 aMax, Vector2 pivot, Vector2 offMin, Vector2 offMax)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(_root, false);
            var rt = obj.AddComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = pivot;
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
            return obj;
        }

        /// <summary>
        /// Uses the secondary font when one is configured and keeps the component's own font
        /// otherwise. Text stays on one line and ends in an ellipsis. Raycasts start off, and
        /// callers that want taps turn them on.
        /// </summary>
        private static TextMeshProUGUI Label(GameObject obj, float size, float alpha, TextAlignmentOptions align)
        {
            var t = obj.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = Palette.WithAlpha(Palette.Blackboard.Ink, alpha);
            t.alignment = align;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// Only the chart inset and the rail axis follow at once; cars, Moments and the playhead
        /// need a Refresh to be laid out in the new direction.
        /// </summary>
        public void SetDirection(TimelineDirection direction)
        {
            _direction = direction;
            ApplyChartInset();
            // The rail is the handle's parent, so it is found through the handle rather than kept
            // in a field.
            if (_handleRect != null) ApplyRailAxis(_handleRect.parent as RectTransform);
        }

        /// <summary>Lays the rail across the band for the current direction.</summary>
        private void ApplyRailAxis(RectTransform rt)
        {
            // The rail's hit thickness and its offset are given as cross-axis amounts and
            // converted for the direction. Its anchors stretch it the full length of the band
            // along the story's axis.
            if (rt == null) return;
            var (cx, cy) = TimelineLayout.ToLocal(0f, RAIL_CROSS, _direction, 0f);
            var (rw, rh) = TimelineLayout.ToSize(0f, RAIL_HIT_PX, _direction);
            bool v = TimelineLayout.IsVertical(_direction);
            rt.anchorMin = v ? new Vector2(0.5f, 0f) : new Vector2(0f, 0.5f);
            rt.anchorMax = v ? new Vector2(0.5f, 1f) : new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(rw, rh);
            rt.anchoredPosition = new Vector2(cx, cy);
        }

        /// <summary>
        /// An alpha at or below 0.001 deactivates the board outright instead of just drawing it
        /// invisible. interactive only controls raycast blocking, so a visible board can still let
        /// presses through.
        /// </summary>
        public void SetShown(float alpha, bool interactive)
        {
            if (_root == null) return;
            bool on = alpha > 0.001f;
            if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
            if (_group != null)
            {
                _group.alpha = alpha;
                _group.blocksRaycasts = interactive;
            }
        }

        /// <summary>Whether a screen point falls on the visible board.</summary>
        public bool ContainsScreenPoint(Vector2 screen)
            => _root != null && _root.gameObject.activeInHierarchy
               && RectTransformUtility.RectangleContainsScreenPoint(_root, screen, null);

        /// <summary>
        /// Destroys spawned pieces first and then the band with all its chrome; the instance is not
        /// usable afterwards.
        /// </summary>
        public void Dispose()
        {
            Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        /// <summary>
        /// Leaves _slots, _cars and the chrome alone, so Refresh clears the slot and car
        /// collections itself. _pinned also survives a Clear.
        /// </summary>
        private void Clear()
        {
            foreach (var obj in _spawned)
                if (obj != null) UnityEngine.Object.Destroy(obj);
            _spawned.Clear();
            _orbRects.Clear();
            _moments.Clear();
            _lit = null;
            _playRect = null;
        }

        /// <summary>
        /// Carries a rider's orb along the chart's axis to <paramref name="u"/>, and keeps its slot in
        /// step.
        /// </summary>
        public void MoveOrb(string riderId, float u)
        {
            // Only riders drawn on the last Refresh can be moved; any other id is ignored.
            if (string.IsNullOrEmpty(riderId)) return;
            if (!_orbRects.TryGetValue(riderId, out RectTransform r) || r == null) return;

            // The cross position stays where the rider was drawn; only the along-axis coordinate
            // follows u.
            float vFixed = r.anchoredPosition.y;
            var (px, py) = TimelineLayout.ToLocal(u, 0f, _direction, _uMid);
            // The v passed in is 0, so only the along-axis component of the converted point is
            // used.
            r.anchoredPosition = TimelineLayout.IsVertical(_direction) ? new Vector2(r.anchoredPosition.x, py) : new Vector2(px, vFixed);

            // Keep the slot in step, so the next reader finds where this rider actually is.
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i].Id == riderId)
                {
                    // Slot is a struct, so it has to be copied, changed and written back for the
                    // list to see the new U.
                    var s = _slots[i];
                    s.U = u;
                    _slots[i] = s;
                    break;
                }
        }

        /// <summary>
        /// Splits the page into stem items in story order, fork specs with their cases, and riders.
        /// It also counts the riders each host carries.
        /// </summary>
        private static void Gather(Bubble bubble, StoryRegistry reg,
            out List<TimelineLayout.StemItem> stem,
            out Dictionary<string, TimelineLayout.ForkSpec> forks,
            out List<Element> riders,
            out Dictionary<string, int> riderCount)
        {
            stem = new List<TimelineLayout.StemItem>();
            forks = new Dictionary<string, TimelineLayout.ForkSpec>();
            riders = new List<Element>();
            riderCount = new Dictionary<string, int>();  // riders per host

            var sequence = new List<Element>();
            var byBranch = new Dictionary<string, List<Element>>();
            var connectedBranchHeads = new HashSet<string>();

            foreach (var eid in bubble.elementIds)
            {
                var el = reg.GetElement(eid);
                // Case elements are skipped here; a fork's cases come from its outgoing
                // connections below.
                if (el == null || el.IsCase) continue; // a case is not a stop; its fork is its index
                // Suspended turns are left off the board entirely.
                if (el.elementType == ElementType.Turn && el.suspended) continue;

                // Runs before the rider check, so a rider's branch also marks that case as in use.
                if (!string.IsNullOrEmpty(el.branchId)) connectedBranchHeads.Add(el.branchId);
                // Riders never enter the stem or a case run. Only those with an anchor are
                // counted, and each adds 1 to its host's count.
                if (el.IsRider) { riders.Add(el); if (el.anchorId != null) riderCount[el.anchorId] = riderCount.TryGetValue(el.anchorId, out int n) ? n + 1 : 1; continue; }

                // Forks and branchless elements form the stem, even a fork sitting inside a
                // branch. All other elements group into a run under their branch id.
                if (el.IsFork || string.IsNullOrEmpty(el.branchId)) sequence.Add(el);
                else
                {
                    if (!byBranch.TryGetValue(el.branchId, out var run)) byBranch[el.branchId] = run = new List<Element>();
                    run.Add(el);
                }
            }

            // The stem and each branch run are sorted by story order before use.
            sequence.Sort(SheetRoutes.ByStoryOrder);
            foreach (var run in byBranch.Values) run.Sort(SheetRoutes.ByStoryOrder);

            foreach (var el in sequence)
            {
                bool isFork = el.IsFork;
                if (isFork)
                {
                    var cases = new List<TimelineLayout.CaseSpec>();
                    foreach (var caseId in el.outgoingConnections)
                    {
                        // A case is kept when ForkComputer does not report it empty, or when some
                        // element on the page carries it as its branch. Its members are that
                        // branch's run, possibly none.
                        if (!ForkComputer.IsCaseEmpty(caseId) || connectedBranchHeads.Contains(caseId))
                        {
                            byBranch.TryGetValue(caseId, out var run);
                            var ids = new List<string>();
                            bool ends = false;
                            if (run != null) foreach (var b in run)
                            {
                                ids.Add(b.id);
                                // One terminal member is enough to mark the whole case as walking
                                // off the page.
                                if (SheetRoutes.IsTerminal(b)) ends = true; // this case walks off the page
                            }
                            cases.Add(new TimelineLayout.CaseSpec { CaseId = caseId, MemberIds = ids, Exits = ends });
                        }
                    }
                    // A fork whose every case is dropped stays on the stem as a plain item rather
                    // than a fork.
                    if (cases.Count > 0) forks[el.id] = new TimelineLayout.ForkSpec { Id = el.id, Cases = cases };
                    else isFork = false;
                }
                // IsEntrance is recorded for every stem item, fork or not.
                stem.Add(new TimelineLayout.StemItem { Id = el.id, IsFork = isFork, IsEntrance = SheetRoutes.IsEntrance(el) });
            }
        }

        /// <summary>
        /// Chooses the unit length so the laid-out stem fits the band's length after the end
        /// margins. It returns the final layout.
        /// </summary>
        private TimelineLayout.Result Fit(List<TimelineLayout.StemItem> stem, Dictionary<string, TimelineLayout.ForkSpec> forks, Dictionary<string, int> riderCount)
        {
            bool v = TimelineLayout.IsVertical(_direction);
            var bandRt = _root.rect;
            float len = v ? bandRt.height : bandRt.width;
            // Cross room for lanes is the band's cross size minus the top and foot margins and
            // another 36 px.
            float cross = (v ? bandRt.width : bandRt.height) - CHART_TOP - CHART_TAIL - 36f;

            // Car thickness is 22% of that room, held between 22 and RAIL_HIT_PX. For a 300 px
            // tall horizontal band the room is 152 and cars are 33.44 thick; for a 160 px band
            // they hit the 22 floor.
            var cfg = new TimelineLayout.Config
            {
                CarThickness = Mathf.Clamp(cross * 0.22f, 22f, RAIL_HIT_PX),
                LaneBudget = cross,
            };
            cfg.LaneThickness = cfg.CarThickness;

            // The length the line may take, after the room kept at both ends.
            float room = len - 116f;
            // This first pass, made before any UnitLength is set, is used only for its Weight and
            // to find an empty layout.
            var result = TimelineLayout.Compute(stem, forks, cfg, riderCount, KindOf);
            if (result.Cars.Count == 0) return result;

            // The starting unit spreads the room over the layout's weight. Room 884 over weight 10
            // gives 88.4; a weight of 0 starts at MAX_UNIT. Either way the unit is clamped to
            // 26..190.
            float unit = Mathf.Clamp(result.Weight > 0f ? room / result.Weight : MAX_UNIT, MIN_UNIT, MAX_UNIT);
            const int VIEW_WIDTH_REFITS = 4;

            // Up to four refits shrink the unit in proportion to the overshoot. A span of 1000 in
            // a room of 884 scales the unit by 0.884. The MIN_UNIT floor can leave a long page
            // still wider than the room.
            for (int i = 0; i < VIEW_WIDTH_REFITS; i++)
            {
                cfg.UnitLength = unit;
                result = TimelineLayout.Compute(stem, forks, cfg, riderCount, KindOf);
                float span = result.U1 - result.U0;
                // A span under 1 is accepted as it stands.
                if (span <= room || span < 1f) break;
                unit = Mathf.Max(MIN_UNIT, unit * (room / span));
            }

            return result;
        }

        /// <summary>
        /// Homecoming is tested before entrance and terminal, so a homecoming element is always a
        /// merge car. Unknown ids are plain content.
        /// </summary>
        private static TimelineLayout.CarKind KindOf(string id)
        {
            var el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return TimelineLayout.CarKind.Content;
            if (el.elementType == ElementType.Homecoming) return TimelineLayout.CarKind.Merge;
            if (SheetRoutes.IsEntrance(el)) return TimelineLayout.CarKind.Door;
            if (SheetRoutes.IsTerminal(el)) return TimelineLayout.CarKind.Exit;
            return TimelineLayout.CarKind.Content;
        }

        /// <summary>Where the scrub rail has been dragged to, as a fraction of the stem.</summary>
        public float PlayheadT => _playheadT;

        // =========================== Build ===========================

        /// <param name="parkOnId">When set, park the playhead on this piece instead of at
        /// <paramref name="playheadT"/>.</param>
        public void Refresh(Bubble bubble, SheetRoutes.Route route, int routeIndex, int routeCount, float playheadT, string parkOnId = null)
        {
            // Everything from the previous build is destroyed and forgotten before anything else,
            // so even an early return leaves an empty chart.
            Clear();
            _slots.Clear();
            _cars.Clear();
            // The playhead fraction is taken as given, clamped, unless parkOnId later overrides
            // it.
            _playheadT = Mathf.Clamp01(playheadT);

            var reg = StoryRegistry.Instance;
            // Without a registry nothing is drawn, not even the header, and the playhead line is
            // not rebuilt.
            if (_root == null || reg == null) return;

            // A null bubble still gets a header, which then reads as an untitled page.
            RefreshHeader(reg, bubble?.syntheticSheetId);

            // "Route 2 of 3" only means something when there is another one to be 2 of.
            if (_routeLabel != null)
            {
                bool several = routeCount > 1;
                // The whole selector is hidden on one route; routeIndex is zero-based, so index 1
                // of 3 reads "Route 2 of 3".
                _routeStack.SetActive(several);
                if (several) _routeLabel.text = Loc.F("Route {0} of {1}", routeIndex + 1, routeCount);
            }

            if (bubble == null) return;

            // An empty stem or an empty layout leaves only the chrome; no playhead line is drawn.
            Gather(bubble, reg, out var stem, out var forks, out var riders, out var riderCount);

            if (stem.Count == 0) return;

            var result = Fit(stem, forks, riderCount);
            if (result.Cars.Count == 0) return;

            // The padded ends give 40 units of rail beyond the first and last car. A layout from
            // 60 to 860 yields a stem from 20 to 900 with its midpoint at 460.
            _u0 = result.U0 - 40f;
            _u1 = result.U1 + 40f;
            _uMid = (_u0 + _u1) * 0.5f;

            _cars.Clear();
            foreach (var car in result.Cars) _cars[car.Id] = car;

            _lanes.Clear();
            _lanes.AddRange(result.Lanes);

            // Only the previewed route is lit; everything else is drawn faded.
            var onRoute = new HashSet<string>();
            if (route != null)
            {
                // A fork counts on the route only where the route comes back to the stem after one of
                // its cases.
                var merging = new HashSet<string>();
                // Steps F (branch c1), A (branch c1), B (no branch) put F in merging, because B
                // returns to the stem after F's case. A fork whose case never returns to the stem
                // stays out of merging.
                string previous = null;
                foreach (var step in route.Steps)
                {
                    if (string.IsNullOrEmpty(step.Branch))
                    {
                        if (previous != null) merging.Add(previous);
                        previous = null;
                        continue;
                    }
                    var box = reg.GetElement(step.Id);
                    if (box != null && box.IsFork) previous = step.Id;
                }

                foreach (var step in route.Steps)
                {
                    var el = reg.GetElement(step.Id);
                    // Non-fork steps are always on the route, forks only when merging. Each step's
                    // branch id is added too, which lights every car on that case's lane.
                    if (el == null || !el.IsFork || merging.Contains(step.Id)) onRoute.Add(step.Id);
                    if (!string.IsNullOrEmpty(step.Branch)) onRoute.Add(step.Branch);
                }
            }

            // Cars are drawn first, so the junction lines and then the Moments draw over them.
            foreach (var car in result.Cars)
            {
                var el = reg.GetElement(car.Id);
                if (el == null) continue;
                DrawCar(car, el, Lit(car, onRoute));
            }

            // Junctions are always drawn in the faded ordinary ink, whatever the route.
            foreach (var j in result.Junctions)
                DrawCross(j.U, j.VBot, j.VTop, false);

            foreach (var car in result.Cars)
            {
                var el = reg.GetElement(car.Id);
                if (el == null) continue;

                // A merge car that is a fork stands for where its cases rejoin. Its Moment gets
                // its own "|rejoin" id and sits at the car's start (t 0).
                bool rejoin = car.Kind == TimelineLayout.CarKind.Merge && el.IsFork;

                // A case car's Moment is named by its fork when the fork is known, so a tap lands
                // on the fork.
                string momentId = rejoin ? RejoinId(el.id)
                    : el.IsCase ? el.forkId ?? el.id : el.id;
                float tForSlot = rejoin ? 0f : RiderSeating.MomentT(el);

                // A door to another page is an arrow standing off the car's end; anything else is a
                // diamond on the car, kept clear of its ends.
                bool leaves = LeadsAway(car, el);
                // For a car 40 thick the arrow is 34.4 along and a diamond 21. A diamond on a
                // 100..200 car with seat t 0 is held at 110.5, half its width inside the car.
                float along = leaves ? car.Thickness * ARROW_LEN : DIAMOND_W;
                float plainU = leaves
                    ? (car.Kind == TimelineLayout.CarKind.Door ? car.U0 - along * 0.5f + ARROW_BITE : car.U1 + along * 0.5f - ARROW_BITE)
                    : Mathf.Clamp(Mathf.Lerp(car.U0, car.U1, tForSlot), car.U0 + DIAMOND_W * 0.5f, car.U1 - DIAMOND_W * 0.5f);

                bool lit = Lit(car, onRoute);

                // Only lit pieces get a slot, so the playhead, BranchAt and TapMoment see the
                // previewed route alone. Ghost marks the rejoin slot, which ReachedId skips.
                if (lit) _slots.Add(new Slot { Id = momentId, Branch = car.CaseId ?? "", IsRider = false, Ghost = rejoin, U = plainU, V = car.V, Half = along * 0.5f });

                DrawDiamond(car, el, momentId, plainU, along, lit);
            }

            foreach (var rider in riders)
            {
                // A rider whose host car was not laid out is not drawn and gets no slot.
                if (!TryRiderU(rider, out var u, out var v)) continue;
                // A rider is lit exactly when its host car is lit.
                bool lit = rider.anchorId != null && _cars.TryGetValue(rider.anchorId, out var host) && Lit(host, onRoute);
                // A rider's Half is RIDER_W / 2, so the playhead is over it within 8.5 units on
                // either side.
                if (lit) _slots.Add(new Slot { Id = rider.id, Branch = rider.branchId ?? "", IsRider = true, U = u, V = v, Half = 8.5f });
                DrawRider(rider, u, v, lit);
            }

            // Parking needs the piece to have a slot, so only a lit piece can be parked on.
            if (!string.IsNullOrEmpty(parkOnId) && TryFindT(parkOnId, out var parkT))
            {
                _playheadT = parkT;
                _pinned = parkOnId;
            }

            // The playhead is drawn only after all slots exist. PlacePlayhead, the pin check and
            // the cursor then all read the finished slots.
            DrawPlayhead(result.VHalf);
            PlacePlayhead();
            ReleasePinIfLeft();
            ApplyCursor();
        }

        /// <summary>Where a rider stands: at its anchor fraction along its host car.</summary>
        private bool TryRiderU(Element rider, out float u, out float v)
        {
            // Fails for a rider with no anchor or whose host car is not on the board.
            u = 0f;
            v = 0f;
            if (rider?.anchorId == null) return false;
            if (!_cars.TryGetValue(rider.anchorId, out var host)) return false;

            // The anchor fraction is clamped to 0..1 along the host; anchorT 0.25 on a 100..200
            // car stands at 125.
            u = Mathf.Lerp(host.U0, host.U1, Mathf.Clamp01(rider.anchorT));
            v = host.V;
            return true;
        }

        /// <summary>
        /// The host car and the place along it for a point on the stem. Only cars on the given lane
        /// count: the car containing the point, else the nearest one.
        /// </summary>
        public bool TryAnchorAt(float u, string lane, out string hostId, out float t)
        {
            // Only cars on the named lane count, with null and empty both meaning the stem. The
            // first car containing u wins at once; otherwise the car with the smallest gap to u is
            // chosen.
            hostId = null;
            t = 0.5f;
            lane = lane ?? "";

            TimelineLayout.Car host = default;
            bool found = false;
            float best = float.PositiveInfinity;
            foreach (var kv in _cars)
            {
                var car = kv.Value;
                if ((car.CaseId ?? "") != lane) continue;
                // A car's end is excluded, so a u exactly between two touching cars belongs to the
                // later one.
                if (u >= car.U0 && u < car.U1) { host = car; found = true; break; }
                // The gap is measured to the nearer end, so u 90 is 10 from a car at 100..200.
                float d = u < car.U0 ? car.U0 - u : u - car.U1;
                if (d < best) { best = d; host = car; found = true; }
            }
            if (!found) return false;

            hostId = host.Id;
            float len = host.U1 - host.U0;
            // A zero-length car gives 0.5. Otherwise u 150 on 100..200 gives 0.5, and u 199.5
            // gives 0.995, kept to 0.98 so a rider never sits on the very end.
            t = len > 0.001f ? Mathf.Clamp01((u - host.U0) / len) : 0.5f;
            t = Mathf.Clamp(t, 0.02f, 0.98f);
            // The host's own Moment fraction is read, and the result stays within 0.02..0.98.
            float baseT = RiderSeating.MomentT(StoryRegistry.Instance?.GetElement(host.Id));
            if (baseT <= 0f) t = Mathf.Max(t, 0.02f);
            else if (baseT >= 1f) t = Mathf.Min(t, 0.98f);
            return true;
        }

        /// <summary>Convenience for a chart-parameter t, using the current line bounds and branch.</summary>
        public bool TryAnchorAtT(float t, out string hostId, out float anchorT)
            => TryAnchorAt(Mathf.Lerp(_u0, _u1, Mathf.Clamp01(t)), BranchAt(t), out hostId, out anchorT);

        /// <summary>
        /// Where a new rider belongs. A free spot is kept as it is. A spot another rider already holds
        /// steps forward by at most one and a half rider widths, and at most half the way to the next
        /// thing on the host; if there is no room, or the step would land on another host, the rider
        /// stacks on the spot.
        /// </summary>
        public bool TryAnchorForNewRider(float t, out string hostId, out float anchorT, out float placedT)
        {
            // The requested fraction is the answer unless the spot turns out to be taken.
            placedT = Mathf.Clamp01(t);
            if (!TryAnchorAtT(placedT, out hostId, out anchorT)) return false;

            float u = Mathf.Lerp(_u0, _u1, placedT);
            // A spot is taken only by a rider slot within RIDER_W of it; diamonds and arrows never
            // block it.
            if (!IsTaken(u)) return true;

            // The room ahead runs to the nearest slot beyond u on any lane, else to the host's
            // end.
            float span = NextObstacleU(u, hostId) - u;
            if (span <= 0f)
            {
                Debug.Log("[Rider] spot on " + hostId + " is taken and there is nothing ahead of it to step into — stacking instead.");
                return true; // nothing free ahead of it, so stacking is the right answer
            }

            // The stride is 25.5 units. With 30 units of room the rider steps 15, half the way;
            // with 80 units it steps the full 25.5.
            float stride = NEW_RIDER_STEP * RIDER_W;
            float step = Mathf.Min(stride, span * 0.5f);
            float u2 = u + step;
            float t2 = TForU(u2);
            // If the new fraction has no host, or a different one, the rider keeps the original
            // spot and stacks on the rider already there.
            if (!TryAnchorAtT(t2, out string hostId2, out float anchorT2))
                return true;
            if (hostId2 != hostId)
            {
                Debug.Log("[Rider] spot on " + hostId + " is taken, but stepping forward would land on " + hostId2 + " — stacking instead.");
                return true;
            }
            Debug.Log("[Rider] spot on " + hostId + " is taken — stepping forward "
                + $"t {anchorT:0.###} -> {anchorT2:0.###} "
                + $"({step:0.#}px of a {stride:0.#}px stride, "
                + $"{span:0.#}px to the next thing).");
            anchorT = anchorT2;
            placedT = t2;
            return true;
        }

        /// <summary>
        /// Riders off the previewed route have no slot, so they never count as holding a spot.
        /// </summary>
        private bool IsTaken(float u)
        {
            foreach (var s in _slots)
                if (s.IsRider && Mathf.Abs(s.U - u) < RIDER_W)
                    return true;
            return false;
        }

        /// <summary>
        /// An unknown host ends the search at the stem's padded end. Slots within AHEAD_EPS of u
        /// are ignored, so a rider exactly on the spot does not count as the next thing.
        /// </summary>
        private float NextObstacleU(float u, string hostId)
        {
            float end = _cars.TryGetValue(hostId ?? "", out var c) ? c.U1 : _u1;
            foreach (var s in _slots)
                if (s.U > u + AHEAD_EPS && s.U < end) end = s.U;
            return end;
        }

        /// <summary>
        /// A blank or missing page name reads as the localized "Untitled page".
        /// </summary>
        private void RefreshHeader(StoryRegistry reg, string sheetId)
        {
            if (_headerLabel == null) return;

            var sheet = string.IsNullOrEmpty(sheetId) ? null : reg.GetSheet(sheetId);
            string name = sheet != null && !string.IsNullOrWhiteSpace(sheet.name) ? sheet.name.Trim() : Loc.T("Untitled page");
            string number = RouteNumbering.GetSheetNumber(sheetId);
            // Page 3 named "Harbour" reads "3. Harbour"; a page without a number shows the name
            // alone.
            _headerLabel.text = string.IsNullOrEmpty(number) ? name : number + ". " + name;
        }

        // =========================== Playhead ===========================

        /// <summary>Where the playhead is along the stem, in U.</summary>
        public float PlayheadU => Mathf.Lerp(_u0, _u1, _playheadT);

        /// <summary>The parameter for a point on the stem.</summary>
        public float TForU(float u) => _u1 > _u0 ? Mathf.Clamp01((u - _u0) / (_u1 - _u0)) : 0f;

        /// <summary>The branch of the last non-rider slot at or before <paramref name="t"/>, or empty
        /// once the point is past the end of that branch's lane.</summary>
        public string BranchAt(float t)
        {
            // On a padded stem from 0 to 1000, t 0.5 is u 500. The last non-rider slot at or
            // before 500 gives its branch; with no such slot the answer is the stem.
            float u = Mathf.Lerp(_u0, _u1, Mathf.Clamp01(t));
            string id = "";
            float best = float.NegativeInfinity;
            foreach (var s in _slots)
            {
                // Only slots at or before u are candidates, and the later of two wins. On a tie in
                // U, the slot later in the list wins.
                if (s.IsRider || s.U > u || s.U < best) continue;
                best = s.U;
                id = s.Branch ?? "";
            }
            // A lane that has already ended before u hands the point back to the stem.
            if (!string.IsNullOrEmpty(id))
                foreach (var lane in _lanes)
                    if (lane.CaseId == id && u > lane.U1) { id = ""; break; }
            return id;
        }

        /// <summary>Which moment the playhead is on.</summary>
        public string SelectedId => Pick(false);

        /// <summary>As <see cref="SelectedId"/>, but never a rejoin marker.</summary>
        public string ReachedId => Pick(true);

        /// <summary>
        /// Returns null when there are no slots; otherwise the nearest slot wins, however far away
        /// it is.
        /// </summary>
        private string Pick(bool skipGhosts)
        {
            // A parked piece keeps the selection while the playhead stays within its half-width,
            // even if another slot lies nearer.
            if (!string.IsNullOrEmpty(_pinned) && IsOver(_pinned)) return _pinned;

            float u = PlayheadU;

            // A rider the playhead is over wins over the piece it stands on.
            string rider = null;
            float rider_best = float.PositiveInfinity;
            foreach (var s in _slots)
            {
                if (!s.IsRider) continue;
                float d = Mathf.Abs(u - s.U);
                // A rider counts only when the playhead lies within its half-width, and the
                // nearest such rider wins.
                if (d <= s.Half && d < rider_best) { rider_best = d; rider = s.Id; }
            }
            if (!string.IsNullOrEmpty(rider)) return rider;

            // Otherwise the nearest slot.
            string id = null;
            // With skipGhosts set, rejoin slots are passed over, so the nearest real piece is
            // returned.
            float best = float.PositiveInfinity;
            foreach (var s in _slots)
            {
                if (skipGhosts && s.Ghost) continue;
                float d = Mathf.Abs(s.U - u);
                if (d < best) { best = d; id = s.Id; }
            }
            return id;
        }

        /// <summary>The Moment id of the place where a fork's cases come back together.</summary>
        private static string RejoinId(string forkId) => forkId + "|rejoin";

        /// <summary>
        /// The car on the playhead's branch that contains the playhead, else the last one that ends
        /// before it.
        /// </summary>
        public string CarUnderPlayhead()
        {
            // The branch comes from BranchAt, so on a lane the search ignores stem cars. With cars
            // at 100..200 and 250..400 on the playhead's lane, u 220 returns the first car and u
            // 260 the second.
            float u = PlayheadU;
            string col = BranchAt(_playheadT) ?? "";

            string at = null;
            float past = float.NegativeInfinity;
            foreach (var kv in _cars)
            {
                var c = kv.Value;
                if ((c.CaseId ?? "") != col) continue;
                if (u >= c.U0 && u < c.U1) return c.Id;
                if (c.U1 <= u && c.U1 > past) { past = c.U1; at = c.Id; }
            }
            return at;
        }

        /// <summary>
        /// Keeps the pin only while the playhead is still within that slot's half-width.
        /// </summary>
        private void ReleasePinIfLeft()
        {
            if (!string.IsNullOrEmpty(_pinned) && !IsOver(_pinned)) _pinned = null;
        }

        /// <summary>
        /// Whether the playhead is within the half-width of the given slot.
        /// </summary>
        public bool IsOver(string elementId)
        {
            // Only the first slot with the id is tested, so a duplicate id is judged by its
            // earliest slot.
            if (string.IsNullOrEmpty(elementId)) return false;

            float u = PlayheadU;
            foreach (var s in _slots)
                if (s.Id == elementId)
                    return Mathf.Abs(u - s.U) <= s.Half;
            return false;
        }

        /// <summary>The stem parameter of a slot.</summary>
        private bool TryFindT(string elementId, out float t)
        {
            // The first slot with the id decides the result; an id with no slot, because it is off
            // the route, fails.
            t = 0f;
            if (string.IsNullOrEmpty(elementId)) return false;
            foreach (var s in _slots)
                if (s.Id == elementId) { t = TForU(s.U); return true; }
            return false;
        }

        /// <summary>The ink between two cross positions, in whichever direction the story runs.</summary>
        private void DrawCross(float u, float vA, float vB, bool route)
        {
            // Spans under half a unit are not drawn, and the line is centred between the two cross
            // positions.
            float across = Mathf.Abs(vB - vA);
            if (across < 0.5f) return;
            Ink(u, (vA + vB) * 0.5f, route ? ROUTE_LINE_PX : LINE_PX, across, route);
        }

        /// <summary>
        /// Route ink is the full colour at the heavier weight, and other ink is half-transparent at
        /// the ordinary weight.
        /// </summary>
        private void Ink(float u, float v, float along, float across, bool route)
        {
            Quad(route ? "Route" : "Line", u, v, along, across,
                route ? Palette.Blackboard.Ink : Palette.WithAlpha(Palette.Blackboard.Ink, 0.5f));
        }

        /// <summary>
        /// Sizes are taken as magnitudes, so the two ends may be passed in either order.
        /// </summary>
        private GameObject Quad(string name, float u, float v, float along, float across, Color ink)
        {
            var (x, y) = TimelineLayout.ToLocal(u, v, _direction, _uMid);
            var (w, h) = TimelineLayout.ToSize(Mathf.Abs(along), Mathf.Abs(across), _direction);
            var obj = NewRect(name, x, y, w, h);
            var c = obj.AddComponent<Cutout>();
            c.color = ink;
            c.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            c.raycastTarget = false;
            return obj;
        }

        /// <summary>
        /// The line runs from the rail's cross position, 72, down to 74 units below the layout's
        /// VHalf, and is centred between them. With a VHalf of 60 it reaches -134, spanning 206
        /// units.
        /// </summary>
        private void DrawPlayhead(float vHalf)
        {
            // From the rail down past the lowest lane.
            float low = -44f - vHalf - 30f;
            // Only the cross position is fixed here; PlacePlayhead sets the along position again
            // on every move.
            float mid = (RAIL_CROSS + low) * 0.5f;
            float across = RAIL_CROSS - low;
            var (rw, rh) = TimelineLayout.ToSize(PLAYHEAD_PX, across, _direction);
            var (x, y) = TimelineLayout.ToLocal(PlayheadU, mid, _direction, _uMid);

            var host = new GameObject("Playhead");
            host.transform.SetParent(_root, false);
            _playRect = host.AddComponent<RectTransform>();
            _playRect.anchorMin = _playRect.anchorMax = new Vector2(0.5f, 0.5f);
            _playRect.pivot = new Vector2(0.5f, 0.5f);
            _playRect.sizeDelta = new Vector2(rw, rh);
            _playRect.anchoredPosition = new Vector2(x, y);
            // Added to _spawned, so the next Clear removes it even though it hangs off _root
            // rather than _chart.
            _spawned.Add(host);

            // Two faded tints wide of the ink, from the widest in, so the line reads with soft edges.
            for (int i = 2; i >= 1; i--)
                Bloom(_playRect, PLAYHEAD_PX + GLOW_PX * i, across,
                    Palette.WithAlpha(Palette.RouteHighlight, i == 2 ? 0.1f : 0.22f));

            // The solid core comes last so it draws over both tints.
            Bloom(_playRect, PLAYHEAD_PX, across, Palette.RouteHighlight);
        }

        /// <summary>
        /// A centred child of the given size and colour that does not take raycasts.
        /// </summary>
        private void Bloom(RectTransform parent, float along, float across, Color ink)
        {
            var (w, h) = TimelineLayout.ToSize(along, across, _direction);
            var host = new GameObject("Bloom");
            host.transform.SetParent(parent, false);
            var rt = host.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = Vector2.zero;
            var c = host.AddComponent<Cutout>();
            c.color = ink;
            c.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            c.raycastTarget = false;
        }

        /// <summary>
        /// Moves the playhead line and the handle to the playhead, then splits the rail at it. The
        /// line's cross coordinate is kept.
        /// </summary>
        private void PlacePlayhead()
        {
            bool v = TimelineLayout.IsVertical(_direction);
            // The ends and the playhead are measured along the band's own axis, so this works
            // whichever way the story runs on screen.
            float ot = Along(PlayheadU, v);
            float p0 = Along(_u0, v), p1 = Along(_u1, v);
            if (_playRect != null)
                _playRect.anchoredPosition = v
                    ? new Vector2(_playRect.anchoredPosition.x, ot)
                    : new Vector2(ot, _playRect.anchoredPosition.y);
            if (_handleRect != null)
                _handleRect.anchoredPosition = v ? new Vector2(0f, ot) : new Vector2(ot, 0f);

            // The stem as two coloured halves at the playhead.
            Half(_railPast, p0, ot, v);
            Half(_railAhead, ot, p1, v);

            // Scrub chevrons just beyond each end of the stem.
            float off = 24.8f * (p1 >= p0 ? 1f : -1f);
            // The chevrons sit 24.8 px outside each end. The sign follows the axis, so when U runs
            // toward lower screen values they land outside rather than inside the stem.
            Park(_scrubBack, p0 - off, v);
            Park(_scrubOn,  p1  + off, v);
        }

        /// <summary>
        /// Sets only the along-axis position and zeroes the other axis, which puts it on the rail's
        /// centre line.
        /// </summary>
        private static void Park(RectTransform rt, float along, bool vertical)
        {
            if (rt == null) return;
            rt.anchoredPosition = vertical ? new Vector2(0f, along) : new Vector2(along, 0f);
        }

        /// <summary>
        /// The along-axis screen coordinate of a stem position on the stem itself (v 0).
        /// </summary>
        private float Along(float u, bool vertical)
        {
            var (x, y) = TimelineLayout.ToLocal(u, 0f, _direction, _uMid);
            return vertical ? y : x;
        }

        /// <summary>One rail half, spanning from <paramref name="from"/> to <paramref name="to"/>.</summary>
        private static void Half(RectTransform rt, float from, float to, bool vertical)
        {
            // From 120 to 480 gives a 360-long bar centred at 300; the order of the two ends does
            // not matter.
            if (rt == null) return;
            float extent = Mathf.Abs(to - from);
            float a = (from + to) * 0.5f;
            rt.sizeDelta = vertical ? new Vector2(RAIL_PX, extent) : new Vector2(extent, RAIL_PX);
            rt.anchoredPosition = vertical ? new Vector2(0f, a) : new Vector2(a, 0f);
        }

        // =========================== Cursor ===========================

        public void ApplyCursor()
        {
            // Nothing changes while the same id stays selected, which avoids restarting the swell
            // on every move.
            string want = SelectedId;
            if (want == _lit) return;

            // The departing one shrinks back while the arriving one grows.
            if (!string.IsNullOrEmpty(_lit) && _moments.TryGetValue(_lit, out var was)) was.Want = false;
            _lit = want;
            if (!string.IsNullOrEmpty(want) && _moments.TryGetValue(want, out var now)) now.Want = true;
        }

        /// <summary>A piece was pressed: reports the start of a gesture, moves the playhead to the
        /// piece and lets it swell at once. <see cref="OnGestureEnded"/> reports whether anything
        /// moved since.</summary>
        public void PressMoment(string id)
        {
            // OnGestureBegan fires even when the id has no slot. The playhead request is raised
            // only when the piece has a slot.
            OnGestureBegan?.Invoke();
            if (TryFindT(id, out float t)) OnPlayheadMoved?.Invoke(t);

            // The new piece swells at once, without waiting for the playhead to arrive. Ids
            // without a Moment still become _lit, so ApplyCursor will not redo them.
            if (string.IsNullOrEmpty(id) || id == _lit) return;
            if (!string.IsNullOrEmpty(_lit) && _moments.TryGetValue(_lit, out var was)) was.Want = false;
            _lit = id;
            if (_moments.TryGetValue(id, out var now)) now.Want = true;
        }

        /// <summary>Puts the playhead at <paramref name="t"/> and updates which Moment is lit.</summary>
        public void MovePlayhead(float t)
        {
            // The only path, besides Refresh, that actually moves the playhead.
            _playheadT = Mathf.Clamp01(t);
            PlacePlayhead();
            ReleasePinIfLeft();
            ApplyCursor();
        }

        // =========================== Drawing ===========================

        private static bool Lit(TimelineLayout.Car car, HashSet<string> onRoute)
            => onRoute.Contains(car.Id) || (!string.IsNullOrEmpty(car.CaseId) && onRoute.Contains(car.CaseId));

        private void DrawCar(TimelineLayout.Car car, Element el, bool onRoute)
        {
            // Pieces off the route are drawn at half alpha in every colour.
            float fade = onRoute ? 1f : 0.5f;
            var tri = Palette.GetTriple(el.elementType);
            var light = Palette.WithAlpha(tri.Highlight, fade);
            var dark = Palette.WithAlpha(tri.Shadow, fade);

            var (x, y) = TimelineLayout.ToLocal(car.Mid, car.V, _direction, _uMid);
            var (w, h) = TimelineLayout.ToSize(car.Length, car.Thickness, _direction);
            var obj = NewRect("Car_" + el.id, x, y, w, h);
            var c = obj.AddComponent<Cutout>();
            c.color = dark;
            c.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // The dark outline takes presses for the car, and the inner fill does not.
            c.raycastTarget = true;
            // A case car reports its fork as the id and itself as the branch; any other car
            // reports itself with no branch.
            obj.AddComponent<CarClick>().Bind(
                el.IsCase ? el.forkId : el.id,
                el.IsCase ? el.id : null);
            var fill = new GameObject("Fill");
            fill.transform.SetParent(obj.transform, false);
            var fillRt = fill.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            // The fill sits BORDER_PX in from each side, leaving a 3 px dark outline.
            fillRt.offsetMin = new Vector2(BORDER_PX, BORDER_PX);
            fillRt.offsetMax = new Vector2(-BORDER_PX, -BORDER_PX);
            var fImg = fill.AddComponent<Cutout>();
            fImg.color = light;
            fImg.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            fImg.raycastTarget = false;

            // Doors and exits name the page across, a merging fork reads as paths rejoining, and
            // anything else uses its type's word.
            string text = car.Kind == TimelineLayout.CarKind.Door ? DoorLabel(el, arriving: true)
                        : car.Kind == TimelineLayout.CarKind.Exit ? DoorLabel(el, arriving: false)
                        : car.Kind == TimelineLayout.CarKind.Merge && el.IsFork ? Loc.T("Paths rejoin")
                        : BlockLabel(el);

            // A car too short for words shows none.
            float length = TimelineLayout.IsVertical(_direction) ? h : w;
            // A car shorter along the stem than RAIL_HIT_PX, or one with no word, is left
            // unlabelled.
            if (string.IsNullOrEmpty(text) || length < RAIL_HIT_PX) return;

            // The label sits on the side of the car away from its Moment.
            var labelRt = new GameObject("Label").AddComponent<RectTransform>();
            labelRt.SetParent(fill.transform, false);
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            const float inLabel = 2f;
            labelRt.offsetMin = new Vector2(4f, inLabel);
            labelRt.offsetMax = new Vector2(-4f, -inLabel);
            bool vL = TimelineLayout.IsVertical(_direction);
            float seatLabel = RiderSeating.MomentT(el);
            // On a car 200 long with its Moment at 0.25, the label starts 64.5 in from the low end
            // (50 + 10.5 + 4). At 0.75 it stops 64.5 short of the high end.
            float reach = length * (seatLabel <= 0.5f ? seatLabel : 1f - seatLabel) + DIAMOND_W * 0.5f + 4f;
            if (seatLabel <= 0.5f)
                labelRt.offsetMin = vL ? new Vector2(4f, reach) : new Vector2(reach, inLabel);
            else
                labelRt.offsetMax = vL ? new Vector2(-4f, -reach) : new Vector2(-reach, -inLabel);

            var t = labelRt.gameObject.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = LABEL_FONT;
            // Long words shrink down to size 9 before the ellipsis cuts them.
            t.enableAutoSizing = true;
            t.fontSizeMin = 9f;
            t.fontSizeMax = LABEL_FONT;
            t.color = Palette.WithAlpha(tri.Shadow, fade);
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis; t.raycastTarget = false;
        }

        /// <summary>A door says where it leads: arriving names the page it comes from, leaving the
        /// page the story goes to next.</summary>
        private static string DoorLabel(Element el, bool arriving)
        {
            // A turn without a paired turn on another page reads only as the page's beginning or
            // end.
            string otherSheetId = OtherSideSheetId(el);
            if (string.IsNullOrEmpty(otherSheetId))
                return Loc.T(arriving ? "Sheet begins" : "Sheet ends");
            if (!arriving) return Loc.F("Proceed to {0}", SheetName(otherSheetId));
            return Loc.F("Arrive from {0}", SheetName(otherSheetId));
        }

        /// <summary>
        /// Prefers the quoted page name, then "sheet" with its number, then a generic "another
        /// page".
        /// </summary>
        private static string SheetName(string sheetId)
        {
            var sheet = StoryRegistry.Instance?.GetSheet(sheetId);
            if (sheet != null && !string.IsNullOrWhiteSpace(sheet.name)) return "\"" + sheet.name.Trim() + "\"";
            var number = RouteNumbering.GetSheetNumber(sheetId);
            if (!string.IsNullOrEmpty(number)) return Loc.F("sheet {0}", number);
            return Loc.T("another page");
        }

        /// <summary>A door or an end that opens on another page through its paired turn.</summary>
        private static bool LeadsAway(TimelineLayout.Car car, Element el)
            => (car.Kind == TimelineLayout.CarKind.Door || car.Kind == TimelineLayout.CarKind.Exit)
               && !string.IsNullOrEmpty(OtherSideSheetId(el));

        /// <summary>The page on the other side of a turn, or null when it has no paired turn.</summary>
        private static string OtherSideSheetId(Element el)
        {
            // Only turns can lead across; a pair whose partner is missing counts as having no
            // other side.
            if (el == null || el.elementType != ElementType.Turn) return null;
            var other = StoryRegistry.Instance?.GetElement(el.pairedTurnId);
            if (other == null) return null;
            return other.sheetId;
        }

        /// <summary>
        /// Draws the Moment as an arrow for a door or end leading to another page, and as a diamond
        /// otherwise. On-route Moments are registered for swelling.
        /// </summary>
        private void DrawDiamond(TimelineLayout.Car car, Element el, string momentId, float u, float along, bool onRoute)
        {
            float fade = onRoute ? 1f : 0.5f;
            bool arriving = car.Kind == TimelineLayout.CarKind.Door;
            bool leadsAway = LeadsAway(car, el);
            var tri = Palette.GetTriple(el.elementType);
            var (x, y) = TimelineLayout.ToLocal(u, car.V, _direction, _uMid);
            var (w, h) = TimelineLayout.ToSize(along, car.Thickness * DIAMOND_TALL, _direction);

            var obj = NewRect("Moment_" + momentId, x, y, w, h);
            var edge = obj.AddComponent<Cutout>();
            edge.color = Palette.WithAlpha(tri.Shadow, fade);
            edge.raycastTarget = true;
            // An arrow goes to the other page when tapped, while a diamond moves the playhead or
            // changes the route.
            if (leadsAway)
                obj.AddComponent<TurnClick>().Bind(el.id);
            else
                obj.AddComponent<MomentClick>().Bind(this, momentId, el.IsCase ? el.forkId : el.id, el.IsCase ? el.id : null);

            var fill = new GameObject("Fill");
            fill.transform.SetParent(obj.transform, false);
            var fillRt = fill.AddComponent<RectTransform>();
            fillRt.anchorMin = fillRt.anchorMax = new Vector2(0.5f, 0.5f);
            fillRt.pivot = new Vector2(0.5f, 0.5f);
            var fillCut = fill.AddComponent<Cutout>();
            fillCut.color = Palette.WithAlpha(tri.Standard, fade);
            fillCut.raycastTarget = false;

            // An arrow points along the story when leaving and against it when arriving.
            bool vertical = TimelineLayout.IsVertical(_direction);
            // Whether U grows toward higher screen values. An arriving arrow points against that
            // way and a leaving arrow along it.
            bool forward = Along(car.U1, vertical) >= Along(car.U0, vertical);
            var m = new Moment
            {
                Rect = obj.GetComponent<RectTransform>(),
                Edge = edge,
                FillRect = fillRt,
                Fill = fillCut,
                W = w, H = h,
                Shape = leadsAway ? Cut.Arrow : Cut.Rhombus,
                PointsHigh = arriving ? !forward : forward,
                Vertical = vertical,
                Ink = edge.color,
            };
            // Only on-route Moments can swell; faded ones are drawn once, at rest.
            if (onRoute) _moments[momentId] = m;
            Redraw(m);

            if (!leadsAway) return;

            // The page number is printed inside the arrow's fill only when the other page has one.
            string number = RouteNumbering.GetSheetNumber(OtherSideSheetId(el));
            if (string.IsNullOrEmpty(number)) return;

            var num = new GameObject("Number");
            num.transform.SetParent(fill.transform, false);
            var nt = num.AddComponent<RectTransform>();
            nt.anchorMin = Vector2.zero;
            nt.anchorMax = Vector2.one;
            nt.offsetMin = Vector2.zero;
            nt.offsetMax = Vector2.zero;
            var label = num.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetSecondaryTMPFontAsset();
            if (font != null) label.font = font;
            label.text = number;
            label.fontSize = SMALL_FONT;
            label.color = Palette.WithAlpha(tri.Shadow, fade);
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
        }

        /// <summary>Registers a rider's shape so Tick owns its swell.</summary>
        private void Register(string id, GameObject obj, Cutout edge, float w, float h, Color ink)
        {
            // Riders keep a plain rectangle with no separate fill, so Redraw only resizes and
            // recolours their outline.
            var m = new Moment
            {
                Rect = obj.GetComponent<RectTransform>(),
                Edge = edge,
                W = w, H = h,
                Shape = Cut.Rect,
                Ink = ink,
            };
            _moments[id] = m;
            // A rider drawn while it is already the lit id starts fully swollen instead of
            // animating in.
            if (id == _lit) { m.Want = true; m.Phase = 1f; }
            Redraw(m);
        }

        /// <summary>
        /// Draws a Moment at its current phase: the whole shape grows and its outline lightens, and a
        /// shaped fill is held in from the outline by a margin that widens with the swell.
        /// </summary>
        private static void Redraw(Moment m)
        {
            // Eases the phase with a smoothstep curve, scales the outline's size and lightens its
            // colour toward off-white. For non-rectangular Moments it then refits the fill inside
            // the outline.
            if (m?.Rect == null || m.Edge == null) return;

            float p = m.Phase;
            // Smoothstep: phase 0.25 eases to 0.156, 0.5 to 0.5 and 1 to 1.
            float eased = p * p * (3f - 2f * p);

            // At full swell a 21 by 44.2 diamond grows to 29.8 by 62.8.
            float grow = Mathf.Lerp(1f, MOMENT_GROW, eased);
            float edgeW = m.W * grow;
            float edgeH = m.H * grow;
            m.Rect.sizeDelta = new Vector2(edgeW, edgeH);

            // Ink is the resting outline colour kept at draw time, so every step lerps from the
            // same start.
            m.Edge.color = Color.Lerp(m.Ink, Palette.OffWhite, eased);
            Carve(m.Edge, m.Shape, edgeW, edgeH, m.PointsHigh, m.Vertical);

            if (m.FillRect == null || m.Shape == Cut.Rect) return;

            // The margin widens from 3 to 7 px. For a 29.8-wide outline at full swell the fill is
            // 15.8 wide, and it never drops below 1 px.
            float inset = Mathf.Lerp(BORDER_PX, GLOW_PX, eased);
            float fw = Mathf.Max(1f, edgeW - inset * 2f);
            float fh = Mathf.Max(1f, edgeH - inset * 2f);
            m.FillRect.sizeDelta = new Vector2(fw, fh);
            Carve(m.Fill, m.Shape, fw, fh, m.PointsHigh, m.Vertical);
        }

        /// <summary>Cuts a rectangle into the given shape by moving its corners in.</summary>
        private static void Carve(Cutout img, Cut shape, float w, float h, bool pointsHigh, bool vertical)
        {
            // The four offsets are applied through Cutout.SetCorners; zero offsets leave a plain
            // rectangle.
            if (img == null) return;

            switch (shape)
            {
                case Cut.Rhombus:
                    // Half-width and half-height offsets meet at the middle of each side, which
                    // leaves a diamond.
                    img.SetCorners(new Vector2(w * 0.5f, 0f), new Vector2(0f, h * 0.5f), new Vector2(0f, -h * 0.5f), new Vector2(-w * 0.5f, 0f));
                    return;
                case Cut.Arrow:
                    if (vertical)
                    {
                        // In a vertical layout half the width is taken from one pair of corners,
                        // so the arrow's point is on the side pointsHigh picks.
                        var cut = new Vector2(pointsHigh ? -w * 0.5f : w * 0.5f, 0f);
                        img.SetCorners(pointsHigh ? Vector2.zero : cut, pointsHigh ? Vector2.zero : cut, pointsHigh ? cut : Vector2.zero, pointsHigh ? cut : Vector2.zero);
                        return;
                    }
                    // In a horizontal layout half the height is taken from one pair of corners, so
                    // the arrow's point is on the side pointsHigh picks.
                    float half = h * 0.5f;
                    img.SetCorners(
                        pointsHigh ? Vector2.zero : new Vector2(0f, half),
                        pointsHigh ? new Vector2(0f, half) : Vector2.zero,
                        pointsHigh ? Vector2.zero : new Vector2(0f, -half),
                        pointsHigh ? new Vector2(0f, -half) : Vector2.zero);
                    return;
                default:
                    img.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                    return;
            }
        }

        /// <summary>Glide every Moment's phase toward its want state. Call with the frame dt.</summary>
        public void Tick(float dt)
        {
            // Must be called every frame for the swell to play; a zero or negative dt does
            // nothing.
            if (_moments.Count == 0 || dt <= 0f) return;
            // A full swell takes SWELL_S seconds; at 60 frames a second each frame moves the phase
            // by about 0.128, about eight frames end to end.
            float step = dt / SWELL_S;
            foreach (var m in _moments.Values)
            {
                float want = m.Want ? 1f : 0f;
                if (!Mathf.Approximately(m.Phase, want))
                {
                    m.Phase = Mathf.MoveTowards(m.Phase, want, step);
                    Redraw(m);
                }
            }
        }

        /// <summary>
        /// Draws a rider as a rectangle with a BORDER_PX outline. Its rect is stored for MoveOrb,
        /// and it gets an OrbDrag so it can be pressed and dragged.
        /// </summary>
        private void DrawRider(Element el, float u, float v, bool onRoute)
        {
            float fade = onRoute ? 1f : 0.5f;
            var tri = Palette.GetTriple(el.elementType);

            // A rider whose host car is unknown gets a thickness of 40 to scale from.
            float thickness = _cars.TryGetValue(el.anchorId ?? "", out var host) ? host.Thickness : 40f;

            var (x, y) = TimelineLayout.ToLocal(u, v, _direction, _uMid);
            var (w, h) = TimelineLayout.ToSize(RIDER_W, thickness * RIDER_TALL, _direction);
            var obj = NewRect("Rider_" + el.id, x, y, w, h);

            // Stored whether or not the rider is lit, so MoveOrb can move faded riders too.
            _orbRects[el.id] = obj.GetComponent<RectTransform>();

            var cut = obj.AddComponent<Cutout>();
            cut.color = Palette.WithAlpha(tri.Shadow, fade);
            cut.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            cut.raycastTarget = true;

            obj.AddComponent<OrbDrag>().Bind(this, el.id, el.branchId);

            var fill = new GameObject("Fill");
            fill.transform.SetParent(obj.transform, false);
            var fRt = fill.AddComponent<RectTransform>();
            fRt.anchorMin = Vector2.zero;
            fRt.anchorMax = Vector2.one;
            fRt.offsetMin = new Vector2(BORDER_PX, BORDER_PX);
            fRt.offsetMax = new Vector2(-BORDER_PX, -BORDER_PX);
            var fill2 = fill.AddComponent<Cutout>();
            fill2.color = Palette.WithAlpha(tri.Standard, fade);
            fill2.SetCorners(Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            fill2.raycastTarget = false;

            // The outline colour at draw time becomes the resting ink for the swell.
            if (onRoute)
            {
                Register(el.id, obj, cut, w, h, cut.color);
            }
        }

        /// <summary>
        /// Case types share their fork's word; types not listed get no label.
        /// </summary>
        private static string BlockLabel(Element el)
        {
            switch (el.elementType)
            {
                case ElementType.Frame: return Loc.T("Frame");
                case ElementType.Dialogue: return Loc.T("Dialogue");
                case ElementType.Description: return Loc.T("Description");
                case ElementType.Sound: return Loc.T("Sound");
                case ElementType.Action: return Loc.T("Action");
                case ElementType.Beginning: return Loc.T("Beginning");
                case ElementType.Turn: return TurnLabel(el);
                case ElementType.EndOfChapter: return Loc.T("The end");
                case ElementType.Homecoming: return Loc.T("Merge path");
                case ElementType.ChoiceCase:
                case ElementType.Choice: return Loc.T("Choice");
                case ElementType.RiskCase:
                case ElementType.Risk: return Loc.T("Random");
                case ElementType.EvaluateCase:
                case ElementType.Evaluate: return Loc.T("Evaluate");
                default: return "";
            }
        }

        /// <summary>
        /// A turn's word, with the number of the page its partner is on when it has one.
        /// </summary>
        private static string TurnLabel(Element el)
        {
            // A paired turn whose partner sits on a numbered page gets the number appended to its
            // word, as in "{word} to 3".
            string word = Loc.T(el.IsTurnSourceHalf ? "Miriro" : "Previous");
            if (string.IsNullOrEmpty(el.pairedTurnId)) return word;
            var partner = StoryRegistry.Instance?.GetElement(el.pairedTurnId);
            var number = partner != null ? RouteNumbering.GetSheetNumber(partner.sheetId) : null;
            return string.IsNullOrEmpty(number) ? word : Loc.F("{0} to {1}", word, number);
        }

        /// <summary>
        /// Everything drawn here is a centred child of the chart, placed from its centre and
        /// tracked in _spawned for Clear.
        /// </summary>
        private GameObject NewRect(string name, float x, float y, float w, float h)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(_chart, false);
            var rt = obj.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, y);
            _spawned.Add(obj);
            return obj;
        }

        /// <summary>
        /// The story position under a screen point, measured with the same ruler the chart is drawn with.
        /// </summary>
        private float UUnder(Vector2 screen)
        {
            // Uses no camera (null), with the same midpoint and direction conversion that drew the
            // chart.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_chart, screen, null, out var local);
            return TimelineLayout.ToU(local, _direction, _uMid);
        }

        /// <summary>The branch under a screen point: the nearest lane spanning that place, or the stem
        /// (empty) when the stem is nearer.</summary>
        public string BranchUnder(Vector2 screen)
        {
            // Picks the nearest lane whose span covers the pointer. The stem is at v 0 and starts
            // as the best, so it wins ties.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_chart, screen, null, out var local);
            float u = TimelineLayout.ToU(local, _direction, _uMid);
            float v = TimelineLayout.ToV(local, _direction);

            string id = "";
            // Pointer at v 30 with a lane at v 45: the lane is 15 away and the stem 30, so the
            // lane wins. At v 20 the stem wins instead.
            float best = Mathf.Abs(v);
            foreach (var lane in _lanes)
            {
                if (u < lane.U0 || u > lane.U1) continue;
                float d = Mathf.Abs(v - lane.V);
                if (d < best) { best = d; id = lane.CaseId; }
            }
            return id;
        }

        // =========================== Interaction ===========================

        /// <summary>Jumps the playhead to a moment; a moment not on the lit route cycles to a route
        /// that contains it.</summary>
        private void TapMoment(string momentId, string elementId, string branch)
        {
            // A moment with a slot is on the lit route, so it just moves the playhead. A moment
            // without one asks the view to switch to a route holding the element.
            if (TryFindT(momentId, out float t))
            {
                OnPlayheadMoved?.Invoke(t);
                return;
            }
            if (!string.IsNullOrEmpty(elementId))
                LayoutMakerViewMode.Instance?.CycleRouteContaining(elementId, branch);
        }

        /// <summary>The board: a band along the bottom of the screen.</summary>
        public static readonly Vector2 BandMin = new Vector2(0.045f, 0.015f);
        /// <summary>
        /// As fractions of the parent: 4.5% to 95.5% of the width and 1.5% to 30% of the height.
        /// </summary>
        public static readonly Vector2 BandMax = new Vector2(0.955f, 0.3f);

        /// <summary>
        /// Swell state for one on-route Moment or rider, kept from draw time so Redraw can resize
        /// it without rebuilding.
        /// </summary>
        private sealed class Moment
        {
            public RectTransform Rect;
            public Cutout Edge;
            public RectTransform FillRect;
            public Cutout Fill;
            public float W;
            public float H;
            public Cut Shape;
            public bool PointsHigh;
            public bool Vertical;
            public Color Ink;
            /// <summary>
            /// Phase runs from 0 at rest to 1 at full swell, and Tick moves it toward Want.
            /// </summary>
            public float Phase;
            public bool Want;
        }

        /// <summary>
        /// Runs its action on a click that was not a drag.
        /// </summary>
        private class Tap : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
        {
            private Action _act;
            public void Bind(Action act) => _act = act;

            /// <summary>
            /// Handling the press on this object stops it from passing up to a parent press
            /// handler.
            /// </summary>
            public void OnPointerDown(PointerEventData e) { }

            public void OnPointerClick(PointerEventData e)
            {
                // A drag that ends over the button is not counted as a tap.
                if (e.dragging) return;
                _act?.Invoke();
            }
        }

        /// <summary>
        /// Reports the held direction on press and 0 on release or when the pointer leaves, so a
        /// held arrow stops when dragged off.
        /// </summary>
        private class Hold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            private IllustratorTimeline _owner;
            private int _dir;

            public void Bind(IllustratorTimeline owner, int dir) { _owner = owner; _dir = dir; }

            public void OnPointerDown(PointerEventData e) => _owner?.OnScrubHeld?.Invoke(_dir);
            public void OnPointerUp(PointerEventData e) => _owner?.OnScrubHeld?.Invoke(0);
            public void OnPointerExit(PointerEventData e) => _owner?.OnScrubHeld?.Invoke(0);
        }

        /// <summary>
        /// Press and drag both report the fraction under the pointer; release ends the gesture with
        /// moved set to false.
        /// </summary>
        private class Scrubber : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            private IllustratorTimeline _owner;

            public void Bind(IllustratorTimeline owner) => _owner = owner;

            private void Move(PointerEventData e)
            {
                if (_owner == null) return;
                // The pointer is turned into U and then into a clamped fraction of the padded
                // stem, so dragging past an end pins it at 0 or 1.
                _owner.OnPlayheadMoved?.Invoke(_owner.TForU(_owner.UUnder(e.position)));
            }

            public void OnPointerDown(PointerEventData e)
                => Move(e);

            public void OnDrag(PointerEventData e)
                => Move(e);

            public void OnPointerUp(PointerEventData e)
                => _owner?.OnGestureEnded?.Invoke(false);
        }

        /// <summary>A press or drag on a rider. A press without a drag is a tap on it.</summary>
        private class OrbDrag : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            /// <summary>
            /// _moved records whether any drag event arrived between press and release.
            /// </summary>
            private IllustratorTimeline _owner;
            private string _id;
            private string _branch;
            private bool _moved;

            public void Bind(IllustratorTimeline owner, string id, string branch)
            {
                _owner = owner;
                _id = id;
                _branch = branch;
            }

            /// <summary>
            /// The press selects the rider at once through PressMoment.
            /// </summary>
            public void OnPointerDown(PointerEventData e)
            {
                _moved = false;
                _owner?.PressMoment(_id);
            }

            public void OnDrag(PointerEventData e)
            {
                if (_owner == null) return;
                _moved = true;
                // Reports the raw U and the branch under the pointer, not a fraction; MoveOrb is
                // not called here.
                _owner.OnOrbMoved?.Invoke(_id, _owner.UUnder(e.position), _owner.BranchUnder(e.position));
            }

            public void OnPointerUp(PointerEventData e)
            {
                // A release without a drag counts as a tap and is routed through TapMoment.
                _owner?.OnGestureEnded?.Invoke(_moved);
                if (!_moved) _owner?.TapMoment(_id, _id, _branch);
            }
        }

        /// <summary>A tap on a Moment moves the playhead to it.</summary>
        private class MomentClick : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
        {
            /// <summary>
            /// Holds the slot id to look up and the element and branch to fall back on when the
            /// Moment has no slot.
            /// </summary>
            private IllustratorTimeline _owner;
            private string _moment;
            private string _id;
            private string _branch;

            public void Bind(IllustratorTimeline owner, string moment, string id, string branch)
            {
                _owner = owner;
                _moment = moment;
                _id = id;
                _branch = branch;
            }

            /// <summary>
            /// Claims the press so it does not pass to a parent handler; the work happens on click.
            /// </summary>
            public void OnPointerDown(PointerEventData e) { }

            public void OnPointerClick(PointerEventData e)
            {
                if (e.dragging) return;
                // Drag releases are ignored, so only a clean tap moves the playhead or switches
                // the route.
                _owner?.TapMoment(_moment, _id, _branch);
            }
        }

        /// <summary>A tap on a car cycles to a route that contains it.</summary>
        private class CarClick : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
        {
            /// <summary>
            /// For a case car _id is its fork and _branch is the case, as set in DrawCar.
            /// </summary>
            private string _id;
            private string _branch;

            public void Bind(string id, string branch) { _id = id; _branch = branch; }

            public void OnPointerDown(PointerEventData e) { }

            public void OnPointerClick(PointerEventData e)
            {
                // Asks the view to switch to a route through this car.
                if (e.dragging || string.IsNullOrEmpty(_id)) return;
                LayoutMakerViewMode.Instance?.CycleRouteContaining(_id, _branch);
            }
        }

        /// <summary>A tap on a door to another page goes to its paired turn.</summary>
        private class TurnClick : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
        {
            /// <summary>
            /// Bound to the turn behind a door or end arrow.
            /// </summary>
            private string _id;
            public void Bind(string id) => _id = id;

            public void OnPointerDown(PointerEventData e) { }

            public void OnPointerClick(PointerEventData e)
            {
                var lm = LayoutMakerViewMode.Instance;
                var reg = StoryRegistry.Instance;
                // Needs the view, the registry, a bound id and a non-drag click.
                if (lm == null || reg == null || e.dragging || string.IsNullOrEmpty(_id)) return;
                var e2 = reg.GetElement(_id);
                if (e2 == null)
                    return;
                // A turn with a partner goes to that partner; any other element goes to itself.
                if (e2.elementType == ElementType.Turn && !string.IsNullOrEmpty(e2.pairedTurnId))
                    lm.NavigateToElement(e2.pairedTurnId, true);
                else
                    lm.NavigateToElement(_id, true);
            }
        }

        /// <summary>
        /// Shapes Carve can cut: a plain rectangle, a diamond, or an arrow pointing along the stem.
        /// </summary>
        private enum Cut
        {
            Rect = 0,
            Rhombus = 1,
            Arrow = 2,
        }

        /// <summary>
        /// A selectable place on the stem for one on-route piece or rider, as a plain struct
        /// rebuilt by each Refresh.
        /// </summary>
        public struct Slot
        {
            public string Id;
            public string Branch;
            public bool IsRider;
            /// <summary>
            /// Marks a fork's rejoin Moment, which ReachedId passes over.
            /// </summary>
            public bool Ghost;
            public float U;
            public float V;
            /// <summary>
            /// Half the piece's along-stem size: how near the playhead must be to count as over it.
            /// </summary>
            public float Half;
        }
    }
}
