using System.Collections.Generic;
using MiroRo.Data;
using MiroRo.Data.Banks;

namespace MiroRo.Flow
{
    /// <summary>
    /// Stacking order of the frames of a sheet, kept in FrameData.z_index: higher draws on top.
    /// Frames with the same z_index stack in story order (flow position), then by id.
    /// </summary>
    public static class FrameLayers
    {
        private static int ZOf(Element e) => BankManager.Instance?.Frames?.Get(e.id)?.z_index ?? 0;

        /// <summary>Bottom-first order of two frames; a missing element sorts first.</summary>
        public static int Compare(Element a, Element b)
        {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            int c = ZOf(a).CompareTo(ZOf(b));
            if (c != 0) return c;
            c = a.position.x.CompareTo(b.position.x);
            return c != 0 ? c : string.CompareOrdinal(a.id, b.id);
        }

        /// <summary>The frames of a sheet, bottom first.</summary>
        public static List<Element> Stack(string sheetId)
        {
            var frames = new List<Element>();
            StoryRegistry registry = StoryRegistry.Instance;
            if (registry == null || string.IsNullOrEmpty(sheetId)) return frames;
            foreach (Element e in registry.GetElementsOnSheet(sheetId))
                if (e.elementType == ElementType.Frame) frames.Add(e);
            frames.Sort(Compare);
            return frames;
        }

        /// <summary>A frame's place in its sheet's stack (0 = bottom), or −1.</summary>
        public static int PlaceOf(string frameId)
        {
            Element e = StoryRegistry.Instance?.GetElement(frameId);
            if (e == null) return -1;
            List<Element> stack = Stack(e.sheetId);
            for (int i = 0; i < stack.Count; i++)
                if (stack[i].id == frameId) return i;
            return -1;
        }

        /// <summary>Puts a frame on top of the other frames of its sheet.</summary>
        public static void Seat(string frameId)
        {
            BankManager bm = BankManager.Instance;
            Element e = StoryRegistry.Instance?.GetElement(frameId);
            FrameData fd = bm?.Frames?.Get(frameId);
            if (e == null || fd == null) return;
            int top = int.MinValue;
            foreach (Element other in Stack(e.sheetId))
                if (other.id != frameId) top = System.Math.Max(top, ZOf(other));
            int z = top == int.MinValue ? 0 : top + 1;
            if (fd.z_index == z) return;
            fd.z_index = z;
            bm.Frames.Update(fd);
        }
    }
}
