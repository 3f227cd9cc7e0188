using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// Data space (where element and sheet positions are stored) to the world plane z = 0 the
    /// camera looks at. Story flow, data x, runs up the screen (the view roll turns it from there) and branches, data y, run
    /// across it: cards are hit-tested with their height along data x (InputHandler) and bubble
    /// quads are scaled with the axes swapped (BubbleManager). The mapping is a quarter turn, so
    /// it keeps handedness.
    /// </summary>
    public static class CoordinateMapper
    {
        /// <summary>The world point of a data position, lifted to <paramref name="z"/>.</summary>
        public static Vector3 DataToWorld(Vector2 data, float z = 0f)
        {
            return new Vector3(-data.y, data.x, z);
        }

        /// <summary>The data position under a world point; its z is dropped.</summary>
        public static Vector2 WorldToData(Vector3 world)
        {
            return new Vector2(world.y, -world.x);
        }
    }
}
