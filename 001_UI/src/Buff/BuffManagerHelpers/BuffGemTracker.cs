/*
 * Tracks how many of each of four gem tag IDs have been consumed, fed by the recorder's Consumed
 * stream, and turns those counts into a BuffGemRank. Each accepted consumption takes the next
 * value of a shared sequence number and stores it for that tag, which breaks ties between equal
 * counts. With no stream nothing is recorded, and CreateRank then always returns a shuffled
 * ranking with every count at zero. Dispose ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using R3;

namespace Buff.BuffManagerHelpers
{
    public sealed class BuffGemTracker : IDisposable
    {
        public static readonly IReadOnlyList<string> TargetTagIDs = new[]
        {
            "RelicCobalt",
            "RelicRuby",
            "RelicAmethyst",
            "RelicJade"
        };

        private readonly Dictionary<string, int> _consumedCounts =
            TargetTagIDs.ToDictionary(tagID => tagID, _ => 0);

        /// <summary>
        /// Holds the sequence value of each tag's latest consumption, where 0 means the tag was
        /// never consumed.
        /// </summary>
        private readonly Dictionary<string, long> _reachedSequence =
            TargetTagIDs.ToDictionary(tagID => tagID, _ => 0L);

        private readonly IDisposable _subscription;
        private readonly Random _random;

        private long _sequence;

        public BuffGemTracker(BuffTagsRecorder recorder) : this(recorder?.Consumed)
        {
        }

        public BuffGemTracker(Observable<BuffTagsRecorder.BuffTagConsumed> consumed)
        {
            _random = new Random();
            _subscription = consumed?.Subscribe(OnConsumed);
        }

        public static bool IsBuffGem(string tagID)
        {
            return !string.IsNullOrWhiteSpace(tagID) && TargetTagIDs.Contains(tagID);
        }

        public BuffGemRank CreateRank()
        {
            // When nothing has been consumed, the order comes from a Fisher–Yates shuffle and
            // every entry has count 0.
            if (_consumedCounts.Values.All(count => count <= 0))
            {
                var tagIDs = TargetTagIDs.ToList();
                for (var i = tagIDs.Count - 1; i > 0; i--)
                {
                    var swapIndex = _random.Next(i + 1);
                    (tagIDs[i], tagIDs[swapIndex]) = (tagIDs[swapIndex], tagIDs[i]);
                }

                return new BuffGemRank(tagIDs.Select(tagID => new BuffGemRank.Entry(tagID, 0)));
            }

            // Otherwise higher counts come first, and on equal counts the tag whose latest
            // consumption came earlier goes first. Example: Ruby at 3 with sequence 1, Jade at 3
            // with sequence 2 and Cobalt at 1 give Ruby, Jade, Cobalt, then Amethyst.
            var entries = TargetTagIDs
                .OrderByDescending(tagID => _consumedCounts[tagID])
                .ThenBy(tagID => _reachedSequence[tagID])
                .Select(tagID => new BuffGemRank.Entry(tagID, _consumedCounts[tagID]));

            return new BuffGemRank(entries);
        }

        private void OnConsumed(BuffTagsRecorder.BuffTagConsumed consumed)
        {
            // Non-positive counts and tags outside the four are ignored. The new total is summed
            // as long and clamped to 0..int.MaxValue.
            if (consumed.Count <= 0 || !_consumedCounts.ContainsKey(consumed.TagID))
                return;

            _consumedCounts[consumed.TagID] = ZALRALIAParamLimits.ClampInt(
                _consumedCounts[consumed.TagID] + (long)consumed.Count,
                0,
                int.MaxValue);
            _reachedSequence[consumed.TagID] = ++_sequence;
        }

        public void Dispose()
        {
            _subscription?.Dispose();
        }
    }
}
