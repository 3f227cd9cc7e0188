namespace MiroRo.UI
{
    /// <summary>
    /// The five managers side by side, with the number key that reaches each (1-5): a click opens
    /// that manager in place of the lineup.
    /// </summary>
    public class ManagersLineupPanel : ListPanelBase
    {
        public static ManagersLineupPanel Instance { get; private set; }

        protected override string Title => "Managers";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        protected override void BuildRows()
        {
            AddManager(1, "Look", "stencils", LookManagerPanel.Instance);
            AddManager(2, "Listen", "sounds", ListenManagerPanel.Instance);
            AddManager(3, "Logic", "tracked values", LogicManagerPanel.Instance);
            AddManager(4, "Language", "languages", LanguageManagerPanel.Instance);
            AddManager(5, "Legend", "cast and theater", LegendManagerPanel.Instance);
        }

        private void AddManager(int key, string name, string what, ListPanelBase manager)
        {
            if (manager == null) return;
            AddRow($"{key}  {name}", what, () =>
            {
                Close();
                // One manager at a time, as with the number keys.
                foreach (ListPanelBase other in new ListPanelBase[] { LookManagerPanel.Instance, ListenManagerPanel.Instance,
                    LogicManagerPanel.Instance, LanguageManagerPanel.Instance, LegendManagerPanel.Instance })
                    if (other != null && other != manager) other.Close();
                if (!manager.IsOpen) manager.Toggle();
            });
        }
    }
}
