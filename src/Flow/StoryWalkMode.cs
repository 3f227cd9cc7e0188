using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Input;

namespace MiroRo.Flow
{
    /// <summary>
    /// Walks the story on the map one element at a time. It keeps which branch each fork takes
    /// (shared with the Layout Maker's lit route), steps the map selection along the flow with
    /// the arrow keys ("overhead" steps), and while the walk is active plays the route forward
    /// on its own, the camera keeping the current element in view.
    /// </summary>
    public class StoryWalkMode : MonoBehaviour
    {
        public static StoryWalkMode Instance { get; private set; }

        /// <summary>Seconds between automatic steps while the walk plays.</summary>
        private const float STEP_SECONDS = 1.2f;

        private readonly Dictionary<string, int> _forkBranch = new Dictionary<string, int>();
        private string _cursorId;
        private bool _playing;
        private float _nextStepTime;

        public bool IsActive { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        #region Fork branches

        /// <summary>The branch index a fork takes; 0 until one is chosen.</summary>
        public int GetForkBranch(string forkId)
        {
            return !string.IsNullOrEmpty(forkId) && _forkBranch.TryGetValue(forkId, out int b) ? b : 0;
        }

        public void SetForkBranch(string forkId, int branch)
        {
            if (string.IsNullOrEmpty(forkId)) return;
            _forkBranch[forkId] = Mathf.Max(0, branch);
        }

        #endregion

        #region Walk

        /// <summary>
        /// Starts the walk at an element. Refuses (false) without a known element, so the
        /// caller can give the key to something else.
        /// </summary>
        public bool Enter(string elementId)
        {
            Element start = string.IsNullOrEmpty(elementId) ? null : StoryRegistry.Instance?.GetElement(elementId);
            if (start == null) return false;
            IsActive = true;
            _playing = true;
            _nextStepTime = Time.unscaledTime + STEP_SECONDS;
            MoveTo(start.id);
            Debug.Log($"[StoryWalkMode] Walk from {start.id}");
            return true;
        }

        public void Exit()
        {
            if (!IsActive) return;
            IsActive = false;
            _playing = false;
            Debug.Log("[StoryWalkMode] Walk ended");
        }

        private void Update()
        {
            if (!IsActive || !_playing || Time.unscaledTime < _nextStepTime) return;
            _nextStepTime = Time.unscaledTime + STEP_SECONDS;
            string next = NextOf(_cursorId);
            // At the end of the route the walk holds on the last element.
            if (next == null) { _playing = false; return; }
            MoveTo(next);
        }

        /// <summary>
        /// Walk keys: Space pauses or resumes; the arrows (relative to the view roll) step by
        /// hand, which pauses the playback; W, Tab and Esc reach InputHandler first and end it.
        /// </summary>
        public void HandleInput()
        {
            if (!IsActive) return;
            if (UnityEngine.Input.GetKeyDown(KeyCode.Space))
            {
                _playing = !_playing;
                _nextStepTime = Time.unscaledTime + STEP_SECONDS;
            }
            int turns = CameraController.Instance != null
                ? Mathf.RoundToInt(CameraController.Instance.OrientationRoll / 90f) & 3 : 0;
            // The same quarter-turn table as InputHandler's overhead navigation.
            KeyCode[] fwd = { KeyCode.UpArrow, KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.LeftArrow };
            KeyCode forward = fwd[turns], back = fwd[(turns + 2) & 3];
            KeyCode right = fwd[(turns + 1) & 3], left = fwd[(turns + 3) & 3];
            if (UnityEngine.Input.GetKeyDown(forward)) { _playing = false; Step(NextOf(_cursorId)); }
            else if (UnityEngine.Input.GetKeyDown(back)) { _playing = false; Step(PreviousOf(_cursorId)); }
            else if (UnityEngine.Input.GetKeyDown(left)) { _playing = false; ChooseBranch(_cursorId, -1, true); }
            else if (UnityEngine.Input.GetKeyDown(right)) { _playing = false; ChooseBranch(_cursorId, +1, true); }
        }

        private void Step(string id)
        {
            if (id != null) MoveTo(id);
        }

        private void MoveTo(string id)
        {
            _cursorId = id;
            InputHandler.Instance?.SetSelection(id);
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el != null) CameraController.Instance?.EnsureVisible(el.position);
        }

