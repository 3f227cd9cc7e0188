namespace MiroRo.Data
{
    /// <summary>
    /// Layout-maker state of an element that has a visual there (frames, dialogues, choices).
    /// Element creates one per such element; for now it only records the element's type.
    /// </summary>
    public class LayoutMakerVisualData
    {
        public readonly ElementType elementType;

        public LayoutMakerVisualData(ElementType elementType)
        {
            this.elementType = elementType;
        }
    }
}
