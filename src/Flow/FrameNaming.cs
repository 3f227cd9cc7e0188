using System;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.LayoutMaker;
using MiroRo.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// Writer-given frame names. Frames with the same stencil name share one stencil (one
    /// picture), so naming a frame like another joins it to that stencil, and the frames of a
    /// stencil enter the same way (the arrival motion is shared).
    /// </summary>
    public static class FrameNaming
    {
        /// <summary>
        /// Names a frame's stencil. A frame joining a stencil that other frames already use takes
        /// their arrival motion. <paramref name="done"/> gets the name that was applied.
        /// </summary>
        public static void Apply(string frameId, string name, Action<string> done = null)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            Element frame = registry?.GetElement(frameId);
            if (frame == null || frame.elementType != ElementType.Frame) return;
            string stencil = FrameSketchCanvas.SanitizeStencilName(name);
            if (string.IsNullOrEmpty(stencil)) return;

            string old = frame.stencilName ?? "";
            frame.stencilName = stencil;
            LookManagerPanel.OnStencilNameChanged(frameId, old, stencil);

            // The new member adopts the arrival of a frame already on the stencil.
            Element sharer = FirstSharer(frame);
            if (sharer != null) CopyArrival(sharer.id, frameId);

            registry.MarkDirty();
            registry.NotifyChanged();
            UnityEngine.Debug.Log($"[FrameNaming] {frameId} named \"{stencil}\"{(sharer != null ? " (shares " + sharer.id + ")" : "")}");
            done?.Invoke(stencil);
        }

        /// <summary>Gives every other frame on this frame's stencil this frame's arrival motion.</summary>
        public static void ShareArrival(string frameId)
        {
            StoryRegistry registry = StoryRegistry.Instance;
            Element frame = registry?.GetElement(frameId);
            if (frame == null || string.IsNullOrEmpty(frame.stencilName)) return;
            foreach (Element other in registry.GetAllElements())
            {
                if (other.id == frameId || other.elementType != ElementType.Frame) continue;
                if (other.stencilName != frame.stencilName) continue;
                CopyArrival(frameId, other.id);
            }
        }

        private static Element FirstSharer(Element frame)
        {
            foreach (Element other in StoryRegistry.Instance.GetAllElements())
                if (other.id != frame.id && other.elementType == ElementType.Frame && other.stencilName == frame.stencilName)
                    return other;
            return null;
        }

        private static void CopyArrival(string fromId, string toId)
        {
            BankManager bm = BankManager.Instance;
            FrameData from = bm?.Frames?.Get(fromId);
            FrameData to = bm?.Frames?.Get(toId);
            if (from == null || to == null) return;
            to.animation = from.animation;
            to.slide_speed = from.slide_speed;
            to.entry_angle = from.entry_angle;
            to.entry_offset = from.entry_offset;
            to.entry_speed = from.entry_speed;
            to.entry_notch = from.entry_notch;
            to.personality = from.personality;
            bm.Frames.Update(to);
        }
    }
}
