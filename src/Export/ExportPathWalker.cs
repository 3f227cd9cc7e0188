/*
 * Builds the ordered list of export sheets by walking the story's connection graph from a start
 * element, following one outgoing connection per step and marking each walked id in a shared
 * visited set. Risk, Choice and Evaluate elements continue along their first connection and queue
 * the rest as pending branches tagged with the splitting element's sheet; the queue is drained
 * after the main route. Turn elements jump to their paired turn. Each walked element is filed into
 * its sheet's per-type list with a per-sheet order number. Branch sheets are placed after their
 * parent sheet rather than at the end.
 */
using MiroRo.Data;
using MiroRo.Data.Banks;
using System.Collections.Generic;
using System.Linq;
using Element = MiroRo.Data.Element;

namespace MiroRo.Export
{
    /// <summary>
    /// Walks the connection graph from Beginning, building per-sheet element lists.
    /// </summary>
    public class ExportPathWalker
    {
        /// <summary>
        /// Supplies the start element and element lookups by id for every step of the walk.
        /// </summary>
        private StoryRegistry _registry;
        private BankManager _bankManager;
        /// <summary>
        /// WalkPath stops when it reaches an id in this set, which ends a path at cycles and where
        /// it merges into an already walked route.
        /// </summary>
        private HashSet<string> _visited = new();
        /// <summary>
        /// Sheet id to sheet, filled lazily by AddElementToSheet when the first element of a sheet
        /// is added.
        /// </summary>
        private Dictionary<string, ExportSheet> _sheetMap = new();
        /// <summary>
        /// Output order of sheets; main-route sheets are appended in first-visit order, branch
        /// sheets are inserted after their parent.
        /// </summary>
        private List<string> _sheetOrder = new(); // ordered sheet IDs
        /// <summary>
        /// Each entry is a branch's first element id and the sheet id of the element that split;
        /// drained first-in first-out by Walk.
        /// </summary>
        private Queue<(string elementId, string insertAfterSheetId)> _pendingBranches = new();

        public ExportPathWalker(StoryRegistry registry, BankManager bankManager)
        {
            _registry = registry;
            _bankManager = bankManager;
        }

        public List<ExportSheet> Walk()
        {
            // All shared state is reset so the same walker can run Walk more than once.
            _visited.Clear();
            _sheetMap.Clear();
            _sheetOrder.Clear();
            _pendingBranches.Clear();

            UnityEngine.Debug.Log($"[ExportPathWalker] Starting walk. Registry: {(_registry != null ? "OK" : "NULL")}");

            var startElement = _registry.GetStartElement();
            if (startElement == null)
            {
                // Used when the registry has no resolvable start; the first Beginning in
                // enumeration order wins.
                UnityEngine.Debug.LogWarning($"[ExportPathWalker] GetStartElement() returned null (StartElementId='{_registry.StartElementId}'). Searching for any Beginning...");
                // Fallback: find any Beginning type element
                foreach (var elem in _registry.GetAllElementsEverywhere())
                {
                    if (elem.elementType == ElementType.Beginning)
                    {
                        startElement = elem;
                        UnityEngine.Debug.Log($"[ExportPathWalker] Found Beginning element: {elem.id}");
                        break;
                    }
                }
            }
            if (startElement == null)
            {
                UnityEngine.Debug.LogWarning($"[ExportPathWalker] No Beginning element found in story.");
                return new List<ExportSheet>();
            }
            UnityEngine.Debug.Log($"[ExportPathWalker] Start element: {startElement.id} " +
                $"type={startElement.elementType} sheet={startElement.sheetId} " +
                $"connections=[{string.Join(", ", startElement.outgoingConnections)}]");

            // A null parent sheet means sheets reached on the main route are appended, not
            // inserted.
            WalkPath(startElement.id, null);
            UnityEngine.Debug.Log($"[ExportPathWalker] After main route: {_sheetMap.Count} sheets, " +
                $"{_visited.Count} visited, {_pendingBranches.Count} pending branches");

            // Process pending branches — new sheets from Risk branches, Choice paths, Evaluate outcomes
            while (_pendingBranches.Count > 0)
            {
                // Branches queued while walking a branch go to the back of the queue, so they are
                // walked after all earlier branches.
                var (branchStartId, insertAfterSheetId) = _pendingBranches.Dequeue();
                WalkPath(branchStartId, insertAfterSheetId);
            }

            UnityEngine.Debug.Log($"[ExportPathWalker] Walk complete: {_sheetOrder.Count} sheets total");
            foreach (var sid in _sheetOrder)
            {
                var s = _sheetMap[sid];
                UnityEngine.Debug.Log($"  Sheet '{s.sheetName}' ({sid}): " +
                    $"{s.frames.Count}F {s.dialogues.Count}D {s.choices.Count}C " +
                    $"{s.risks.Count}R {s.sounds.Count}S {s.actions.Count}A " +
                    $"hasContent={s.HasContent}");
            }

            // Returns an empty list only when no start element exists; otherwise sheets come out
            // in _sheetOrder.
            return _sheetOrder.Select(id => _sheetMap[id]).ToList();
        }

