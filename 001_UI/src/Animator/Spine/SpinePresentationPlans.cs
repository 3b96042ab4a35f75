/*
 * Builds and caches SpineTrackPlan objects for one-, two- and three-segment plans. The cache key
 * is the directional flag, the segment count and the segments themselves, so equal requests return
 * the same plan object. Unused segment slots are filled with default.
 */
using System.Collections.Generic;
using Spine.Unity;

namespace Animator.Spine
{
    public sealed class SpinePresentationPlans
    {
        private const int CacheCapacity = 128;
        private readonly Dictionary<(bool directional, int count,
            SpinePresentationSegment first, SpinePresentationSegment second, SpinePresentationSegment third),
            SpineTrackPlan> _plans = new();

        public SpineTrackPlan Single(string name, bool loop, bool directional = false,
            float mix = -1f, float delay = 0f)
        {
            return Get(directional, 1,
                new SpinePresentationSegment(name, loop, delay, mix),
                default,
                default);
        }

        public SpineTrackPlan Empty(float mix, float delay = 0f)
        {
            return Get(false, 1, SpinePresentationSegment.Empty(mix, delay), default, default);
        }

        public SpineTrackPlan Pair(SpinePresentationSegment first, SpinePresentationSegment second,
            bool directional = false)
        {
            return Get(directional, 2, first, second, default);
        }

        public SpineTrackPlan Triple(SpinePresentationSegment first, SpinePresentationSegment second,
            SpinePresentationSegment third, bool directional = false)
        {
            return Get(directional, 3, first, second, third);
        }

        private SpineTrackPlan Get(bool directional, int count,
            SpinePresentationSegment first, SpinePresentationSegment second, SpinePresentationSegment third)
        {
            var key = (directional, count, first, second, third);
            if (_plans.TryGetValue(key, out var plan)) return plan;
            // Once 128 entries are stored, the whole cache is cleared rather than evicting a
            // single entry, so earlier plans are rebuilt the next time they are requested.
            if (_plans.Count >= CacheCapacity) _plans.Clear();
            // Count 1 or 2 picks the matching constructor; any other count, including 3, uses the
            // three-segment constructor.
            plan = count switch
            {
                1 => new SpineTrackPlan(directional, first),
                2 => new SpineTrackPlan(directional, first, second),
                _ => new SpineTrackPlan(directional, first, second, third)
            };
            _plans.Add(key, plan);
            return plan;
        }
    }
}
