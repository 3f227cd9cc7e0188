// Stand-in for Unity's Random: a shared pseudo-random source. Part of the engine stand-in (see README).
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random _source = new System.Random();

        /// <summary>Integer in [minInclusive, maxExclusive); returns min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return _source.Next(minInclusive, maxExclusive);
        }
    }
}
