using System.Collections.Generic;
using MiroRo.Flow;

namespace MiroRo.Export
{
    /// <summary>
    /// Policy for how exported sheets are NAMED — the hierarchical "3-5" form (route-then-index) rather than the flat
    /// sequence number "6". Kept separate from PsdExporter.
    /// </summary>
    public static class ExportNaming
    {
        /// <summary>
        /// Whether to print routes at all. Only if every sheet carries one does every sheet print its route as
        /// "[page]-[N]" — a mix is worse than either. If any sheet lacks one, the export falls back to the plain
        /// indexed order for all sheets.
        /// </summary>
        public static void AssignNames(List<ExportSheet> sheets)
        {
            // The first sheet without a positive route index stops the scan and switches every
            // sheet to sequential numbering.
            bool allRouted = true;
            for (int i = 0; i < sheets.Count && allRouted; i++)
                if (RouteNumbering.GetSheetIndex(sheets[i].sheetId) <= 0)
                    allRouted = false;

            // Fallback numbers are 1-based in list order, so the walk order decides each sheet's
            // number.
            for (int i = 0; i < sheets.Count; i++)
                sheets[i].sheetNumber = allRouted
                    ? RouteNumbering.GetSheetIndex(sheets[i].sheetId)
                    : i + 1;
        }
    }
}
