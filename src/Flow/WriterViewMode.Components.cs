using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MiroRo.Data;
using MiroRo.Data.Undo;

namespace MiroRo.Flow
{
    public partial class WriterViewMode : MonoBehaviour
    {
        private partial class LineTag : MonoBehaviour { }

        /// Fades a silhouette's CanvasGroup toward Target over Duration, and
        /// destroys the object once it has faded fully out.
        private class SilhouetteFade : MonoBehaviour
        {
            public float Target = 1f;
            public float Duration = 0.5f;
            CanvasGroup _cg;

            void Awake() => _cg = GetComponent<CanvasGroup>();

            void Update()
            {
                if (_cg == null) { Destroy(gameObject); return; }   // host vanished mid-fade
                // A step of dt/Duration per frame makes a full 0→1 sweep last Duration seconds. At
                // Duration 0.5 and dt 0.016, the step is 0.032, about 31 frames. Unscaled time
                // keeps the fade running while timeScale is 0. A near-zero Duration jumps straight
                // to Target.
                float speed = Duration > 0.0001f
                    ? Time.unscaledDeltaTime / Duration : 1f;
                _cg.alpha = Mathf.MoveTowards(_cg.alpha, Target, speed);
                // Only a fade toward zero destroys the object. A fade-in stays alive at full
                // alpha.
                if (Target <= 0f && _cg.alpha <= 0f) Destroy(gameObject);
            }
        }

        /// Bottom-edge grip on a drawn case card: drag down/up to resize it. The
        /// cropped photo is re-cut to the new height rather than stretched.
        private class CardResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public WriterViewMode Owner;
            public string CaseId;
            public RectTransform CardRoot;
            public RawImage FrontCrop;   // re-cut per drag
            public float MinH, MaxH;
            float _startH, _grabY;

            public void OnBeginDrag(PointerEventData e)
            {
                if (Owner == null || Owner._stage == null) return;
                UndoSystem.Instance?.BeginGesture("resize the card");
                _startH = Owner.CaseCardHeight(CaseId);
                _grabY = Owner.StageTopLeft(Owner._stage, e).y;
                // A resize claims the drag grip exactly like a body drag does.
                Owner._draggingElementId = CaseId;   // active grip
            }
            public void OnDrag(PointerEventData e)
            {
                if (Owner == null || Owner._stage == null || CardRoot == null) return;
                float cur = Owner.StageTopLeft(Owner._stage, e).y;
                // Height is the start height plus how far the pointer moved down in stage space.
                // Starting at 300 with a grab at y 500, a pointer at 560 gives 360, before
                // clamping to [MinH, MaxH].
                float newHeight = Mathf.Clamp(_startH + (cur - _grabY), MinH, MaxH);
                Element el = StoryRegistry.Instance?.GetElement(CaseId);
                if (el != null) el.cardHeight = newHeight;
                CardRoot.sizeDelta = new Vector2(CardRoot.sizeDelta.x, newHeight);
                // Re-cut the photo to the new card height.
                if (FrontCrop != null)
                    FrontCrop.uvRect = CropUv(ResizeBaseCardSprite, newHeight / MaxH);
                // Resize the shadow too so its bottom edge tracks the card.
                var sh = CardRoot.Find("CardShadow") as RectTransform;
                // The shadow is kept 52 units taller than the card.
                if (sh != null) sh.sizeDelta = new Vector2(sh.sizeDelta.x, newHeight + 52f);
                Owner.ReleaseMembersOffCard(CaseId);        // a shrunk card may no longer contain them
                Owner.ReapplyElementBounds();               // case cards + every door
                Owner.RelabelOrderIfChanged();              // one RT may read before another
                Owner.RefreshSilhouettes(false);            // shrunk card may release a stack
                Owner.TrackCoverLive(Owner._stage);         // keep the cover in step
            }
            public void OnEndDrag(PointerEventData e)
            {
                // The undo gesture is ended before any early return.
                UndoSystem.Instance?.EndGesture();
                if (Owner == null) return;
                Owner._draggingElementId = null;
                StoryRegistry.Instance?.MarkDirty();
                Owner.BuildFilmstrip();                     // straighten the spring-back
            }
        }

