// Stand-in for Unity (UnityEngine core math): Random, a seeded xorshift128 generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        static readonly object Gate = new object();
        static State s_State = Seeded((int)(DateTime.UtcNow.Ticks ^ Environment.TickCount64));

        static State Seeded(int seed)
        {
            State st;
            st.s0 = (uint)seed;
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = s_State.s0 ^ (s_State.s0 << 11);
                s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
                s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
                return s_State.s3;
            }
        }

        public static void InitState(int seed) { lock (Gate) s_State = Seeded(seed); }

        // A float in [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        // Float range: min and max both included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // Int range: max excluded; when min > max the range runs the other way (max excluded still).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            uint r = NextUInt();
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + (long)(r % (uint)((long)maxExclusive - minInclusive)));
            return (int)(minInclusive - (long)(r % (uint)((long)minInclusive - maxExclusive)));
        }
    }
}
