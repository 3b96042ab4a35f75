/*
 * Deposit relic that adds an extra reward tag when a delivered tag is in its target set and its
 * count reaches a threshold. It registers with the OnDepositRecordExecutor, which can call
 * WillCreateExtraTag and GetExtraTagCount for each delivered TagCount.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;
using System.Collections.Generic;

namespace Buff.Relics
{
    public class RelicOnDepositExtraResourceTag : BuffOverZeroActivateBase, IRelic, IOnDepositExtraResourceTag, IActivateOverZero
    {
        public static readonly TagCount CASH_ADDER = new TagCount("Cash", 1);
        public static readonly int CASH_ADDER_THRESHOLD = 15;

        private readonly string _rewardTagID;
        private readonly int _recordTimesPerRelicCount;
        private readonly HashSet<string> _targetTagIDs;
        private readonly int _targetCount;
        /// <summary>
        /// This one object is returned by every GetExtraTagCount call with its kind and count
        /// rewritten, so each result has to be used before the next call.
        /// </summary>
        private readonly TagCount _rewardTagCount = new TagCount("None", 0);

        public RelicOnDepositExtraResourceTag(string rewardTagID, int recordTimesPerRelicCount,
            HashSet<string> targetTagIDs, int targetCount,
            OnDepositRecordExecutor executor, string tagID, BuffTagsRecorder recorder)
            : base(tagID, recorder)
        {
            _rewardTagID = rewardTagID;
            _recordTimesPerRelicCount = recordTimesPerRelicCount;
            _targetTagIDs = targetTagIDs;
            _targetCount = targetCount;
            executor.AddBuff(this);
        }

        /// <summary>
        /// Checks only whether the tag is in the target set. The threshold and the relic count are
        /// applied in GetExtraTagCount, which can still return a count of 0.
        /// </summary>
        public bool WillCreateExtraTag(TagCount tagCount)
        {
            return _targetTagIDs.Contains(tagCount.TagID);
        }

        public TagCount GetExtraTagCount(TagCount deliveredTag)
        {
            _rewardTagCount.SetTagKind(_rewardTagID);
            _rewardTagCount.SetCount(GetRecordCount());
            return _rewardTagCount;

            // For example, with reward "Cash", 1 time per relic, targets {Chemical}, a threshold
            // of 15 and 2 relics: a Chemical delivery of 15 gives 1 × 2 = 2, and a delivery of 14
            // gives 0.
            int GetRecordCount()
            {
                int currentCount = GetCurrentBuffCount();
                if (currentCount <= 0) { return 0; }

                foreach (var targetTagID in _targetTagIDs)
                {
                    if (deliveredTag.TagID != targetTagID) { continue; }
                    if (deliveredTag.Count < _targetCount) { continue; }

                    return _recordTimesPerRelicCount * currentCount;
                }

                return 0;
            }
        }
    }
}
