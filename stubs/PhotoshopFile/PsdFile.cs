// Stands in for the PSD library's PsdFile (namespace PhotoshopFile): parses a Photoshop document (PSD, or PSB, the
// large-document form) into its header and layer records. Written from its callers (src/Export/PsdReader.cs); see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PhotoshopFile
{
    /// <summary>Photoshop colour modes this reader names.</summary>
    public enum PsdColorMode
    {
        Bitmap = 0,
        Grayscale = 1,
        Indexed = 2,
        RGB = 3,
        CMYK = 4,
        Multichannel = 7,
        Duotone = 8,
        Lab = 9,
    }

    /// <summary>
    /// A Photoshop document read whole into memory. Layers are listed as the file stores them, bottom first; group
    /// folders and their closing dividers are layers too, told apart by <see cref="Layer.SectionType"/>.
    /// Channel pixels stay compressed until <see cref="Channel.GetBytes"/> is asked for them.
    /// </summary>
    public sealed class PsdFile
    {
        /// <summary>1 for PSD, 2 for PSB.</summary>
        public int Version { get; private set; }
        public int ChannelCount { get; private set; }
        public int RowCount { get; private set; }
        public int ColumnCount { get; private set; }
        public int BitDepth { get; private set; }
        public PsdColorMode ColorMode { get; private set; }
        public List<Layer> Layers { get; } = new List<Layer>();

        public bool IsLargeDocument => Version == 2;

        private byte[] _data;

        public PsdFile(string path)
        {
            Load(File.ReadAllBytes(path));
        }

        public PsdFile(byte[] data)
        {
            Load(data);
        }

        private void Load(byte[] data)
        {
            _data = data;
            var r = new BigEndianReader(data);
            if (data.Length < 26 || r.ReadAscii(4) != "8BPS")
                throw new InvalidDataException("Not a Photoshop document: it does not begin with 8BPS.");
            Version = r.ReadUInt16();
            if (Version != 1 && Version != 2)
                throw new InvalidDataException("Unknown Photoshop file version " + Version + ".");
            r.Skip(6);
            ChannelCount = r.ReadUInt16();
            RowCount = r.ReadInt32();
            ColumnCount = r.ReadInt32();
            BitDepth = r.ReadUInt16();
            ColorMode = (PsdColorMode)r.ReadUInt16();

            r.Skip(r.ReadUInt32());                  // colour mode data
            r.Skip(r.ReadUInt32());                  // image resources

            long sectionLength = IsLargeDocument ? r.ReadInt64() : r.ReadUInt32();
            long sectionEnd = r.Position + sectionLength;
            if (sectionLength > 0)
            {
                long infoLength = IsLargeDocument ? r.ReadInt64() : r.ReadUInt32();
                long infoEnd = r.Position + infoLength;
                if (infoLength > 0)
                    ReadLayerInfo(r);
                r.Position = infoEnd;

                // Global mask info, then document-level tagged blocks. 16- and 32-bit documents keep their layers in an
                // Lr16 / Lr32 block here rather than in the layer info above.
                if (r.Position + 4 <= sectionEnd)
                    r.Skip(r.ReadUInt32());
                while (r.Position + 12 <= sectionEnd)
                {
                    string sig = r.ReadAscii(4);
                    if (sig != "8BIM" && sig != "8B64") break;
                    string key = r.ReadAscii(4);
                    long len = IsLongBlock(key) ? r.ReadInt64() : r.ReadUInt32();
                    long end = r.Position + len;
                    if ((key == "Lr16" || key == "Lr32" || key == "Layr") && Layers.Count == 0)
                        ReadLayerInfo(r);
                    r.Position = end;
                    // Document-level blocks are padded to four bytes.
                    while (r.Position % 4 != 0 && r.Position < sectionEnd) r.Position++;
                }
            }
        }

        /// <summary>The blocks whose length is eight bytes wide in a PSB.</summary>
        private bool IsLongBlock(string key)
        {
            if (!IsLargeDocument) return false;
            switch (key)
            {
                case "LMsk": case "Lr16": case "Lr32": case "Layr": case "Mt16": case "Mt32": case "Mtrn":
                case "Alph": case "FMsk": case "lnk2": case "FEid": case "FXid": case "PxSD":
                    return true;
                default:
                    return false;
            }
        }

        private void ReadLayerInfo(BigEndianReader r)
        {
            // A negative count means the first alpha channel of the merged image is its transparency; the layers are
            // the same either way.
            int count = Math.Abs((int)r.ReadInt16());
            var layers = new List<Layer>(count);
            for (int i = 0; i < count; i++)
                layers.Add(ReadLayerRecord(r));

            // Channel data follows all the records, layer by layer, channel by channel, in record order.
            foreach (Layer layer in layers)
            {
                foreach (Channel ch in layer.Channels)
                {
                    ch.Offset = r.Position;
                    r.Position += ch.Length;
                }
            }
            Layers.AddRange(layers);
        }

        private Layer ReadLayerRecord(BigEndianReader r)
        {
            var layer = new Layer(this);
            int top = r.ReadInt32(), left = r.ReadInt32(), bottom = r.ReadInt32(), right = r.ReadInt32();
            layer.Rect = new LayerRect(left, top, right - left, bottom - top);

            int channels = r.ReadUInt16();
            for (int c = 0; c < channels; c++)
            {
                short id = r.ReadInt16();
                long length = IsLargeDocument ? r.ReadInt64() : r.ReadUInt32();
                layer.Channels.Add(new Channel(layer, id, length));
            }

            if (r.ReadAscii(4) != "8BIM")
                throw new InvalidDataException("A layer record is damaged (no blend signature).");
            layer.BlendModeKey = r.ReadAscii(4);
            layer.Opacity = r.ReadByte();
            layer.Clipping = r.ReadByte() != 0;
            byte flags = r.ReadByte();
            layer.Visible = (flags & 0x02) == 0;
            r.ReadByte();

            long extraLength = r.ReadUInt32();
            long extraEnd = r.Position + extraLength;

            long maskLength = r.ReadUInt32();
            layer.HasMask = maskLength > 0;
            r.Skip(maskLength);
            r.Skip(r.ReadUInt32());                  // blending ranges

            int nameLength = r.ReadByte();
            layer.Name = Encoding.Latin1.GetString(r.ReadBytes(nameLength));
            // The Pascal name, length byte included, is padded to a multiple of four.
            int padded = (nameLength + 1 + 3) & ~3;
            r.Skip(padded - nameLength - 1);

            while (r.Position + 12 <= extraEnd)
            {
                string sig = r.ReadAscii(4);
                if (sig != "8BIM" && sig != "8B64") break;
                string key = r.ReadAscii(4);
                long len = IsLongBlock(key) ? r.ReadInt64() : r.ReadUInt32();
                long end = r.Position + len;
                switch (key)
                {
                    case "luni":
                        int chars = r.ReadInt32();
                        string uni = Encoding.BigEndianUnicode.GetString(r.ReadBytes(chars * 2));
                        layer.Name = uni.TrimEnd('\0');
                        break;
                    case "lsct":
                    case "lsdk":
                        layer.SectionType = (LayerSectionType)r.ReadInt32();
                        if (len >= 12 && r.ReadAscii(4) == "8BIM")
                            layer.SectionBlendModeKey = r.ReadAscii(4);
                        break;
                    case "iOpa":
                        layer.FillOpacity = r.ReadByte();
                        break;
                }
                r.Position = end;
            }
            r.Position = extraEnd;
            return layer;
        }

        /// <summary>The bytes of a channel as stored (compression word first).</summary>
        internal ReadOnlySpan<byte> Raw(long offset, long length) => new ReadOnlySpan<byte>(_data, (int)offset, (int)length);
    }

    /// <summary>Reads big-endian numbers from a byte array, as every Photoshop field is stored.</summary>
    internal sealed class BigEndianReader
    {
        private readonly byte[] _d;
        public long Position;

        public BigEndianReader(byte[] d) { _d = d; }

        private void Need(long n)
        {
            if (Position < 0 || Position + n > _d.Length)
                throw new EndOfStreamException("The Photoshop document ends early.");
        }

        public byte ReadByte() { Need(1); return _d[Position++]; }
        public short ReadInt16() => (short)ReadUInt16();
        public ushort ReadUInt16() { Need(2); ushort v = (ushort)((_d[Position] << 8) | _d[Position + 1]); Position += 2; return v; }
        public int ReadInt32() => (int)ReadUInt32();
        public uint ReadUInt32()
        {
            Need(4);
            uint v = ((uint)_d[Position] << 24) | ((uint)_d[Position + 1] << 16) | ((uint)_d[Position + 2] << 8) | _d[Position + 3];
            Position += 4;
            return v;
        }
        public long ReadInt64() => ((long)ReadUInt32() << 32) | ReadUInt32();
        public byte[] ReadBytes(int n) { Need(n); var b = new byte[n]; Array.Copy(_d, Position, b, 0, n); Position += n; return b; }
        public string ReadAscii(int n) => Encoding.ASCII.GetString(ReadBytes(n));
        public void Skip(long n) { Need(n); Position += n; }
    }
}
