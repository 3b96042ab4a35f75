using System;
using System.Collections.Generic;
using Buff;
using GameState;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;
using PactConstants;
using UI.ScrollViewSystem;

namespace Pact.PactIgnoredBonus
{
    /// <summary>
    /// 契約を選ばなかった手札枠にボーナスを積み、その契約が実行されたときに付与する。
    /// </summary>
    public sealed class PactIgnoredBonusManager
    {
        private readonly Func<int> _choiceCountProvider;
        private readonly Func<int, PactBase> _chosenPactProvider;
        private readonly Dictionary<int, List<PactIgnoredBonusReward>> _rewardsBySlot = new();

        public PactIgnoredBonusManager(Func<int> choiceCountProvider, Func<int, PactBase> chosenPactProvider)
        {
            _choiceCountProvider = choiceCountProvider ?? throw new ArgumentNullException(nameof(choiceCountProvider));
            _chosenPactProvider = chosenPactProvider ?? throw new ArgumentNullException(nameof(chosenPactProvider));
        }

        public IReadOnlyList<PactIgnoredBonusReward> GetRewards(int index)
        {
            return _rewardsBySlot.TryGetValue(index, out var rewards)
                ? rewards.ToArray()
                : Array.Empty<PactIgnoredBonusReward>();
        }

        /// <summary>
        /// A slot that gets a new pact loses what was stacked on the old one.
        /// </summary>
        public void OnPactRolled(int index)
        {
            _rewardsBySlot.Remove(index);
        }

        public void ClearAll()
        {
            _rewardsBySlot.Clear();
        }

        /// <summary>
        /// Every other occupied slot was passed over, so each draws once: a value in [0, 1) walks
        /// the unlocked bonuses by their rates, and the first whose running total exceeds it is
        /// stacked on that slot; past the total, the slot gets nothing. With Worker 0.2 and
        /// FreeLand 0.08 unlocked, 0.1 gives Worker, 0.25 FreeLand and 0.5 nothing.
        /// </summary>
        public void RollBonusesAfterPactExecuted(int executedIndex)
        {
            var bonuses = PactIgnoredBonusCatalog.GetBonuses();
            var choiceCount = _choiceCountProvider();
            for (var index = 0; index < choiceCount; index++)
            {
                if (index == executedIndex)
                {
                    continue;
                }

                var pact = _chosenPactProvider(index);
                if (pact == null)
                {
                    continue;
                }

                var draw = UnityEngine.Random.value;
                var cumulative = 0f;
                foreach (var bonus in bonuses)
                {
                    if (!bonus.IsUnlocked())
                    {
                        continue;
                    }

                    cumulative += Math.Max(0f, bonus.LotteryRate);
                    if (draw >= cumulative)
                    {
                        continue;
                    }

                    AddReward(index, bonus.Type, bonus.CreateReward(new PactIgnoredBonusContext(index, pact)));
                    break;
                }
            }
        }

        /// <summary>
        /// Grants everything stacked on the executed slot and clears it. Items go to the player
        /// inventory, tags to the recorder their tag type belongs to.
        /// </summary>
        public IEnumerable<PactIgnoredBonusGrantResult> GrantAndClear(int index)
        {
            if (!_rewardsBySlot.TryGetValue(index, out var rewards))
            {
                return Array.Empty<PactIgnoredBonusGrantResult>();
            }

            _rewardsBySlot.Remove(index);
            var results = new List<PactIgnoredBonusGrantResult>(rewards.Count);
            foreach (var reward in rewards)
            {
                var value = reward.ValueCount;
                var isItem = value is ItemCount;
                var id = value.Key.GetID();
                var recorder = isItem
                    ? (Items.IValueCountRecorder)InventoryManager.playerInventory?.GetDB()
                    : TagRecorderResolver.Resolve(
                        id,
                        GameStateManager.Instance ? GameStateManager.Instance.GetTagsRecorder() : null,
                        BuffManager.PlayerBuffManager?.GetBuffTagsRecorder());
                var granted = recorder != null && recorder.AddRecord(value.Clone());
                results.Add(new PactIgnoredBonusGrantResult(
                    reward.Type,
                    isItem ? "Item" : "Tag",
                    id,
                    value.Count,
                    granted ? value.Count : 0));
            }

            return results;
        }

        private void AddReward(int index, PactIgnoredBonusType type, ValueCount value)
        {
            if (value == null || value.Count <= 0)
            {
                return;
            }

            if (!_rewardsBySlot.TryGetValue(index, out var rewards))
            {
                rewards = new List<PactIgnoredBonusReward>();
                _rewardsBySlot.Add(index, rewards);
            }

            // One entry per type and key: a repeated win adds to its count.
            foreach (var reward in rewards)
            {
                if (reward.Type == type && Equals(reward.ValueCount.Key, value.Key))
                {
                    reward.ValueCount.AddCount(value.Count);
                    return;
                }
            }

            rewards.Add(new PactIgnoredBonusReward(type, value.Clone()));
        }
    }
}
