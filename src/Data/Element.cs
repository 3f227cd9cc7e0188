using System.Collections.Generic;
using UnityEngine;
using MiroRo.Core;

namespace MiroRo.Data
{
    /// <summary>
    /// A timeline element - one row of the manifest plus optional editor-only visual metadata.
    ///
    /// Business fields live directly on the instance and read/write the typed ElementPositionData row.
    /// </summary>
    [System.Serializable]
    public class Element
    {
        public readonly string id;
        public readonly ElementType elementType;

        // Back-reference to the CSV row. All business fields are exposed as properties that
        // read/write through this reference.
        private Banks.ElementPositionData _posData;

        // Visual metadata only - side bar inputs, not timeline data.
        public LayoutMakerVisualData layoutMakerData;

        // ---- Business fields (stored in _posData) ----

        public Vector2 position
        {
            // With no backing row, getters return defaults and setters do nothing. This class
            // never creates a row.
            get => _posData == null ? Vector2.zero : new Vector2(_posData.position_x, _posData.position_y);
            set { if (_posData != null) { _posData.position_x = value.x; _posData.position_y = value.y; } }
        }

        public float writerX
        {
            get => _posData == null ? 0f : _posData.writer_x;
            set { if (_posData != null) _posData.writer_x = value; }
        }

        /// <summary>World Y where this Dialogue is spoken. NaN = no explicit Y.</summary>
        public float writerY
        {
            // With no row this returns NaN, not 0, so HasWriterY is false and 0 remains a valid Y.
            get => _posData == null ? float.NaN : _posData.writer_y;
            set { if (_posData != null) _posData.writer_y = value; }
        }

        public bool HasWriterY => _posData != null && !float.IsNaN(_posData.writer_y);

        public float cardHeight
        {
            get => _posData == null ? 0f : _posData.card_height;
            set { if (_posData != null) _posData.card_height = value; }
        }

        public float pageLoc
        {
            get => _posData == null ? 0f : _posData.page_loc;
            set { if (_posData != null) _posData.page_loc = value; }
        }

        public string sheetId
        {
            // An empty stored id reads back as null, and a null written here is stored as "". The
            // other id properties follow the same rule.
            get => (_posData == null || string.IsNullOrEmpty(_posData.sheet_id)) ? null : _posData.sheet_id;
            set { if (_posData != null) _posData.sheet_id = value ?? ""; }
        }

        /// <summary>
        /// An element with no row counts as active.
        /// </summary>
        public bool IsActiveData => _posData == null || _posData.Active;

        public string pairedTurnId
        {
            get => (_posData == null || string.IsNullOrEmpty(_posData.paired_turn_id)) ? null : _posData.paired_turn_id;
            set { if (_posData != null) _posData.paired_turn_id = value ?? ""; }
        }

        /// <summary>Numeric part of a Turn id ("Turn_7" -> 7, 0 if unparseable).</summary>
        public static int TurnIdNumber(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            int u = id.IndexOf('_');
            // The number is taken from everything after the first '_', so "Turn_7" gives 7. Both
            // "Turn_a" and "Turn" give 0.
            return (u < 0 || !int.TryParse(id.Substring(u + 1), out int n)) ? 0 : n;
        }

        /// <summary>Numeric Turn-id comparator; makes Turn_10 sort after Turn_9 where plain string compare cannot.</summary>
        public static int TurnIdCompare(string a, string b) => TurnIdNumber(a).CompareTo(TurnIdNumber(b));

        /// <summary>A Turn with nothing paired yet.</summary>
        public bool IsUncommittedTurn => elementType == ElementType.Turn && string.IsNullOrEmpty(pairedTurnId);
        /// <summary>Destination half: non-empty paired_turn_id carrying the higher numeric id. Int compare, never string.</summary>
        public bool IsTurnDestinationHalf => elementType == ElementType.Turn &&
            !string.IsNullOrEmpty(pairedTurnId) && TurnIdNumber(id) > TurnIdNumber(pairedTurnId);
        /// <summary>Source half of a committed pair.</summary>
        public bool IsTurnSourceHalf => elementType == ElementType.Turn && !IsTurnDestinationHalf;

        public bool suspended
        {
            get => _posData != null && _posData.suspended;
            set { if (_posData != null) _posData.suspended = value; }
        }

