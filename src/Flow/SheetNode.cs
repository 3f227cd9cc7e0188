using System.Collections.Generic;
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Flow
{
    /// <summary>Una conexión de la hoja a otra hoja.</summary>
    public class SheetExit
    {
        public string fromSheetId;   // sheet de origen
        public string elementId;     // elemento de origen
        /// <summary>Tipo de salida.</summary>
        public SheetExitKind kind;
        /// <summary>
        /// Marks the general exit, or the default answer when there are cases.
        /// </summary>
        public bool isBasic;         // general (sin caso) o la respuesta por defecto
        public string branchCaseId;  // caso concreto al que pertenece (null si no hay caso)
        public string label;         // etiqueta de la salida
        public string toSheetId;     // sheet destino o null
        public bool unconnected;     // sin destino
        public bool suspended;       // desactivada
        /// <summary>
        /// True by default; code that finds the target sheet missing or unreachable clears it.
        /// </summary>
        public bool reachable = true; // sheet destino existe y es alcanzable
    }

    /// <summary>Una hoja del grafo de hojas y sus salidas.</summary>
    public class SheetNode
    {
        public string sheetId;
        public string rootId;        // element raíz
        public string displayName;
        public bool isBeginning;
        public bool isStart;
        public bool isOrphan;
        public bool isBlank;
        public Vector2 blackboardPos;
        public readonly List<SheetExit> exits = new List<SheetExit>();
        /// <summary>
        /// -1 means no depth has been set yet.
        /// </summary>
        public int depth = -1;
    }
}
