using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    public partial class WriterViewMode : MonoBehaviour
    {
        /// <summary>
        /// Persona lens for Flow.
        /// </summary>
        public enum Persona { Writer, Illustrator, VoiceActor }

        /// <summary>
        /// Opens a case once it has been filed on a sheet inside a fork, waiting at most
        /// GRID_COLS frames for that to happen, then rebuilds the filmstrip and starts
        /// inline editing on the fork's first outgoing connection (or the case itself).
        /// </summary>
        System.Collections.IEnumerator OpenCaseWhenReady(string caseId)
        {
            // GRID_COLS is reused only as the frame budget; if the case is never filed in time,
            // the loop still falls through and opens with whatever placement exists.
            for (int frame = 0; frame < GRID_COLS; frame++)
            {
                if (MiroRo.Data.StoryRegistry.Instance?.GetElement(caseId) is MiroRo.Data.Element wp
                    && !string.IsNullOrEmpty(wp.sheetId) && !string.IsNullOrEmpty(wp.forkId))
                    break;
                yield return null;
            }

            // The coroutine spans frames, so the mode may have been left meanwhile; touching the
            // filmstrip then would rebuild a view that is no longer shown.
            if (!IsActive)
                yield break;

            var home = MiroRo.Data.StoryRegistry.Instance?.GetElement(caseId);
            string forkId = home != null ? home.forkId : null;
            var fork = !string.IsNullOrEmpty(forkId) ? MiroRo.Data.StoryRegistry.Instance.GetElement(forkId) : null;
            // With no fork or a fork without outgoing connections, editing starts on the case
            // itself.
            string stateElementId = fork != null && fork.outgoingConnections.Count > 0
                ? fork.outgoingConnections[0]
                : caseId;
            // Resets the fork's branch selection to its first branch, matching the connection
            // chosen above.
            if (forkId != null)
            {   _forkBranchSel[forkId] = 0; }
            ApplyPendingWriterPlacement(forkId);
            BuildFilmstrip();
            BeginInlineEdit(stateElementId);
        }

        /// <summary>
        /// Insertion point between two elements; InBranch marks a caret that sits inside a fork's
        /// branch.
        /// </summary>
        struct Caret { public Bubble Bubble; public MiroRo.Data.Element Upstream; public MiroRo.Data.Element Downstream; public bool InBranch; }

        struct UnitRegistration { public UnityEngine.RectTransform RT; public UnityEngine.Rect Visual; public UnityEngine.Rect TapeBox; public UnityEngine.GameObject Tape; public TMPro.TextMeshProUGUI OrderLabel; public System.Collections.Generic.List<UnityEngine.RectTransform> DeckCards; public float Z; }

        struct WriterUnit { public MiroRo.Data.Element Element; public List<ScriptLine> Lines; }
    }
}