        #endregion

        #region Overhead steps

        /// <summary>Moves the map selection one element along the flow.</summary>
        public void OverheadStepForward()
        {
            string from = CurrentSelection();
            string next = NextOf(from);
            if (next != null) InputHandler.Instance?.SetSelection(next);
        }

        /// <summary>Moves the map selection one element back against the flow.</summary>
        public void OverheadStepBack()
        {
            string from = CurrentSelection();
            string prev = PreviousOf(from);
            if (prev != null) InputHandler.Instance?.SetSelection(prev);
        }

        /// <summary>
        /// Turns the fork at the selection (the fork itself or one of its cases) to the next
        /// (+1) or previous (−1) branch, wrapping round; with <paramref name="select"/> the
        /// selection moves to the case of the new branch.
        /// </summary>
        public void OverheadSelectBranch(int delta, bool select)
        {
            ChooseBranch(CurrentSelection(), delta, select);
        }

        private void ChooseBranch(string fromId, int delta, bool select)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            Element at = registry?.GetElement(fromId);
            if (at == null) return;
            Element fork = at.IsFork ? at : at.IsCase && !string.IsNullOrEmpty(at.forkId) ? registry.GetElement(at.forkId) : null;
            if (fork == null) return;
            int n = fork.outgoingConnections.Count;
            if (n == 0) return;
            int branch = ((GetForkBranch(fork.id) + delta) % n + n) % n;
            SetForkBranch(fork.id, branch);
            if (!select) return;
            string caseId = fork.outgoingConnections[branch];
            if (IsActive) _cursorId = caseId;
            InputHandler.Instance?.SetSelection(caseId);
        }

        /// <summary>The one selected element, or null when none or several are selected.</summary>
        private static string CurrentSelection()
        {
            HashSet<string> sel = InputHandler.Instance?.SelectedCardIds;
            if (sel == null || sel.Count != 1) return null;
            foreach (string id in sel) return id;
            return null;
        }

        #endregion

        #region Flow

        /// <summary>
        /// The element after <paramref name="id"/>: a fork's chosen branch, a turn's other half
        /// (source to destination), otherwise the first outgoing link.
        /// </summary>
        private string NextOf(string id)
        {
            Element el = StoryRegistry.Instance?.GetElement(id);
            if (el == null) return null;
            List<string> outs = el.outgoingConnections;
            if (el.IsFork)
                return outs.Count > 0 ? outs[Mathf.Clamp(GetForkBranch(el.id), 0, outs.Count - 1)] : null;
            if (el.elementType == ElementType.Turn && el.IsTurnSourceHalf && !string.IsNullOrEmpty(el.pairedTurnId))
                return el.pairedTurnId;
            return outs.Count > 0 ? outs[0] : null;
        }

        /// <summary>
        /// The element before <paramref name="id"/>: a destination turn's source half, else an
        /// element linking here (a fork whose chosen branch leads here first).
        /// </summary>
        private string PreviousOf(string id)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            Element el = registry?.GetElement(id);
            if (el == null) return null;
            if (el.elementType == ElementType.Turn && el.IsTurnDestinationHalf) return el.pairedTurnId;
            string any = null;
            foreach (Element other in registry.GetAllElements())
            {
                if (!other.outgoingConnections.Contains(id)) continue;
                if (other.IsFork && NextOf(other.id) == id) return other.id;
                if (any == null) any = other.id;
            }
            return any;
        }

        #endregion
    }
}
