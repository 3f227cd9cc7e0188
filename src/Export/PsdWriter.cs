using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// Writes a layered Photoshop document (PSD version 1, RGB, 8 bits a channel).
    ///
    /// Layers are added bottom to top: the first call is the lowest layer in the panel. A group is
    /// opened with <see cref="BeginGroup"/>, filled, and closed with <see cref="EndGroup"/>; in the
    /// file that becomes a section divider below the group's layers and the folder record above
    /// them, as Photoshop stores groups. Pixel data is cut to each layer's drawn bounds and
    /// PackBits-compressed as it is added, so a document of many full-canvas layers stays small in
    /// memory and on disk. Names keep every character through the Unicode name block (<c>luni</c>).
    /// </summary>
    public sealed class PsdWriter
    {
        private const int SECTION_NONE = -1;
        private const int SECTION_OPEN = 1;
        private const int SECTION_CLOSED = 2;
        private const int SECTION_DIVIDER = 3;

        // Layer record flags: bit 1 hides the layer; bit 3 says bit 4 is meaningful; bit 4 marks a
        // record whose pixels don't draw (group folders and their dividers).
        private const byte FLAG_HIDDEN = 0x02;
        private const byte FLAG_PS5 = 0x08;
        private const byte FLAG_NO_PIXELS = 0x10;

        private sealed class LayerRecord
        {
            public string name;
            public int x, y, w, h;
            public byte[][] channels;       // alpha, red, green, blue: compression word + data
            public bool visible;
            public int section = SECTION_NONE;
        }

        private sealed class OpenGroup
        {
            public string name;
            public bool expanded;
            public bool visible;
        }

        private readonly int _width;
        private readonly int _height;
        private readonly List<LayerRecord> _layers = new List<LayerRecord>();
        private readonly Stack<OpenGroup> _groups = new Stack<OpenGroup>();

        // The merged image readers show when they don't read layers: what the visible layers look
        // like over white, kept up to date as layers are added.
        private readonly byte[] _composite;

        public PsdWriter(int width, int height)
        {
            _width = width;
            _height = height;
            _composite = new byte[width * height * 3];
            for (int i = 0; i < _composite.Length; i++) _composite[i] = 255;
        }

        /// <summary>An opaque layer of one colour over the whole canvas.</summary>
        public void AddSolidColorLayer(string name, byte r, byte g, byte b)
        {
            byte[] argb = new byte[_width * _height * 4];
            for (int i = 0; i < argb.Length; i += 4)
            {
                argb[i] = 255;
                argb[i + 1] = r;
                argb[i + 2] = g;
                argb[i + 3] = b;
            }
            AddRasterLayer(name, argb);
        }

        /// <summary>
        /// Opens a group. <paramref name="expanded"/> shows it opened in the layer panel;
        /// <paramref name="visible"/> is its eye. Groups nest until the matching <see cref="EndGroup"/>.
        /// </summary>
        public void BeginGroup(string name, bool expanded, bool visible)
        {
            _groups.Push(new OpenGroup { name = name, expanded = expanded, visible = visible });
            _layers.Add(new LayerRecord
            {
                name = "</Layer group>",
                channels = EmptyChannels(),
                visible = true,
                section = SECTION_DIVIDER,
            });
        }

        public void EndGroup()
        {
            if (_groups.Count == 0)
                throw new InvalidOperationException("[PsdWriter] EndGroup without a BeginGroup.");
            OpenGroup g = _groups.Pop();
            _layers.Add(new LayerRecord
            {
                name = g.name,
                channels = EmptyChannels(),
                visible = g.visible,
                section = g.expanded ? SECTION_OPEN : SECTION_CLOSED,
            });
        }

        /// <summary>
        /// A paint layer from a full-canvas buffer: 4 bytes a pixel in the order alpha, red, green,
        /// blue, top row first (see <see cref="ConvertPixels32ToARGB"/>).
        /// </summary>
        public void AddRasterLayer(string name, byte[] argb, bool visible = true)
        {
            if (argb == null || argb.Length != _width * _height * 4)
            {
                // A buffer of another size can't be placed on this canvas; the layer is kept, empty,
                // so the artist still sees where it belongs.
                Debug.LogWarning("[PsdWriter] Layer '" + name + "' has " + (argb?.Length ?? 0) + " bytes, not "
                    + (_width * _height * 4) + " for " + _width + "x" + _height + "; written empty.");
                AddEmptyLayer(name, visible);
                return;
            }

            // The layer's bounds are those of its drawn (non-transparent) pixels.
            int minX = _width, minY = _height, maxX = -1, maxY = -1;
            for (int y = 0; y < _height; y++)
            {
                int row = y * _width * 4;
                for (int x = 0; x < _width; x++)
                {
                    if (argb[row + x * 4] == 0) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < 0)
            {
                AddEmptyLayer(name, visible);
                return;
            }

            int w = maxX - minX + 1, h = maxY - minY + 1;
            byte[][] channels = new byte[4][];
            byte[] plane = new byte[w * h];
            for (int c = 0; c < 4; c++)
            {
                for (int y = 0; y < h; y++)
                {
                    int src = ((minY + y) * _width + minX) * 4 + c;
                    for (int x = 0; x < w; x++, src += 4) plane[y * w + x] = argb[src];
                }
                channels[c] = PackChannel(plane, w, h);
            }

            _layers.Add(new LayerRecord { name = name, x = minX, y = minY, w = w, h = h, channels = channels, visible = visible });
            if (visible && GroupsVisible()) Blend(argb);
        }

        /// <summary>A transparent paint layer, ready to draw in.</summary>
        public void AddEmptyLayer(string name, bool visible = true)
        {
            _layers.Add(new LayerRecord { name = name, channels = EmptyChannels(), visible = visible });
        }

        public void Save(string path)
        {
            if (_groups.Count > 0)
                throw new InvalidOperationException("[PsdWriter] " + _groups.Count + " group(s) still open at Save.");

            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var bw = new BufferedStream(fs, 1 << 16))
            {
                var o = new BigEndian(bw);

                // Header: signature, version 1, reserved, 3 channels, rows, columns, 8 bits, RGB.
                o.Ascii("8BPS");
                o.U16(1);
                o.Zeros(6);
                o.U16(3);
                o.U32((uint)_height);
                o.U32((uint)_width);
                o.U16(8);
                o.U16(3);

                o.U32(0); // colour mode data
                o.U32(0); // image resources

                byte[] layerInfo = BuildLayerInfo();
                o.U32((uint)(4 + layerInfo.Length + 4));
                o.U32((uint)layerInfo.Length);
                o.Bytes(layerInfo);
                o.U32(0); // global layer mask info

                WriteMergedImage(o);
            }
        }

        /// <summary>
        /// Unity pixels (rows bottom-up) to the writer's ARGB order. <paramref name="flipY"/> turns the
        /// rows over, which every Unity texture needs, since the PSD stores its top row first.
        /// </summary>
        public static byte[] ConvertPixels32ToARGB(Color32[] px, int w, int h, bool flipY)
        {
            byte[] argb = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int srcRow = (flipY ? h - 1 - y : y) * w;
                int dst = y * w * 4;
                for (int x = 0; x < w; x++, dst += 4)
                {
                    Color32 c = px[srcRow + x];
                    argb[dst] = c.a;
                    argb[dst + 1] = c.r;
                    argb[dst + 2] = c.g;
                    argb[dst + 3] = c.b;
                }
            }
            return argb;
        }

        private bool GroupsVisible()
        {
            foreach (OpenGroup g in _groups)
                if (!g.visible) return false;
            return true;
        }

        private void Blend(byte[] argb)
        {
            for (int i = 0, p = 0; p < _composite.Length; i += 4, p += 3)
            {
                int a = argb[i];
                if (a == 0) continue;
                for (int c = 0; c < 3; c++)
                    _composite[p + c] = (byte)((argb[i + 1 + c] * a + _composite[p + c] * (255 - a) + 127) / 255);
            }
        }

        private static byte[][] EmptyChannels()
        {
            // No pixels: each channel is only its compression word (raw).
            return new[] { new byte[2], new byte[2], new byte[2], new byte[2] };
        }

        private byte[] BuildLayerInfo()
        {
            var ms = new MemoryStream();
            var o = new BigEndian(ms);
            o.U16((ushort)_layers.Count);

            short[] ids = { -1, 0, 1, 2 };
            foreach (LayerRecord l in _layers)
            {
                o.I32(l.y);
                o.I32(l.x);
                o.I32(l.y + l.h);
                o.I32(l.x + l.w);
                o.U16(4);
                for (int c = 0; c < 4; c++)
                {
                    o.U16((ushort)ids[c]);
                    o.U32((uint)l.channels[c].Length);
                }

                o.Ascii("8BIM");
                o.Ascii(l.section == SECTION_OPEN || l.section == SECTION_CLOSED ? "pass" : "norm");
                o.U8(255);  // opacity
                o.U8(0);    // clipping: base
                byte flags = FLAG_PS5;
                if (!l.visible) flags |= FLAG_HIDDEN;
                if (l.section != SECTION_NONE) flags |= FLAG_NO_PIXELS;
                o.U8(flags);
                o.U8(0);

                byte[] extra = BuildExtra(l);
                o.U32((uint)extra.Length);
                o.Bytes(extra);
            }

            foreach (LayerRecord l in _layers)
                foreach (byte[] ch in l.channels)
                    o.Bytes(ch);

            // The layer info is padded to a multiple of four bytes.
            while (ms.Length % 4 != 0) ms.WriteByte(0);
            return ms.ToArray();
        }

        private static byte[] BuildExtra(LayerRecord l)
        {
            var ms = new MemoryStream();
            var o = new BigEndian(ms);
            o.U32(0); // layer mask data
            o.U32(0); // blending ranges

            // The legacy name: one length byte, at most 255 bytes, padded with the length byte to a
            // multiple of four. Characters it can't hold become '?'; luni keeps the real name.
            string name = l.name ?? "";
            byte[] legacy = Encoding.ASCII.GetBytes(name);
            int n = Math.Min(legacy.Length, 255);
            o.U8((byte)n);
            ms.Write(legacy, 0, n);
            int pad = ((n + 1 + 3) & ~3) - (n + 1);
            o.Zeros(pad);

            // luni: the name in UTF-16, big-endian.
            byte[] uni = Encoding.BigEndianUnicode.GetBytes(name);
            int luniLength = 4 + uni.Length;
            int luniPadded = (luniLength + 3) & ~3;
            o.Ascii("8BIM");
            o.Ascii("luni");
            o.U32((uint)luniPadded);
            o.U32((uint)name.Length);
            o.Bytes(uni);
            o.Zeros(luniPadded - luniLength);

            if (l.section != SECTION_NONE)
            {
                bool folder = l.section != SECTION_DIVIDER;
                o.Ascii("8BIM");
                o.Ascii("lsct");
                o.U32(folder ? 12u : 4u);
                o.U32((uint)l.section);
                if (folder)
                {
                    o.Ascii("8BIM");
                    o.Ascii("pass");
                }
            }
            return ms.ToArray();
        }

        private void WriteMergedImage(BigEndian o)
        {
            // RLE: every row's byte count for all three channels first, then the packed rows.
            byte[] plane = new byte[_width * _height];
            var packedRows = new List<byte[]>(_height * 3);
            for (int c = 0; c < 3; c++)
            {
                for (int i = 0; i < plane.Length; i++) plane[i] = _composite[i * 3 + c];
                for (int y = 0; y < _height; y++) packedRows.Add(PackRow(plane, y * _width, _width));
            }
            o.U16(1);
            foreach (byte[] row in packedRows) o.U16((ushort)row.Length);
            foreach (byte[] row in packedRows) o.Bytes(row);
        }

        /// <summary>One channel of a layer: compression 1 (RLE), the rows' byte counts, then the rows.</summary>
        private static byte[] PackChannel(byte[] plane, int w, int h)
        {
            var rows = new byte[h][];
            int total = 2 + h * 2;
            for (int y = 0; y < h; y++)
            {
                rows[y] = PackRow(plane, y * w, w);
                total += rows[y].Length;
            }
            byte[] result = new byte[total];
            result[1] = 1;
            int p = 2;
            for (int y = 0; y < h; y++)
            {
                result[p++] = (byte)(rows[y].Length >> 8);
                result[p++] = (byte)rows[y].Length;
            }
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(rows[y], 0, result, p, rows[y].Length);
                p += rows[y].Length;
            }
            return result;
        }

        /// <summary>PackBits: runs of 3 to 128 equal bytes become (1 - n, byte); the rest go as literal
        /// stretches of at most 128, headed by (n - 1).</summary>
        private static byte[] PackRow(byte[] src, int offset, int length)
        {
            var dst = new List<byte>(length / 4 + 8);
            int i = 0;
            while (i < length)
            {
                int run = 1;
                while (i + run < length && run < 128 && src[offset + i + run] == src[offset + i]) run++;
                if (run >= 3)
                {
                    dst.Add((byte)(1 - run));
                    dst.Add(src[offset + i]);
                    i += run;
                    continue;
                }

                int start = i;
                while (i < length && i - start < 128)
                {
                    if (i + 2 < length && src[offset + i] == src[offset + i + 1] && src[offset + i] == src[offset + i + 2]) break;
                    i++;
                }
                dst.Add((byte)(i - start - 1));
                for (int k = start; k < i; k++) dst.Add(src[offset + k]);
            }
            return dst.ToArray();
        }

        /// <summary>Big-endian writes, as every Photoshop field is stored.</summary>
        private sealed class BigEndian
        {
            private readonly Stream _s;

            public BigEndian(Stream s) { _s = s; }

            public void U8(byte v) => _s.WriteByte(v);
            public void U16(ushort v) { _s.WriteByte((byte)(v >> 8)); _s.WriteByte((byte)v); }
            public void U32(uint v) { U16((ushort)(v >> 16)); U16((ushort)v); }
            public void I32(int v) => U32((uint)v);
            public void Bytes(byte[] b) => _s.Write(b, 0, b.Length);
            public void Ascii(string s) => Bytes(Encoding.ASCII.GetBytes(s));
            public void Zeros(int n) { for (int i = 0; i < n; i++) _s.WriteByte(0); }
        }
    }
}