        public bool parked
        {
            get => _posData != null && _posData.parked;
            set { if (_posData != null) _posData.parked = value; }
        }

        public bool active => _posData == null || _posData.Active;

        public string stencilName
        {
            // Unlike the id properties, this passes null and "" through unchanged.
            get => _posData?.stencil_name;
            set { if (_posData != null) _posData.stencil_name = value ?? ""; }
        }

        public string forkId
        {
            get => (_posData == null || string.IsNullOrEmpty(_posData.fork_id)) ? null : _posData.fork_id;
            set { if (_posData != null) _posData.fork_id = value ?? ""; }
        }

        public string branchId
        {
            get => (_posData == null || string.IsNullOrEmpty(_posData.branch_id)) ? null : _posData.branch_id;
            set { if (_posData != null) _posData.branch_id = value ?? ""; }
        }

        /// <summary>Owning trunk card.</summary>
        public string anchorId
        {
            get => (_posData == null || string.IsNullOrEmpty(_posData.anchor_id)) ? null : _posData.anchor_id;
            set { if (_posData != null) _posData.anchor_id = value ?? ""; }
        }

        /// <summary>
        /// Fork only: where on the trunk's edge the flange sits, 0..1 along its X extent.
        /// </summary>
        public float anchorT
        {
            get => _posData == null ? 0f : _posData.anchor_t;
            set { if (_posData != null) _posData.anchor_t = value; }
        }
        
        /// <summary> Flow edges: this card's successors, stored ';'-joined in the row's outgoing_connections. </summary>
        public List<string> outgoingConnections
        {
            get => _outgoingConnections;
            set
            {
                // Assigning null stores an empty list. An empty list is saved as "", not ";".
                _outgoingConnections = value ?? new List<string>();
                if (_posData != null)
                    _posData.outgoing_connections = _outgoingConnections.Count > 0
                        ? string.Join(";", _outgoingConnections)
                        : "";
            }
        }
        /// <summary>
        /// This is a cached copy. Changing the list in place does not update the row; only
        /// assigning the property writes it back.
        /// </summary>
        private List<string> _outgoingConnections = new List<string>();

        
        public Element(string id, ElementType elementType, Banks.ElementPositionData posData)
        {
            this.id = id;
            this.elementType = elementType;
            _posData = posData;

            // Empty entries are dropped, so "a;;b;" parses to [a, b].
            if (posData != null && !string.IsNullOrEmpty(posData.outgoing_connections))
                _outgoingConnections = new List<string>(
                    posData.outgoing_connections.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));

            InitializeLayoutMakerData();
        }

        private void InitializeLayoutMakerData()
        {
            if (elementType == ElementType.Frame ||
                elementType == ElementType.Dialogue ||
                elementType == ElementType.Choice)
            {
                // Only these three types get layout visuals. This list must match
                // HasLayoutMakerVisuals.
                layoutMakerData = new LayoutMakerVisualData(elementType);
            }
        }

        public bool IsOrphaned => string.IsNullOrEmpty(sheetId);

        public bool IsCard =>
            elementType == ElementType.Frame ||
            elementType == ElementType.Dialogue ||
            elementType == ElementType.Sound ||
            elementType == ElementType.Action ||
            elementType == ElementType.Description;

        public bool IsCase =>
            elementType == ElementType.ChoiceCase ||
            elementType == ElementType.EvaluateCase ||
            elementType == ElementType.RiskCase;

        public bool IsFork =>
            elementType == ElementType.Risk ||
            elementType == ElementType.Evaluate ||
            elementType == ElementType.Choice;

        /// <summary>A card that rides above (or combines with) a Case in a bundle.</summary>
        public bool IsRider => IsRiderType(elementType);

        /// <summary>Rider-ness from TYPE alone.</summary>
        public static bool IsRiderType(ElementType type)
            => type == ElementType.Frame || type == ElementType.Sound;
        /// <summary>A slot that anchors its bundle.</summary>
        public bool IsHost => !IsRider;
        /// <summary>Alias of IsFork.</summary>
        public bool IsSplit => IsFork;
        public bool HasLayoutMakerVisuals =>
            elementType == ElementType.Frame ||
            elementType == ElementType.Dialogue ||
            elementType == ElementType.Choice;

        public Vector3 WorldPosition => CoordinateMapper.DataToWorld(position, 0f);
    }
}
