// Stands in for the PSD library's Layer and Channel (namespace PhotoshopFile): one layer record of a Photoshop
// document and its channels, decoded on demand (raw, RLE or ZIP). Written from its callers (src/Export/PsdNode.cs,
// src/Export/PsdReader.cs); see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PhotoshopFile
{
    /// <summary>What a layer record is in the group structure (the <c>lsct</c> block).</summary>
    public enum LayerSectionType
    {
        /// <summary>An ordinary layer.</summary>
        Layer = 0,
        OpenFolder = 1,
        ClosedFolder = 2,
        /// <summary>The hidden record that closes a group; it sits below the group's layers.</summary>
        SectionDivider = 3,
    }

    /// <summary>A layer's bounds in document pixels, top-left origin.</summary>
    public struct LayerRect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public LayerRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public bool IsEmpty => Width <= 0 || Height <= 0;
    }

    public sealed class Layer
    {
        public PsdFile PsdFile { get; }
        public string Name { get; internal set; } = "";
        public LayerRect Rect { get; internal set; }
        public List<Channel> Channels { get; } = new List<Channel>();
        /// <summary>Four letters: <c>norm</c>, <c>mul </c>, <c>scrn</c>, <c>pass</c> (groups) …</summary>
        public string BlendModeKey { get; internal set; } = "norm";
        public byte Opacity { get; internal set; } = 255;
        /// <summary>The fill opacity (<c>iOpa</c>), 255 when the file gives none.</summary>
        public byte FillOpacity { get; internal set; } = 255;
        public bool Clipping { get; internal set; }
        public bool Visible { get; internal set; } = true;
        /// <summary>True when the layer carries a layer mask.</summary>
        public bool HasMask { get; internal set; }
        public LayerSectionType SectionType { get; internal set; }
        public string SectionBlendModeKey { get; internal set; }

        public bool IsGroup => SectionType == LayerSectionType.OpenFolder || SectionType == LayerSectionType.ClosedFolder;
        public bool IsSectionDivider => SectionType == LayerSectionType.SectionDivider;

        internal Layer(PsdFile file)
        {
            PsdFile = file;
        }

        /// <summary>The channel with this id (-1 transparency, 0.. colour, -2 user mask), or null.</summary>
        public Channel GetChannel(short id)
        {
            foreach (Channel c in Channels)
                if (c.ID == id) return c;
            return null;
        }

        public override string ToString() => Name;
    }

    public sealed class Channel
    {
        public Layer Layer { get; }
        /// <summary>-1 transparency, 0 red (or grey), 1 green, 2 blue, -2 layer mask, -3 real mask.</summary>
        public short ID { get; }
        /// <summary>Stored length in bytes, the compression word included.</summary>
        public long Length { get; }
        internal long Offset;

        internal Channel(Layer layer, short id, long length)
        {
            Layer = layer;
            ID = id;
            Length = length;
        }

        /// <summary>
        /// The channel over the layer's rect at 8 bits a sample, top row first: 16-bit samples keep their high byte,
        /// 32-bit (float) samples are clamped to 0..1. Empty for an empty rect.
        /// </summary>
        public byte[] GetBytes()
        {
            LayerRect rect = Layer.Rect;
            if (rect.IsEmpty || Length < 2) return new byte[0];
            PsdFile file = Layer.PsdFile;
            int depth = file.BitDepth;
            int w = rect.Width, h = rect.Height;
            int rowBytes = depth == 1 ? (w + 7) / 8 : w * depth / 8;
            ReadOnlySpan<byte> raw = file.Raw(Offset, Length);
            int compression = (raw[0] << 8) | raw[1];
            ReadOnlySpan<byte> body = raw.Slice(2);
            byte[] plane = new byte[rowBytes * h];

            switch (compression)
            {
                case 0:
                    body.Slice(0, Math.Min(plane.Length, body.Length)).CopyTo(plane);
                    break;
                case 1:
                    UnpackRle(body, plane, rowBytes, h, file.IsLargeDocument);
                    break;
                case 2:
                case 3:
                    using (var z = new ZLibStream(new MemoryStream(body.ToArray()), CompressionMode.Decompress))
                    {
                        int read = 0, n;
                        while (read < plane.Length && (n = z.Read(plane, read, plane.Length - read)) > 0) read += n;
                    }
                    if (compression == 3) Unpredict(plane, w, h, depth);
                    break;
                default:
                    throw new InvalidDataException("Unknown channel compression " + compression + ".");
            }
            return To8Bit(plane, w, h, depth);
        }

        private static void UnpackRle(ReadOnlySpan<byte> body, byte[] plane, int rowBytes, int rows, bool large)
        {
            // Row byte counts come first (two bytes each, four in a PSB), then the PackBits rows.
            int countSize = large ? 4 : 2;
            int pos = rows * countSize;
            for (int y = 0; y < rows; y++)
            {
                int rowLen = large
                    ? (body[y * 4] << 24) | (body[y * 4 + 1] << 16) | (body[y * 4 + 2] << 8) | body[y * 4 + 3]
                    : (body[y * 2] << 8) | body[y * 2 + 1];
                int end = pos + rowLen;
                int o = y * rowBytes, oEnd = o + rowBytes;
                while (pos < end && o < oEnd)
                {
                    sbyte n = (sbyte)body[pos++];
                    if (n >= 0)
                    {
                        int count = Math.Min(n + 1, oEnd - o);
                        body.Slice(pos, count).CopyTo(new Span<byte>(plane, o, count));
                        pos += n + 1;
                        o += count;
                    }
                    else if (n != -128)
                    {
                        byte v = body[pos++];
                        int count = Math.Min(1 - n, oEnd - o);
                        for (int i = 0; i < count; i++) plane[o++] = v;
                    }
                }
                pos = end;
            }
        }

        /// <summary>Undoes ZIP-with-prediction: each row is stored as differences from the sample to its left.</summary>
        private static void Unpredict(byte[] plane, int w, int h, int depth)
        {
            if (depth == 8)
            {
                for (int y = 0; y < h; y++)
                    for (int x = 1; x < w; x++)
                        plane[y * w + x] += plane[y * w + x - 1];
            }
            else if (depth == 16)
            {
                for (int y = 0; y < h; y++)
                {
                    int row = y * w * 2;
                    for (int x = 1; x < w; x++)
                    {
                        int i = row + x * 2;
                        int prev = (plane[i - 2] << 8) | plane[i - 1];
                        int v = (((plane[i] << 8) | plane[i + 1]) + prev) & 0xFFFF;
                        plane[i] = (byte)(v >> 8);
                        plane[i + 1] = (byte)v;
                    }
                }
            }
            else if (depth == 32)
            {
                // Byte differences across the whole row, whose bytes are stored plane by plane (all first bytes, then
                // all second bytes …); put each float's four bytes back together.
                int rowBytes = w * 4;
                var tmp = new byte[rowBytes];
                for (int y = 0; y < h; y++)
                {
                    int row = y * rowBytes;
                    for (int i = 1; i < rowBytes; i++) plane[row + i] += plane[row + i - 1];
                    for (int x = 0; x < w; x++)
                        for (int b = 0; b < 4; b++)
                            tmp[x * 4 + b] = plane[row + b * w + x];
                    Array.Copy(tmp, 0, plane, row, rowBytes);
                }
            }
        }

        private static byte[] To8Bit(byte[] plane, int w, int h, int depth)
        {
            switch (depth)
            {
                case 8:
                    return plane;
                case 16:
                {
                    var o = new byte[w * h];
                    for (int i = 0; i < o.Length; i++) o[i] = plane[i * 2];
                    return o;
                }
                case 32:
                {
                    var o = new byte[w * h];
                    for (int i = 0; i < o.Length; i++)
                    {
                        int bits = (plane[i * 4] << 24) | (plane[i * 4 + 1] << 16) | (plane[i * 4 + 2] << 8) | plane[i * 4 + 3];
                        float f = BitConverter.Int32BitsToSingle(bits);
                        o[i] = (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
                    }
                    return o;
                }
                case 1:
                {
                    // Bitmap documents: a set bit is black.
                    int rowBytes = (w + 7) / 8;
                    var o = new byte[w * h];
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            o[y * w + x] = (plane[y * rowBytes + x / 8] & (0x80 >> (x % 8))) != 0 ? (byte)0 : (byte)255;
                    return o;
                }
                default:
                    throw new InvalidDataException("Unsupported bit depth " + depth + ".");
            }
        }
    }
}
