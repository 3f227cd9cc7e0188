using System.Collections.Generic;
using MiroRo.Data;

namespace MiroRo.Flow
{
    /// <summary>
    /// Letras de ruta y números de hoja: DFS que desciende por los forks visitando
    /// sus cases en orden; cada hoja recibe su número y cada element elegible su letra.
    ///
    /// Se calcula bajo demanda y se cachea un frame.
    /// </summary>
    public static class RouteNumbering
    {
        /// <summary>
        /// Results of the last Recompute, valid for one frame. Pass fills fresh dictionaries, and
        /// they are copied in here.
        /// </summary>
        private static readonly Dictionary<string, string> _elementLetters = new Dictionary<string, string>();
        private static readonly Dictionary<string, int>    _sheetNumbers   = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> _entryPointLabels = new Dictionary<string, string>();
        /// <summary>
        /// -2 never equals Time.frameCount, which is not negative, so the first access always
        /// recomputes.
        /// </summary>
        private static int _cachedFrame = -2;

        /// <summary>
        /// Letra de ruta ("A", "B1"...) de un element, o su etiqueta de entrada; un Turn
        /// emparejado que va antes que su pareja toma la etiqueta de entrada de ésta.
        /// null si no se le da letra.
        /// </summary>
        public static string GetElementLetter(string elementId)
        {
            EnsureFresh();
            // A null id is looked up as an empty string, because Dictionary keys cannot be null.
            if (_elementLetters.TryGetValue(elementId ?? "", out var letter)) return letter;
            // Route letters take priority over entry labels for the same id.
            if (_entryPointLabels.TryGetValue(elementId ?? "", out var label)) return label;

            Element turn = StoryRegistry.Instance?.GetElement(elementId);
            if (turn == null || turn.elementType != ElementType.Turn) return null;
            if (string.IsNullOrEmpty(turn.pairedTurnId)) return null;
            // Only the Turn that sorts before its pair borrows the label; the other one is an
            // entry point and already has its own.
            if (Element.TurnIdCompare(turn.id, turn.pairedTurnId) >= 0) return null;
            return _entryPointLabels.TryGetValue(turn.pairedTurnId, out var pairedLabel) ? pairedLabel : null;
        }

        /// <summary>Número de hoja ("1", "2"...) de un sheet, o 0 si no tiene.</summary>
        public static int GetSheetIndex(string sheetId)
        {
            EnsureFresh();
            return _sheetNumbers.TryGetValue(sheetId ?? "", out int n) ? n : 0;
        }

        /// <summary>Número de hoja ("1", "2"...) de un sheet, o null si no lo tiene.</summary>
        public static string GetSheetNumber(string sheetId)
        {
            // Zero means no number, so a sheet without one gives null rather than "0".
            int n = GetSheetIndex(sheetId);
            return n > 0 ? n.ToString() : null;
        }

        /// <summary>Fuerza recalcular en el siguiente acceso (p. ej. al volver de otra vista).</summary>
        public static void Invalidate() => _cachedFrame = -2;

        private static void EnsureFresh()
        {
            // Recomputes at most once per frame, however many lookups are made in that frame.
            int frame = UnityEngine.Time.frameCount;
            if (frame == _cachedFrame) return;
            Recompute();
            _cachedFrame = frame;
        }

        /// <summary>
        /// Numeración de hojas sobre el registry y los bubbles dados, sin tocar el estado
        /// interno de la clase.
        /// </summary>
        public static Dictionary<string, int> NumberSheets(StoryRegistry registry, List<Bubble> bubbles)
        {
            // Uses its own Pass, so the static caches and _cachedFrame are left untouched.
            var pass = new Pass(registry, ForkManager.Instance);
            pass.Run(bubbles, registry?.StartElementId);
            return pass.SheetNumbers;
        }

