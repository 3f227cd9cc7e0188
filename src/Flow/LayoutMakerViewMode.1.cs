using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Flow
{
    public partial class LayoutMakerViewMode : MonoBehaviour
    {
        /// <summary>
        /// The element kinds a layer is compared against. Layers carry a plain ElementType, so
        /// these are its values under the name the layer code reads.
        /// </summary>
        private static class LayoutElementType
        {
            public const ElementType Frame = ElementType.Frame;
        }

        /// <summary>
        /// The element kinds a path entry is compared against; PathEntry.elementType is an
        /// ElementType, so these are its values.
        /// </summary>
        private static class PathEntryType
        {
            public const ElementType Frame = ElementType.Frame;
        }
    }
}
