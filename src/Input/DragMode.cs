namespace MiroRo.Input
{
    /// <summary>What the left (or middle) button is currently dragging on the map.</summary>
    public enum DragMode
    {
        None,
        Element,
        Bubble,
        Fork,
        Marquee,
        CameraPan
    }
}
