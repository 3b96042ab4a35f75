/*
 * A reward that picks one of several value-count candidates at random and adds it to a recorder.
 * The candidates are copied into an array at construction, so later changes to the source sequence
 * do not affect it. GrantReward checks the recorder, the candidate list and the picked entry, and
 * logs and returns Empty on any failure. Tag counts bound for a ResourceTagsRecorder go through
 * its TagCount overload. The result reports the one candidate actually granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;
using UnityEngine;

namespace Items.IRewards
{
    public class AddRandomValueCountReward : RewardBase
    {
        /// <summary>
        /// One generator shared by every instance; each grant draws from it.
        /// </summary>
        private static readonly System.Random RANDOM = new();
        public IValueCountRecorder TargetRecorder { get; private set; }
        public IReadOnlyList<ValueCount> RewardValueCounts { get; private set; }

        /// <summary>
        /// The clone shares the same recorder and candidate list.
        /// </summary>
        public override IReward Clone() =>
            new AddRandomValueCountReward(TargetRecorder, RewardValueCounts, Description);

        public AddRandomValueCountReward(IValueCountRecorder targetRecorder,
            IEnumerable<ValueCount> rewardValueCounts, string description = "Add Random Resources")
            : base(description)
        {
            TargetRecorder = targetRecorder;
            // A null sequence becomes an empty array, so GrantReward logs and returns Empty
            // instead of throwing.
            RewardValueCounts = rewardValueCounts?.ToArray() ?? Array.Empty<ValueCount>();
        }

        public override RewardGrantResult GrantReward()
        {
            if (TargetRecorder == null)
            {
                Debug.LogError("[AddRandomValueCountReward] TargetRecorder is null.");
                return RewardGrantResult.Empty;
            }

            if (RewardValueCounts.Count == 0)
            {
                Debug.LogError("[AddRandomValueCountReward] Reward candidates are empty.");
                return RewardGrantResult.Empty;
            }

            // Next(n) returns 0 to n-1, so with 3 candidates each of the indices 0, 1 and 2 is
            // equally likely.
            var index = RANDOM.Next(RewardValueCounts.Count);
            var valueCount = RewardValueCounts[index];
            if (valueCount == null)
            {
                Debug.LogError($"[AddRandomValueCountReward] Reward candidate is null. Index={index}");
                return RewardGrantResult.Empty;
            }

            // Only a TagCount sent to a ResourceTagsRecorder takes the typed overload; every other
            // pairing uses the interface method.
            if (TargetRecorder is ResourceTagsRecorder resourceTagsRecorder &&
                valueCount is TagCount tagCount)
            {
                resourceTagsRecorder.AddRecord(tagCount);
                return new RewardGrantResult(valueCount);
            }

            TargetRecorder.AddRecord(valueCount);
            return new RewardGrantResult(valueCount);
        }

        public override string GetRewardID()
        {
            if (RewardValueCounts.Count == 0) return string.Empty;
            // Joins every candidate's ID, for example "a_b" for keys a and b, rather than naming
            // the granted one.
            return string.Join("_", RewardValueCounts.Select(valueCount => valueCount.Key.GetID()));
        }

        /// <summary>
        /// Always uses the "Missing" tag sprite, whatever the candidates are.
        /// </summary>
        public override Sprite GetRewardSprite()=>TagParamGetter.GetSprite("Missing");
    }
}
