// Stand-in for TextMeshPro's text info: the laid-out characters, lines, links and mesh streams of a text object. Part of the engine stand-in (see README).
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// The result of laying out a text, in the text's local space (the RectTransform's rect
    /// coordinates). Arrays may be longer than the counts, as in TMP; only the first
    /// characterCount / lineCount / linkCount entries are current.
    /// </summary>
    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        internal int linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        /// <summary>Offset of the character in the source text (rich-text tags included).</summary>
        public int index;
        public int lineNumber;
        public bool isVisible;
        public int materialReferenceIndex;
        /// <summary>First of the character's four vertices in its mesh (visible characters only).</summary>
        public int vertexIndex;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        /// <summary>Font units to local units: size / pointSize.</summary>
        public float scale;
    }

    public struct Extents
    {
        public Vector2 min;
        public Vector2 max;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        /// <summary>Width of the line's content from its first character to its last visible one.</summary>
        public float length;
        public float lineHeight;
        public float ascender;
        public float descender;
        /// <summary>The width the line was laid out in (the rect width, or the content width when not wrapping).</summary>
        public float width;
        public Extents lineExtents;
    }

    public struct TMP_LinkInfo
    {
        internal string linkID;
        internal int linkTextfirstCharacterIndex;
        internal int linkTextLength;

        public string GetLinkID() => linkID;
    }

    /// <summary>Vertex streams of one material's mesh: four entries per visible character.</summary>
    public struct TMP_MeshInfo
    {
        public Color32[] colors32;
        public Vector2[] uvs2;
    }
}