        private static void Recompute()
        {
            // The caches are cleared before the null checks, so a missing registry or manager
            // leaves them empty for this frame.
            _elementLetters.Clear();
            _sheetNumbers.Clear();
            _entryPointLabels.Clear();

            StoryRegistry registry = StoryRegistry.Instance;
            BubbleManager mgr = BubbleManager.Instance;
            if (registry == null || mgr == null) return;

            var pass = new Pass(registry, ForkManager.Instance);
            // El start principal del canvas como raíz del DFS.
            pass.Run(mgr.GetAllBubbles(), registry.StartElementId);

            foreach (var kv in pass.Letters) _elementLetters[kv.Key] = kv.Value;
            foreach (var kv in pass.SheetNumbers) _sheetNumbers[kv.Key] = kv.Value;
            foreach (var kv in pass.EntryLabels) _entryPointLabels[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Only these types take a route letter. The case types get theirs from AssignCaseLetter,
        /// which is checked first.
        /// </summary>
        private static bool IsEligibleForLetter(Element e)
        {
            switch (e.elementType)
            {
                case ElementType.Beginning:
                case ElementType.Frame:
                case ElementType.Evaluate:
                case ElementType.Risk:
                case ElementType.Choice:
                case ElementType.Sound:
                case ElementType.Dialogue:
                case ElementType.ChoiceCase:
                case ElementType.EvaluateCase:
                case ElementType.RiskCase:   return true;
                default:                    return false;
            }
        }

        private static bool IsCase(Element e) =>
            e.elementType == ElementType.ChoiceCase ||
            e.elementType == ElementType.EvaluateCase ||
            e.elementType == ElementType.RiskCase;

        /// <summary>0 → "A", 25 → "Z", 26 → "AA", 27 → "AB".</summary>
        private static string LetterFromIndex(int idx)
        {
            // Bijective base 26 (letters only, no zero digit). Worked example for 27: the first
            // digit is 27 % 26 = 1, "B", then n = 27/26 - 1 = 0 gives "A", so the result is "AB".
            if (idx < 0) return "";
            var sb = new System.Text.StringBuilder();
            int n = idx;
            do
            {
                sb.Insert(0, (char)('A' + (n % 26)));
                // Subtracting 1 makes "Z" follow "AA" rather than wrap to "BA".
                n = n / 26 - 1;
            } while (n >= 0);
            return sb.ToString();
        }

        /// <summary>
        /// One numbering run. Sheet and letter counters and the seen sets live here, so each run
        /// starts from zero.
        /// </summary>
        private sealed class Pass
        {
            private readonly StoryRegistry _registry;
            private readonly ForkManager _forks;

            private int _sheetCounter;
            private int _letterCounter;

            public readonly Dictionary<string, string> Letters = new Dictionary<string, string>();
            public readonly Dictionary<string, int> SheetNumbers = new Dictionary<string, int>();
            public readonly Dictionary<string, string> EntryLabels = new Dictionary<string, string>();

            /// <summary>
            /// If two bubbles share a rootId, the later one in the list replaces the earlier one.
            /// </summary>
            private readonly Dictionary<string, Bubble> _byRootId = new Dictionary<string, Bubble>();
            private readonly HashSet<string> _seenBubbles = new HashSet<string>();
            private readonly HashSet<string> _seenElements = new HashSet<string>();

            public Pass(StoryRegistry registry, ForkManager forks)
            {
                _registry = registry;
                _forks = forks;
            }

            public void Run(List<Bubble> bubbles, string startRootId)
            {
                if (_registry == null || bubbles == null || bubbles.Count == 0) return;

                foreach (var b in bubbles) _byRootId[b.rootId] = b;

                // Raíz: el bubble del start indicado o, en su defecto, el Beginning más a la
                // izquierda; el resto se numera después, ordenado por posición.
                Bubble firstRoot = null;
                // The start id is looked up as a bubble root; an id that is not a root falls back
                // to the leftmost Beginning.
                if (!string.IsNullOrEmpty(startRootId)) _byRootId.TryGetValue(startRootId, out firstRoot);
                if (firstRoot == null)
                {
                    float bestX = float.MaxValue;
                    foreach (var b in bubbles)
                    {
                        Element e = _registry.GetElement(b.rootId);
                        if (e == null || e.elementType != ElementType.Beginning) continue;
                        if (firstRoot == null || b.center.x < bestX) { firstRoot = b; bestX = b.center.x; }
                    }
                }

                if (firstRoot != null)
                    DfsBubble(firstRoot);

                // Bubbles not reached from the first root get numbers after it, left to right,
                // with ties broken by y.
                var rest = new List<Bubble>();
                foreach (var b in bubbles)
                    if (!_seenBubbles.Contains(b.rootId)) rest.Add(b);
                rest.Sort((a, b) =>
                {
                    int c = a.center.x.CompareTo(b.center.x);
                    return c != 0 ? c : a.center.y.CompareTo(b.center.y);
                });
                foreach (var b in rest) DfsBubble(b);
            }

            private void DfsBubble(Bubble bubble)
            {
                // Keyed by rootId, so a bubble reached both through a Turn and from the rest list
                // is numbered only once.
                if (_seenBubbles.Contains(bubble.rootId)) return;
                _seenBubbles.Add(bubble.rootId);

                // Sheets are numbered in visit order, starting at 1.
                _sheetCounter++;
                string sheetNum = _sheetCounter.ToString();
                SheetNumbers[bubble.syntheticSheetId] = _sheetCounter;

                AssignEntryPointLabels(bubble, sheetNum);

                // Letters restart at "A" on every sheet.
                int savedLetterCounter = _letterCounter;
                _letterCounter = 0;

                Element root = _registry.GetElement(bubble.rootId);
                if (root != null) DfsElement(root, bubble);
                _letterCounter = savedLetterCounter;
            }

            /// <summary>
            /// Cada punto de entrada de una hoja recibe su propia etiqueta: con una sola,
            /// el número de la hoja; con varias, "1a", "1b"... con la raíz primero y el
            /// resto ordenado por posición horizontal.
            /// </summary>
            private void AssignEntryPointLabels(Bubble bubble, string sheetNum)
            {
                var entries = new List<string>();
                Element rootElem = _registry.GetElement(bubble.rootId);
                if (rootElem != null && IsEntryPoint(rootElem)) entries.Add(bubble.rootId);

                var others = new List<Element>();
                foreach (string id in bubble.elementIds)
                {
                    if (id == bubble.rootId) continue;
                    Element e = _registry.GetElement(id);
                    if (e != null && IsEntryPoint(e)) others.Add(e);
                }
                // The root is always labelled first; the other entry points follow by x position.
                others.Sort((a, b) => a.position.x.CompareTo(b.position.x));
                foreach (var e in others) entries.Add(e.id);

                if (entries.Count == 0) return;
                if (entries.Count == 1) EntryLabels[entries[0]] = sheetNum;
                else for (int i = 0; i < entries.Count; i++)
                        EntryLabels[entries[i]] = sheetNum + (char)('a' + i);
            }

            private void DfsElement(Element elem, Bubble bubble)
            {
                // Each element is handled once per run, even when reached from several paths or
                // sheets.
                if (elem == null || _seenElements.Contains(elem.id)) return;
                if (!bubble.elementIds.Contains(elem.id)) return;
                _seenElements.Add(elem.id);

                // The Fork gets its letter before its cases are visited, so AssignCaseLetter finds
                // it. A case reached before its Fork gets no letter.
                if (IsCase(elem))
                    AssignCaseLetter(elem);
                else if (IsEligibleForLetter(elem))
                    Letters[elem.id] = RouteNumbering.LetterFromIndex(_letterCounter++);

                // For a Fork, only its cases are followed, in ForkManager order, and its outgoing
                // connections are not.
                if (elem.elementType == ElementType.Choice ||
                    elem.elementType == ElementType.Risk ||
                    elem.elementType == ElementType.Evaluate)
                {
                    var caseIds = _forks?.GetCasesForFork(elem.id);
                    if (caseIds != null)
                        foreach (string cid in caseIds)
                            DfsElement(_registry.GetElement(cid), bubble);
                }
                else if (elem.elementType == ElementType.Turn &&
                         !string.IsNullOrEmpty(elem.pairedTurnId) &&
                         Element.TurnIdCompare(elem.id, elem.pairedTurnId) < 0)
                {
                    // The jump happens only when the paired Turn is the root of a bubble.
                    if (_byRootId.TryGetValue(elem.pairedTurnId, out Bubble otherBubble))
                        DfsBubble(otherBubble);
                }
                else
                {
                    foreach (string oid in elem.outgoingConnections)
                        DfsElement(_registry.GetElement(oid), bubble);
                }
            }

            private void AssignCaseLetter(Element caseElem)
            {
                string choiceId = caseElem.forkId;
                if (string.IsNullOrEmpty(choiceId)) return;
                if (!Letters.TryGetValue(choiceId, out string choiceLetter)) return;

                var caseIds = _forks?.GetCasesForFork(choiceId);
                if (caseIds == null) return;
                int idx = caseIds.IndexOf(caseElem.id);
                if (idx < 0) return;

                // Case letters use 1-based positions: the second case of Fork "B" is "B2".
                Letters[caseElem.id] = choiceLetter + (idx + 1);
            }

            /// <summary>
            /// Puntos de entrada de una hoja: el Beginning y los Turn emparejados que no
            /// van antes que su pareja.
            /// </summary>
            private static bool IsEntryPoint(Element e)
            {
                if (e.elementType == ElementType.Beginning) return true;
                if (e.elementType != ElementType.Turn) return false;
                if (string.IsNullOrEmpty(e.pairedTurnId)) return false;
                // Matches GetElementLetter: the Turn that does not sort first is the entry point.
                return Element.TurnIdCompare(e.id, e.pairedTurnId) >= 0;
            }
        }
    }
}
