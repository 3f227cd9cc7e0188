namespace MiroRo.Spell
{
    /// <summary>
    /// One word of a text as SpellText.Words finds it: where it starts, how long it is, the word
    /// as written and the key it is looked up by (lower case, possessive dropped).
    /// </summary>
    public class Doubt
    {
        public int Start;
        public int Length;
        public string Word;
        public string Key;
    }
}
