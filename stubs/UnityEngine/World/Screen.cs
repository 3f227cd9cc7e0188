// Stand-in for Unity's Screen: a fixed 1920x1080 screen at 96 dpi. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
    }
}
