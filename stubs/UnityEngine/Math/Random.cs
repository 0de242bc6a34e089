// Engine stand-in (Unity): UnityEngine.Random over System.Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random _rng = new System.Random();
        static readonly object Gate = new object();

        // Float range includes max; int range excludes max (and returns min when max <= min).
        public static float Range(float minInclusive, float maxInclusive)
        {
            double t;
            lock (Gate) t = _rng.Next(0, 16777217) / 16777216.0;
            return (float)(minInclusive + (maxInclusive - minInclusive) * t);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (Gate) return _rng.Next(minInclusive, maxExclusive);
        }
    }
}
