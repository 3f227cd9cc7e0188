// Stand-in for Unity's Font: a named handle on a font file; nothing is rasterised. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public class Font : Object
    {
        public Font()
        {
        }

        /// <summary>Resources.Load passes the file path; the name is the file's name without extension.</summary>
        public Font(string name)
        {
            SourcePath = name;
            this.name = string.IsNullOrEmpty(name) ? name : System.IO.Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>The file (or name) this font was made from; kept for the stand-in's own use.</summary>
        internal string SourcePath { get; }
    }
}
