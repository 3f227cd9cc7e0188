namespace MiroRo.Data
{
    /// <summary>
    /// Which per-element art an artist draws: a dialogue's bubble or a sound's picture. Each kind
    /// has its own folder under images/art/&lt;chapter&gt;/ (ElementArt.FolderName).
    /// </summary>
    public enum ArtKind
    {
        DialogueBubble,
        Sound,
    }
}
