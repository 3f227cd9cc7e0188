/*
 * Lists the references a caller passes to Open, under the given title, one row each showing the
 * reference's description and its chapter or file path. A row whose reference carries an entity id
 * closes the panel and selects that entity through InputHandler. Only one panel is kept:
 * EnsureExists creates it on demand.
 */
using System.Collections.Generic;
using MiroRo.Data;
using MiroRo.Input;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// "Where is this used": the places a value, sound or element is referred to, as
    /// DependencyChecker finds them. A row that names an element selects it.
    /// </summary>
    public class ReferencesPanel : ListPanelBase
    {
        public static ReferencesPanel Instance { get; private set; }

        private string _title = "Where this is used";
        private List<DependencyRef> _refs = new List<DependencyRef>();

        protected override string Title => _title;

        private void Awake()
        {
            // A second panel destroys its own GameObject, so Instance stays the first one.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>The panel, created on first use.</summary>
        public static ReferencesPanel EnsureExists()
        {
            // AddComponent runs Awake at once, which sets Instance, so the return below gives the
            // new panel.
            if (Instance == null)
                new GameObject("ReferencesPanel").AddComponent<ReferencesPanel>();
            return Instance;
        }

        public void Open(string title, List<DependencyRef> refs)
        {
            _title = title;
            // A null list becomes empty, so BuildRows shows the "Nothing refers to it" note.
            _refs = refs ?? new List<DependencyRef>();
            Debug.Log($"[ReferencesPanel] {title}: {_refs.Count} reference(s)");
            Show();
        }

        protected override void BuildRows()
        {
            if (_refs.Count == 0) { AddNote("Nothing refers to it."); return; }
            foreach (DependencyRef r in _refs)
            {
                string entityId = r.EntityId;
                // The chapter is shown when set; an empty or null chapter falls back to the file
                // path.
                string where = !string.IsNullOrEmpty(r.Chapter) ? r.Chapter : r.FilePath;
                // References without an entity id get a null action.
                AddRow(r.Description, where, string.IsNullOrEmpty(entityId) ? null : (System.Action)(() =>
                {
                    Close();
                    InputHandler.Instance?.SetSelection(entityId);
                }));
            }
        }
    }
}