        /// <summary>
        /// Walk a single path starting from the given element, adding everything to the sheet map.
        /// </summary>
        private void WalkPath(string startId, string insertAfterSheetId)
        {
            string currentId = startId;
            int steps = 0;
            // The path ends on a null or empty next id, on an already visited id, or on an id the
            // registry cannot resolve.
            while (!string.IsNullOrEmpty(currentId) && !_visited.Contains(currentId))
            {
                // The id is marked before lookup, so an unresolvable id is also never retried.
                _visited.Add(currentId);
                steps++;
                var element = _registry.GetElement(currentId);
                if (element == null)
                {
                    UnityEngine.Debug.LogWarning($"[ExportPathWalker] Element '{currentId}' not found in registry — stopping path");
                    break;
                }

                UnityEngine.Debug.Log($"[ExportPathWalker] Step {steps}: {element.id} " +
                    $"type={element.elementType} sheet={element.sheetId} " +
                    $"connections=[{string.Join(", ", element.outgoingConnections)}]");

                // The parent sheet id travels with every element of the path but only affects
                // placement when that element creates a new sheet.
                AddElementToSheet(element, insertAfterSheetId);

                // Determine next element based on element type
                currentId = GetNextElementId(element);
            }
            // Zero steps usually means a queued branch start was walked by an earlier path after
            // it was queued, since the visited check at queue time can go stale.
            if (steps == 0 && !string.IsNullOrEmpty(startId))
            {
                if (_visited.Contains(startId))
                    UnityEngine.Debug.Log($"[ExportPathWalker] Path from '{startId}' — already visited");
                else
                    UnityEngine.Debug.LogWarning($"[ExportPathWalker] Path from '{startId}' — 0 steps walked");
            }
        }

        /// <summary>
        /// Get the next element ID to walk based on element type.
        /// Returns null if this element terminates the path.
        /// </summary>
        private string GetNextElementId(Element element)
        {
            var connections = element.outgoingConnections;

            switch (element.elementType)
            {
                case ElementType.Risk:
                case ElementType.Choice:
                case ElementType.Evaluate:
                    // Split: first connection continues current path, rest are new sheets
                    if (connections != null)
                    {
                        var currentSheetId = element.sheetId;
                        // Starts at index 1 because index 0 continues this path; for connections
                        // [a, b, c], a is returned and b and c are queued with this element's
                        // sheet as parent.
                        for (int i = 1; i < connections.Count; i++)
                        {
                            if (!_visited.Contains(connections[i]))
                            {
                                _pendingBranches.Enqueue((connections[i], currentSheetId));
                            }
                        }
                    }
                    return (connections != null && connections.Count > 0) ? connections[0] : null;

                case ElementType.Turn:
                    // Jump to paired turn
                    var pairedId = element.pairedTurnId;
                    if (!string.IsNullOrEmpty(pairedId))
                    {
                        // Marking the paired turn keeps it from being walked as a later path step.
                        _visited.Add(pairedId);
                        var pairedTurn = _registry.GetElement(pairedId);
                        if (pairedTurn != null)
                        {
                            // Add paired turn's info, then continue from its connections
                            AddElementToSheet(pairedTurn, null);
                            // A Turn's own outgoing connections are ignored; the walk resumes from
                            // the paired turn's first connection.
                            var pairedConnections = pairedTurn.outgoingConnections;
                            return (pairedConnections != null && pairedConnections.Count > 0) ? pairedConnections[0] : null;
                        }
                    }
                    return null; // Dead-end

                default:
                    return (connections != null && connections.Count > 0) ? connections[0] : null;
            }
        }

