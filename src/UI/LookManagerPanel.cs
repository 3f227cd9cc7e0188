using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;
using MiroRo.Input;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// Manager 1, Look: the story's stencils. Frames that share a stencil name share one picture,
    /// so each stencil is listed once with the number of frames that show it; a click selects its
    /// first frame.
    /// </summary>
    public class LookManagerPanel : ListPanelBase
    {
        public static LookManagerPanel Instance { get; private set; }

        protected override string Title => "Look — stencils";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>
        /// Told whenever a frame's stencil name is given or changed, so an open list shows the
        /// new grouping.
        /// </summary>
        public static void OnStencilNameChanged(string frameId, string oldName, string newName)
        {
            Debug.Log($"[LookManagerPanel] {frameId} stencil \"{oldName}\" -> \"{newName}\"");
            if (Instance != null && Instance.IsOpen) Instance.Refresh();
        }

        protected override void BuildRows()
        {
            List<Element> frames = StoryRegistry.Instance?.GetAllElementsEverywhere()
                .Where(e => e.elementType == ElementType.Frame).ToList() ?? new List<Element>();
            var stencils = frames.Where(f => !string.IsNullOrEmpty(f.stencilName))
                .GroupBy(f => f.stencilName)
                .OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase);
            int unnamed = frames.Count(f => string.IsNullOrEmpty(f.stencilName));

            foreach (var stencil in stencils)
            {
                string firstId = stencil.OrderBy(f => f.id, System.StringComparer.Ordinal).First().id;
                int count = stencil.Count();
                AddRow(stencil.Key, count == 1 ? "1 frame" : $"{count} frames", () =>
                {
                    Close();
                    InputHandler.Instance?.SetSelection(firstId);
                });
            }
            if (frames.Count == 0) AddNote("No frames yet.");
            else if (unnamed > 0) AddNote(unnamed == 1 ? "1 frame has no stencil name." : $"{unnamed} frames have no stencil name.");
        }
    }
}
