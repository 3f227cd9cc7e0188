/*
 * Holds one Photoshop layer or group as a node in a tree, with lookups that match names ignoring
 * case and surrounding spaces. Descendants walks the tree depth first, and FindGroup and
 * ChildGroups search through that walk or through the direct children.
 */
using System.Collections.Generic;
using System.Linq;
using PhotoshopFile;
using UnityEngine;

namespace MiroRo.Export
{
    /// <summary>
    /// One layer or layer group from a Photoshop document.
    /// Groups carry their children; a leaf carries its bitmap.
    /// </summary>
    public sealed class PsdNode
    {
        public string Name;
        public bool IsGroup;
        public bool Visible;
        public readonly List<PsdNode> Children = new List<PsdNode>();

        public PsdNode Parent;

        /// <summary>The document's bit depth.</summary>
        public int BitDepth = 8;

        internal Layer Layer;

        /// <summary>
        /// Yields each node before its own subtree and leaves out the node it is called on; every
        /// level of nesting adds another iterator.
        /// </summary>
        public IEnumerable<PsdNode> Descendants()
        {
            foreach (PsdNode child in Children)
            {
                yield return child;
                foreach (PsdNode d in child.Descendants()) yield return d;
            }
        }

        /// <summary>
        /// The first group reached in that order wins, so an earlier match hides any later one; the
        /// result is null if none matches.
        /// </summary>
        public PsdNode FindGroup(string name)
        {
            foreach (PsdNode n in Descendants())
                if (n.IsGroup && Same(n.Name, name)) return n;
            return null;
        }

        public IEnumerable<PsdNode> ChildGroups(string name)
        {
            foreach (PsdNode c in Children)
                if (c.IsGroup && Same(c.Name, name)) yield return c;
        }

        private static bool Same(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);

        public override string ToString() => IsGroup ? $"[{Name}]" : Name;
    }
}