        /// <summary>
        /// Add an element to its sheet's appropriate category list.
        /// </summary>
        private void AddElementToSheet(Element element, string insertAfterSheetId)
        {
            string sheetId = element.sheetId;
            // Elements with no sheet are not recorded, but the walk still continues through them.
            if (string.IsNullOrEmpty(sheetId)) return;

            // Create sheet if it doesn't exist yet
            if (!_sheetMap.ContainsKey(sheetId))
            {
                // If the sheet bank has no entry, the sheet id is used as its name.
                var sheetData = _bankManager.Sheets.Get(sheetId);
                var newSheet = new ExportSheet
                {
                    sheetId = sheetId,
                    sheetName = sheetData?.name ?? sheetId,
                };
                _sheetMap[sheetId] = newSheet;

                // A parent not yet in the order, or no parent, makes the sheet append to the end.
                if (insertAfterSheetId != null && _sheetOrder.Contains(insertAfterSheetId))
                {
                    // Insert right after parent sheet and all of its already-inserted shelve sheets
                    int insertIdx = _sheetOrder.IndexOf(insertAfterSheetId) + 1;
                    // Skips only sheets inserted directly after the same parent; with order [S1,
                    // S2 after S1, S3], a new sheet after S1 lands at index 2, giving [S1, S2,
                    // new, S3].
                    while (insertIdx < _sheetOrder.Count && _sheetMap[_sheetOrder[insertIdx]].insertedAfter == insertAfterSheetId)
                        insertIdx++;
                    _sheetOrder.Insert(insertIdx, sheetId);
                    newSheet.insertedAfter = insertAfterSheetId;
                }
                else
                {
                    _sheetOrder.Add(sheetId);
                }
            }

            // nextOrder is one counter per sheet shared by all six lists, so sorting the merged
            // lists by order restores visit order.
            var sheet = _sheetMap[sheetId];
            ExportElement exportElement;

            switch (element.elementType)
            {
                case ElementType.Frame:
                    exportElement = CreateExportElement(element, sheet.nextOrder++);
                    sheet.frames.Add(exportElement);
                    break;
                case ElementType.Dialogue:
                    exportElement = CreateExportElement(element, sheet.nextOrder++);
                    sheet.dialogues.Add(exportElement);
                    break;
                case ElementType.Choice:
                    exportElement = CreateExportElement(element, sheet.nextOrder++);
                    sheet.choices.Add(exportElement);
                    break;
                case ElementType.Risk:
                    exportElement = CreateExportElement(element, sheet.nextOrder++);
                    sheet.risks.Add(exportElement);
                    break;
                case ElementType.Sound:
                    exportElement = CreateExportElement(element, sheet.nextOrder++);
                    sheet.sounds.Add(exportElement);
                    break;
                case ElementType.Action:
                    exportElement = CreateExportElement(element, sheet.nextOrder++);
                    sheet.actions.Add(exportElement);
                    break;
                // These types, including Evaluate which still splits the path, produce no export
                // entry.
                case ElementType.Description:
                case ElementType.ChoiceCase:
                case ElementType.EvaluateCase:
                case ElementType.RiskCase:
                case ElementType.Evaluate:
                default:
                    break;
            }
        }

        /// <summary>
        /// Create an ExportElement from an Element.
        /// </summary>
        private ExportElement CreateExportElement(Element element, int order)
        {
            return new ExportElement
            {
                elementId = element.id,
                type = element.elementType,
                sheetId = element.sheetId,
                order = order,
            };
        }
    }
}
