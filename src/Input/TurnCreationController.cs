using System.Collections.Generic;
using UnityEngine;
using MiroRo.Data;
using MiroRo.Flow;
using MiroRo.Grid;

namespace MiroRo.Input
{
    /// <summary>
    /// Two-click placement of a Turn pair. The first click pins the source half on the sheet
    /// under it (a spot where it would get no connection is refused); the second click pins the
    /// destination half, which becomes the root of a new sheet of its own, the same rule the
    /// Writers' Room follows for turn pages. Cancelling before the second pin removes the
    /// uncommitted first half.
    /// </summary>
    public class TurnCreationController
    {
        private StoryRegistry registry;
        private CardManager cardManager;
        private Camera mainCamera;

        private bool _pending;
        private string _firstTurnId;
        private string _completedSecondTurnId;
        private bool _blocked;

        /// <summary>Turn placement is armed (waiting for the first or the second pin).</summary>
        public bool IsPending => _pending;

        /// <summary>The first half is pinned and the second is awaited.</summary>
        public bool IsAwaitingSecondPin => _pending && _firstTurnId != null;

        /// <summary>The pinned first half, or null before the first pin.</summary>
        public string FirstTurnId => _firstTurnId;

        public TurnCreationController(StoryRegistry registry, CardManager cardManager, Camera mainCamera)
        {
            this.registry = registry;
            this.cardManager = cardManager;
            this.mainCamera = mainCamera;
        }

        public void RefreshDependencies(StoryRegistry registry, CardManager cardManager, Camera mainCamera)
        {
            this.registry = registry;
            this.cardManager = cardManager;
            this.mainCamera = mainCamera;
        }

        /// <summary>Arms turn placement; a half-made pair from before is dropped first.</summary>
        public void StartCreation()
        {
            Cancel();
            _pending = true;
            _blocked = false;
            Debug.Log("[TurnCreationController] Turn placement armed");
        }

        /// <summary>Disarms; an uncommitted first half is removed again.</summary>
        public void Cancel()
        {
            if (_firstTurnId != null)
            {
                Element first = registry?.GetElement(_firstTurnId);
                if (first != null && first.IsUncommittedTurn)
                {
                    registry.RemoveElement(_firstTurnId);
                    cardManager?.RebuildVisuals();
                }
            }
            _firstTurnId = null;
            _pending = false;
            _blocked = false;
            GhostConnectionPreview.Instance?.ShowFor(null, null);
        }

        /// <summary>
        /// Refuses a first pin where the turn would connect to nothing, and previews the links
        /// it would get. The second pin starts a new sheet, so it is never refused.
        /// </summary>
        public void UpdateGhostBlock(Vector2 dataPos)
        {
            if (!_pending || registry == null || cardManager == null) return;
            if (_firstTurnId != null)
            {
                _blocked = false;
                GhostConnectionPreview.Instance?.ShowFor(null, null);
                return;
            }
            Element probe = ConnectionResolver.MakeProbe(ElementType.Turn, dataPos);
            List<Connection> links = ConnectionResolver.ResolveWithProbe(probe, registry.GetAllElements(), cardManager.CardWidth);
            _blocked = links.Count == 0;
            GhostConnectionPreview.Instance?.ShowFor(probe, links);
        }

        /// <summary>
        /// Places the next half at a data point and returns the ids created by this click
        /// (empty when the click was refused).
        /// </summary>
        public List<string> HandleClick(Vector2 dataPos)
        {
            var created = new List<string>();
            if (!_pending || registry == null) return created;

            if (_firstTurnId == null)
            {
                // The block state is refreshed here too, so a click without a prior hover frame
                // follows the same rule.
                UpdateGhostBlock(dataPos);
                if (_blocked) return created;
                Element first = registry.CreateElementAt(ElementType.Turn, dataPos);
                if (first == null) return created;
                Bubble under = BubbleManager.Instance?.GetBubbleAtPosition(dataPos);
                first.sheetId = under != null ? under.syntheticSheetId : "";
                _firstTurnId = first.id;
                GhostConnectionPreview.Instance?.ShowFor(null, null);
                cardManager?.RebuildVisuals();
                created.Add(first.id);
                return created;
            }

            Element source = registry.GetElement(_firstTurnId);
            Element second = registry.CreateElementAt(ElementType.Turn, dataPos);
            if (source == null || second == null)
            {
                _firstTurnId = null;
                _pending = false;
                return created;
            }
            // The halves are linked both ways, as StoryRegistry.CreateTurnPair links them.
            source.pairedTurnId = second.id;
            second.pairedTurnId = source.id;
            // The destination half is the root of a new sheet named from its own id.
            second.sheetId = "sheet_" + second.id;
            registry.MarkDirty();
            registry.NotifyChanged();

            _completedSecondTurnId = second.id;
            _firstTurnId = null;
            _pending = false;
            cardManager?.RebuildVisuals();
            TurnThreadRenderer.Instance?.RebuildThreads();
            Debug.Log($"[TurnCreationController] Turn pair {source.id} → {second.id}");
            created.Add(second.id);
            return created;
        }

        /// <summary>The destination half completed by the last second pin, once.</summary>
        public string ConsumeCompletedSecondTurnId()
        {
            string id = _completedSecondTurnId;
            _completedSecondTurnId = null;
            return id;
        }
    }
}
