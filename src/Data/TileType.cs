namespace MiroRo.Data
{
    /// <summary>
    /// The kind of a grid tile. TileData only stores it and nothing names a value yet, so it
    /// declares none.
    /// </summary>
    public enum TileType
    {
    }
}
