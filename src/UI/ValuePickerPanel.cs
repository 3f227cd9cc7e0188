using System;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// Picks one tracked value (a Globals row) for a quiz step. The caller gets the value's id,
    /// <see cref="NEW_VALUE"/> when the writer asks for a new one, or null when the picker is
    /// closed without a pick.
    /// </summary>
    public class ValuePickerPanel : ListPanelBase
    {
        /// <summary>The answer for "a new value"; callers create the value themselves.</summary>
        public const string NEW_VALUE = "__new_value__";

        public static ValuePickerPanel Instance { get; private set; }

        private Action<string> _onPicked;
        private GlobalType? _filter;
        private bool _allowNew;

        protected override string Title => "Which value?";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>The picker, created on first use.</summary>
        public static ValuePickerPanel EnsureExists()
        {
            if (Instance == null)
                new GameObject("ValuePickerPanel").AddComponent<ValuePickerPanel>();
            return Instance;
        }

        public void OpenPickMode(Action<string> onPicked, GlobalType? filter = null, bool allowNew = false)
        {
            // A pick already waiting is cancelled first, so its caller is not left hanging.
            Close();
            _onPicked = onPicked;
            _filter = filter;
            _allowNew = allowNew;
            Show();
        }

        /// <summary>The harness's click: picks <paramref name="id"/>, or cancels for an empty id.</summary>
        public void DrivePick(string id)
        {
            if (!IsOpen) { Debug.LogWarning("[ValuePickerPanel] DrivePick with no pick open"); return; }
            if (string.IsNullOrEmpty(id)) Close();
            else Pick(id);
        }

        protected override void BuildRows()
        {
            if (_allowNew) AddRow("A new value…", null, () => Pick(NEW_VALUE));
            var globals = LogicManagerPanel.ActiveGlobals(_filter);
            if (globals.Count == 0 && !_allowNew) AddNote("There are no values to pick yet.");
            foreach (GlobalVariableData g in globals)
            {
                string id = g.id;
                AddRow(string.IsNullOrEmpty(g.description) ? g.id : g.description, $"{g.type} · starts at {g.value}", () => Pick(id));
            }
        }

        private void Pick(string id)
        {
            Action<string> done = _onPicked;
            // Cleared before closing, so Close does not also report a cancel.
            _onPicked = null;
            Close();
            Debug.Log($"[ValuePickerPanel] Picked {id}");
            done?.Invoke(id);
        }

        protected override void OnClosed()
        {
            Action<string> done = _onPicked;
            _onPicked = null;
            done?.Invoke(null);
        }
    }
}
