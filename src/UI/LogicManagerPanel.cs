using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Data;
using MiroRo.Data.Banks;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// Manager 3, Logic: the story's tracked values (the Globals bank), each with its kind and
    /// starting value. In pick mode a click on a value hands its id to the caller (a quiz step, a
    /// Deets field); closing without a pick hands back null.
    /// </summary>
    public class LogicManagerPanel : ListPanelBase
    {
        public static LogicManagerPanel Instance { get; private set; }

        private Action<string> _onPicked;
        private GlobalType? _filter;

        protected override string Title => _onPicked != null ? "Pick a value" : "Logic — tracked values";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>
        /// Opens the list for a pick. With <paramref name="filter"/> only values of that kind are
        /// offered.
        /// </summary>
        public void OpenPickMode(Action<string> onPicked, GlobalType? filter = null)
        {
            // A pick already waiting is cancelled first, so its caller is not left hanging.
            Close();
            _onPicked = onPicked;
            _filter = filter;
            Show();
        }

        protected override void BuildRows()
        {
            List<GlobalVariableData> globals = ActiveGlobals(_onPicked != null ? _filter : null);
            if (globals.Count == 0)
            {
                AddNote(_filter.HasValue ? $"No {_filter.Value} values yet." : "No tracked values yet.");
                return;
            }
            foreach (GlobalVariableData g in globals)
            {
                string id = g.id;
                string name = string.IsNullOrEmpty(g.description) ? g.id : g.description;
                var row = AddRow(name, $"{g.type} · starts at {g.value}", _onPicked != null ? (Action)(() => Pick(id)) : null);
                AddRowButton(row, "Used", () =>
                    ReferencesPanel.EnsureExists().Open($"Where \"{name}\" is used", DependencyChecker.FindGlobalReferences(id)));
            }
        }

        /// <summary>The active values in the writer's order, optionally of one kind only.</summary>
        internal static List<GlobalVariableData> ActiveGlobals(GlobalType? filter)
        {
            var bank = BankManager.Instance?.Globals;
            if (bank == null) return new List<GlobalVariableData>();
            return bank.GetActive()
                .Where(g => !filter.HasValue || g.type == filter.Value)
                .OrderBy(g => g.display_order)
                .ThenBy(g => g.description, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Pick(string id)
        {
            Action<string> done = _onPicked;
            // Cleared before closing, so Close does not also report a cancel.
            _onPicked = null;
            Close();
            Debug.Log($"[LogicManagerPanel] Picked {id}");
            done?.Invoke(id);
        }

        protected override void OnClosed()
        {
            Action<string> done = _onPicked;
            _onPicked = null;
            _filter = null;
            done?.Invoke(null);
        }
    }
}