        /// Arms once the pointer has left it, or after a couple of settled frames
        /// without a hover — so a control that appears under a resting cursor
        /// doesn't count as aimed at.
        private class HoverArm : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private bool _hovered;
            private int _frames;
            public bool Armed { get; private set; }
            public void OnPointerEnter(PointerEventData e) => _hovered = true;
            public void OnPointerExit(PointerEventData e) { _hovered = false; Armed = true; }
            void Update()
            {
                if (Armed) return;
                // The post-increment means the first two Updates never arm it. The third arms it
                // if not hovered. A cursor that stays hovered without exiting keeps it unarmed.
                if (_frames++ >= 2 && !_hovered) Armed = true;   // arm once settled, even if mouse came from above
            }
        }

        /// Drag a script card: reposition it on its page's sheet, riding zero or
        /// more dependent members along the same delta. Dropping it over the bin
        /// recycles it; dropping it over a sheet card on the map moves it there.
        private class WriterDraggable : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public WriterViewMode Owner;
            public string ElementId;
            public RectTransform Stage;
            public RectTransform Target;          // the transform to move (its CardRoot)
            public bool VerticalOnly;             // forced-case row: only Y moves
            private float _fixedLeft;
            private Vector2 _grab;                // pointer - card top-left, at grab
            private System.Collections.Generic.HashSet<string> _colliding;   // units the card overlapped at grab
            private System.Collections.Generic.List<string> _ridingMembers;  // resolved once at drag-begin (LIVE hand-off + commit)
            private float _lastLeft, _lastTop;    // live-applied top-left (for descendant delta)
            private Vector2 _home;                // grab origin as an area top-left
            private bool _canLift;                // allowed to hover above the blackboard

            public void OnBeginDrag(PointerEventData e)
            {
                if (Owner == null || Stage == null || Target == null) return;
                UndoSystem.Instance?.BeginGesture("move");
                Vector2 cur = Owner.StageTopLeft(Stage, e);
                // Stores pointer minus card top-left in a y-down frame, where top is
                // -anchoredPosition.y. A card at anchored (100, -40) has top-left (100, 40), so a
                // pointer at (130, 70) gives a grab of (30, 30).
                _grab = new Vector2(cur.x - Target.anchoredPosition.x,
                                    cur.y - (-Target.anchoredPosition.y));
                _fixedLeft = Target.anchoredPosition.x;
                _lastLeft = Target.anchoredPosition.x;
                _lastTop = -Target.anchoredPosition.y;
                _home = new Vector2(Target.anchoredPosition.x, -Target.anchoredPosition.y);
                _ridingMembers = Owner.RidingMembersFor(ElementId);
                Owner._draggingElementId = ElementId;
                Owner._blackboardDragging = false;   // mutual exclusion — an element drag MUST clear any blackboard claim
                Owner._blackboardCardDrag = null;
                Owner._dragging = false;             // and NEVER the sheet viewport scroll —
                Owner._chaptersBoard?.CancelPan();   // the chapters board's too.
                Element dragged = StoryRegistry.Instance?.GetElement(ElementId);
                // A null element is treated like a fork and is never lifted.
                _canLift = dragged != null && !dragged.IsFork;     // forks are fixtures, they don't lift off
                if (_canLift) LiftAboveBlackboard(Target.gameObject, 0); // user may drop it back on the blackboard
                Owner._dragCarry = this;           // off-stage DOOR creation carries it too
                _colliding = new System.Collections.Generic.HashSet<string>(Owner.UnitsOverlapping(ElementId));
            }

            public void OnDrag(PointerEventData e)
            {
                if (Owner == null || Stage == null || Target == null) return;
                Vector2 cur = Owner.StageTopLeft(Stage, e);
                float newLeft = VerticalOnly ? _fixedLeft : cur.x - _grab.x;
                float newTop = cur.y - _grab.y;
                // The top is negated back, because anchoredPosition.y grows upward while newTop grows
                // downward.
                Target.anchoredPosition = new Vector2(newLeft, -newTop);
                // Riding members + centre-based membership, all LIVE (whole-group move).
                Owner.RecomputeMembershipLive(ElementId, _ridingMembers, newLeft - _lastLeft, newTop - _lastTop);
                _lastLeft = newLeft;
                _lastTop = newTop;
                bool on = Owner.IsContentOnSheet(ElementId, newLeft, newTop);   // native display, no scale
                Owner.SetWriterPos(ElementId, newLeft, newTop, on);
                Owner.SetUnitOnSheet(ElementId, on);    // off => weightlessly parked off-stage
                // A fork re-derives its bounds against the sheet it is now over.
                // Forks only: real cards' widths are user choices, never clobbered.
                Element de = StoryRegistry.Instance?.GetElement(ElementId);
                if (de != null && de.IsFork)
                    Owner.ReapplyElementBounds();
                Owner.RefreshSilhouettes(false);            // vacated stacks release; destination forms
                Owner.RelabelOrderIfChanged();              // one RT may read before another
                Owner.TrackCoverLive(Stage);                // keep the cover in step
                // Refresh which units the card overlaps, so entering a NEW one pops
                // that unit to the top (leaving an earlier pop-up stays).
                if (_colliding != null)
                {
                    var overlappingNow = Owner.UnitsOverlapping(ElementId);
                    bool newHit = false;
                    // Only a unit missing from the previous set counts as new. Leaving a unit, or
                    // staying on one, never bumps.
                    foreach (string k in overlappingNow) if (!_colliding.Contains(k)) { newHit = true; break; }
                    _colliding = new System.Collections.Generic.HashSet<string>(overlappingNow);
                    if (newHit) Owner.BumpToTop(ElementId);
                }
            }

            public void OnEndDrag(PointerEventData e)
            {
                // This cleanup and the gesture close run before the Owner check, so they happen
                // even when Owner is gone.
                _colliding = null;
                Owner?.ReleaseBump(ElementId);
                UndoSystem.Instance?.EndGesture();
                if (Owner == null) return;
                Owner._dragCarry = null;
                // Remove the transient lift above the blackboard, if any.
                if (Target != null)
                {
                    // The GraphicRaycaster requires a Canvas on the same object, so it is
                    // destroyed before the Canvas. Removing both drops the card back into its
                    // parent canvas's draw order.
                    var gr = Target.GetComponent<UnityEngine.UI.GraphicRaycaster>();
                    if (gr != null) Destroy(gr);
                    var cv = Target.GetComponent<Canvas>();
                    if (cv != null) Destroy(cv);
                }
                Owner.SetBlackboardDropHighlight(null);   // clear the cue
                // DROP INTO BIN: release over the trash well deletes the card
                // (recoverable from the bin).
                bool overBin = Owner.PointerOverBin(e);
                Element binEl = StoryRegistry.Instance?.GetElement(ElementId);
                Debug.Log($"[Bin] drop {ElementId}: overBin={overBin} screen={e.position} sheet='{binEl?.sheetId}' binRoot={Owner._binRoot != null}");
                if (overBin)
                {
                    // Riders are dropped uncommitted, so only the binned card is recycled.
                    _ridingMembers = null;      // riders are not committed when the card is binned
                    Owner.RecycleUnit(ElementId, _home);
                    return;
                }
                // DROP ON MAP: releasing a non-case card over a sheet card on the
                // chapters map moves it to that sheet; dropping it over its own
                // sheet's card just rebuilds the filmstrip.
                Element mapEl = StoryRegistry.Instance?.GetElement(ElementId);
                // Case cards never query the map, so they always fall through to a normal drop.
                SheetNode mapCard = (mapEl != null && !mapEl.IsCase) ? Owner.CardAtScreen(e.position) : null;
                if (mapCard != null)
                {
                    Owner.CommitMembers(_ridingMembers);
                    _ridingMembers = null;
                    // Runs before navigating, while this sheet is still current.
                    Owner.CommitParked(ElementId);  // it LEAVES this sheet: leftover parked members would linger here
                    Owner._draggingElementId = null;
                    // Non-forks get an armed placement that runs the navigation
                    // when it settles; forks navigate at once.
                    System.Action navTo = () =>
                    {
                        // Compared when navTo runs, which for non-forks is when the armed
                        // placement settles, not at release.
                        if (mapCard.sheetId != Owner._blackboardSheetOverride)
                            Owner.NavigateToSheet(mapCard.sheetId);
                        else
                            Owner.BuildFilmstrip();     // own sheet = just rebuild
                    };
                    if (mapEl.IsFork) navTo();   // forks have no placement ceremony
                    else Owner.ArmMovePlacement(ElementId, navTo);
                    return;
                }
                Owner.CommitMembers(_ridingMembers);
                _ridingMembers = null;
                // Forks are ingrained: raise z-order so they render over pages and
                // don't get buried under later-created things.
                Element dragged = StoryRegistry.Instance?.GetElement(ElementId);
                // Only forks bump on drop. The earlier collision bump was released at the start of
                // OnEndDrag.
                if (dragged != null && dragged.IsFork) Owner.BumpToTop(ElementId);
                MiroRo.Analytics.StructureTrail.Dropped(ElementId);
                // A drag grants authority over where it LANDS — claim membership
                // on the current sheet when it lands on it.
                if (Owner.IsUnitOnSheetNow(ElementId)) Owner.AdoptOntoCurrentSheet(ElementId);
                Owner.CommitParked(ElementId);      // still off the editable layout: persist parked (+ transition)
                RiderSeating.Reconcile();                   // member landed outside its host: send it home
                Owner._draggingElementId = null;
                Owner.BuildFilmstrip();  // snap solid back to the moved spot
            }
        }

        /// Drag a row out of the bin: it follows the pointer, and on release the
        /// element is restored where it was dropped, if that is allowed.
        private class BinItemDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public WriterViewMode Owner;
            public string ElementId;
            Vector2 _grabOffset;
            public void OnBeginDrag(PointerEventData e)
            {
                if (Owner == null) return;
                Owner._draggingElementId = ElementId;   // the well selects it
                var t = transform as RectTransform;
                if (t != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(t, e.position, null, out var lp))
                    _grabOffset = new Vector2(lp.x, -lp.y);   // row-local grab point (top-left frame)
            }
            public void OnDrag(PointerEventData e)
            {
                if (Owner == null) return;
                var t = transform as RectTransform;
                // PointerEventData.delta is in screen pixels, so it is divided by the canvas scale
                // to get canvas units: at CanvasScale 2, a 10 px move shifts the row by 5 units.
                if (t != null) t.anchoredPosition += e.delta / Owner.CanvasScale;
            }
            public void OnEndDrag(PointerEventData e)
            {
                if (Owner == null) return;
                Owner.TryRestoreFromBin(ElementId, e, _grabOffset);
            }
        }

        #region Types

        struct ScriptLine
        {
            public string Text;
            public bool Bold;
            public Element Owner;
            public bool Bubble;
            public string Speaker;
            public bool Right;
            public Element Fork;
            public Element Case;
            public ScriptLine(string text, bool bold, Element owner)
            {
                Text = text; Bold = bold; Owner = owner;
                // Every field is assigned here because a struct constructor must initialise all
                // fields.
                Bubble = false; Speaker = null; Right = false; Fork = null; Case = null;
            }
        }

        #endregion
    }
}
