using System;
using System.Collections.Generic;
using System.IO;
using MiroRo.Core;
using PhotoshopFile;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// Reads a Photoshop document as the artist's layer panel shows it, and flattens a group of
    /// it into one picture. Children are listed top first, as in the panel.
    /// </summary>
    public static class PsdReader
    {
        /// <summary>
        /// The document's group tree under an unnamed root. Throws when the file can't be read as
        /// a Photoshop document, or is in a colour mode other than RGB or greyscale.
        /// </summary>
        public static PsdNode ReadTree(string path, out int width, out int height)
        {
            PsdFile psd = new PsdFile(path);
            if (psd.ColorMode != PsdColorMode.RGB && psd.ColorMode != PsdColorMode.Grayscale)
                throw new NotSupportedException("Only RGB and greyscale documents can be read, not " + psd.ColorMode + ".");

            width = psd.ColumnCount;
            height = psd.RowCount;

            PsdNode root = new PsdNode
            {
                Name = Path.GetFileNameWithoutExtension(path),
                IsGroup = true,
                Visible = true,
                BitDepth = psd.BitDepth,
            };

            // The file lists layers bottom first: a group's closing divider, its layers, then the
            // group's own record. Reading from the top down, a group record opens the group and its
            // divider closes it.
            PsdNode current = root;
            for (int i = psd.Layers.Count - 1; i >= 0; i--)
            {
                Layer layer = psd.Layers[i];
                if (layer.IsSectionDivider)
                {
                    // A stray divider (more closings than openings) is ignored rather than climbing
                    // out of the root.
                    if (current.Parent != null) current = current.Parent;
                    continue;
                }

                PsdNode node = new PsdNode
                {
                    Name = layer.Name,
                    IsGroup = layer.IsGroup,
                    Visible = layer.Visible,
                    Parent = current,
                    BitDepth = psd.BitDepth,
                    Layer = layer,
                };
                current.Children.Add(node);
                if (node.IsGroup) current = node;
            }
            return root;
        }

        /// <summary>
        /// The group's visible layers flattened onto a <paramref name="w"/> by <paramref name="h"/>
        /// canvas, bottom row first as Unity textures are. The group's own eye, and its parents', are
        /// not consulted: artists hide whole folders to look at one at a time. Null when nothing
        /// visible is drawn. What can't be honoured (blend modes, masks, clipping, deep colour) is
        /// flattened as a plain layer and said once in <paramref name="notes"/>.
        /// </summary>
        public static Color32[] Composite(PsdNode group, int w, int h, List<string> notes)
        {
            if (group == null || w <= 0 || h <= 0) return null;

            // Straight (not premultiplied) colour and alpha over the canvas, top row first.
            float[] rgba = new float[w * h * 4];
            bool drew = false;
            if (group.IsGroup)
                drew = DrawChildren(group, 1f, rgba, w, h, notes);
            else if (group.Layer != null)
                drew = DrawLayer(group, 1f, rgba, w, h, notes);
            if (!drew) return null;

            Color32[] pixels = new Color32[w * h];
            bool any = false;
            for (int y = 0; y < h; y++)
            {
                int dst = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int s = (y * w + x) * 4;
                    byte a = ToByte(rgba[s + 3]);
                    if (a != 0) any = true;
                    pixels[dst + x] = new Color32(ToByte(rgba[s]), ToByte(rgba[s + 1]), ToByte(rgba[s + 2]), a);
                }
            }
            return any ? pixels : null;
        }

        private static bool DrawChildren(PsdNode group, float opacity, float[] rgba, int w, int h, List<string> notes)
        {
            bool drew = false;
            // Children are listed top first; painting starts at the bottom.
            for (int i = group.Children.Count - 1; i >= 0; i--)
            {
                PsdNode child = group.Children[i];
                if (!child.Visible) continue;
                if (child.IsGroup)
                {
                    float groupOpacity = child.Layer != null ? child.Layer.Opacity / 255f : 1f;
                    string mode = child.Layer?.BlendModeKey;
                    if (mode != null && mode != "pass" && mode != "norm")
                        Note(notes, Loc.F("The folder \"{0}\" uses a blend mode that can't be brought in, so it was flattened as Normal.", child.Name));
                    drew |= DrawChildren(child, opacity * groupOpacity, rgba, w, h, notes);
                }
                else
                {
                    drew |= DrawLayer(child, opacity, rgba, w, h, notes);
                }
            }
            return drew;
        }

        private static bool DrawLayer(PsdNode node, float opacity, float[] rgba, int w, int h, List<string> notes)
        {
            Layer layer = node.Layer;
            if (layer == null || layer.Rect.IsEmpty) return false;

            if (layer.BlendModeKey != "norm")
                Note(notes, Loc.F("\"{0}\" uses a blend mode that can't be brought in, so it was flattened as Normal.", node.Name));
            if (layer.HasMask)
                Note(notes, Loc.F("\"{0}\" has a layer mask, which was left out.", node.Name));
            if (layer.Clipping)
                Note(notes, Loc.F("\"{0}\" is clipped to the layer below; it came in unclipped.", node.Name));
            if (node.BitDepth != 8)
                Note(notes, Loc.F("The document is {0}-bit; its drawings came in at 8 bits a channel.", node.BitDepth));

            Channel red = layer.GetChannel(0);
            if (red == null) return false;
            byte[] r = red.GetBytes();
            // A greyscale document has only channel 0; it stands for all three.
            byte[] g = layer.GetChannel(1)?.GetBytes() ?? r;
            byte[] b = layer.GetChannel(2)?.GetBytes() ?? r;
            byte[] a = layer.GetChannel(-1)?.GetBytes();

            float layerOpacity = opacity * (layer.Opacity / 255f) * (layer.FillOpacity / 255f);
            LayerRect rect = layer.Rect;
            bool drew = false;
            for (int ly = 0; ly < rect.Height; ly++)
            {
                int y = rect.Y + ly;
                if (y < 0 || y >= h) continue;
                for (int lx = 0; lx < rect.Width; lx++)
                {
                    int x = rect.X + lx;
                    if (x < 0 || x >= w) continue;
                    int s = ly * rect.Width + lx;
                    float sa = (a != null ? a[s] / 255f : 1f) * layerOpacity;
                    if (sa <= 0f) continue;
                    drew = true;

                    // Source over destination, in straight alpha.
                    int d = (y * w + x) * 4;
                    float da = rgba[d + 3];
                    float oa = sa + da * (1f - sa);
                    rgba[d] = (r[s] / 255f * sa + rgba[d] * da * (1f - sa)) / oa;
                    rgba[d + 1] = (g[s] / 255f * sa + rgba[d + 1] * da * (1f - sa)) / oa;
                    rgba[d + 2] = (b[s] / 255f * sa + rgba[d + 2] * da * (1f - sa)) / oa;
                    rgba[d + 3] = oa;
                }
            }
            return drew;
        }

        private static void Note(List<string> notes, string note)
        {
            if (notes != null && !notes.Contains(note)) notes.Add(note);
        }

        private static byte ToByte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }
}
