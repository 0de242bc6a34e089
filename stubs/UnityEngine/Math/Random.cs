// Engine stand-in (Unity): UnityEngine.Random over System.Random.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random _rng = new System.Random();
        static readonly object Gate = new object();

        public static void InitState(int seed) { lock (Gate) _rng = new System.Random(seed); }

        public static float value { get { lock (Gate) return (float)_rng.NextDouble(); } }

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

        public static Vector2 insideUnitCircle
        {
            get
            {
                float ang = Range(0f, 2f * Mathf.PI), r = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(ang) * r, (float)Math.Sin(ang) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), ang = Range(0f, 2f * Mathf.PI), s = (float)Math.Sqrt(1f - z * z);
                return new Vector3(s * (float)Math.Cos(ang), s * (float)Math.Sin(ang), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(value);
    }
}
