/*
 * Builds, once per instance, a lookup from special mission type to the rewards that clearing that
 * mission unlocks. It walks every perk's unlock condition tree and every adventure episode's
 * unlock conditions. Each perk or episode is filed once under each mission type it requires.
 * CreateSnapshot then picks the entries for one mission that are not yet acquired. After
 * construction the lists are only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Adventure;
using Adventure.EpisodeManagement;
using GameRule.SpecialMission;
using Unlocks.Perks;

namespace UI.OfficeUI
{
    public sealed class SpecialMissionRewardCatalog
    {
        /// <summary>
        /// Fallback used for mission types with no key, so CreateSnapshot yields an empty snapshot
        /// instead of failing.
        /// </summary>
        static readonly IReadOnlyList<SpecialMissionRewardEntry> EMPTY_REWARDS =
            Array.Empty<SpecialMissionRewardEntry>();
        readonly Dictionary<MissionType, IReadOnlyList<SpecialMissionRewardEntry>> _rewardsByMission;

        public SpecialMissionRewardCatalog()
        {
            var rewards = new Dictionary<MissionType, List<SpecialMissionRewardEntry>>();
            AddPerkRewards(rewards);
            AddMeetingRewards(rewards);
            // Perks are added before meetings, so within each mission's list perk entries come
            // first and meeting entries follow, each group in the order its master returned them.
            _rewardsByMission = rewards.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyList<SpecialMissionRewardEntry>)pair.Value);
        }

        public SpecialMissionRewardSnapshot CreateSnapshot(MissionType missionType)
        {
            // The acquired filter runs on every call against the shared lists, producing a fresh
            // array without modifying the catalog.
            var rewards = _rewardsByMission
                .GetValueOrDefault(missionType, EMPTY_REWARDS)
                .Where(reward => reward.IsAcquired == false)
                .ToArray();
            return new SpecialMissionRewardSnapshot(rewards);
        }

        static void AddPerkRewards(IDictionary<MissionType, List<SpecialMissionRewardEntry>> rewards)
        {
            foreach (var perk in PerkMaster.GetAll())
            {
                // Collapses repeated references to the same mission inside one perk's tree to the
                // first found. Example: All(Clear A, All(Clear A, Clear B)) gives one entry under
                // A and one under B.
                var conditions = GetSpecialMissionConditions(perk.UnlockCondition)
                    .GroupBy(condition => condition.MissionType)
                    .Select(group => group.First());
                foreach (var condition in conditions)
                {
                    AddReward(
                        rewards,
                        condition.MissionType,
                        SpecialMissionRewardEntry.CreatePerk(perk, condition));
                }
            }
        }

        static void AddMeetingRewards(IDictionary<MissionType, List<SpecialMissionRewardEntry>> rewards)
        {
            var episodes = AdvEpisodeMaster.Create();
            foreach (var episode in episodes)
            {
                _ = episode.isProductOnly;
                // Only special-mission-clear conditions count; other episode conditions are
                // ignored, and duplicates per mission type are collapsed to the first as with
                // perks.
                var specialMissionConditions = episode.unlockConditions
                    .OfType<AdvSpecialMissionClearUnlockCondition>()
                    .GroupBy(condition => condition.MissionType)
                    .Select(group => group.First());
                foreach (var condition in specialMissionConditions)
                {
                    AddReward(
                        rewards,
                        condition.MissionType,
                        SpecialMissionRewardEntry.CreateMeeting(episode, condition));
                }
            }
        }

        /// <summary>
        /// Depth-first search: a special-mission condition yields itself, an "all" composite yields
        /// the matches of its children in order, and any other condition type yields nothing,
        /// including whatever it may contain.
        /// </summary>
        static IEnumerable<PerkSpecialMissionClearedUnlockCondition> GetSpecialMissionConditions(IPerkUnlockCondition condition)
        {
            if (condition is PerkSpecialMissionClearedUnlockCondition specialMissionCondition)
            {
                yield return specialMissionCondition;
                yield break;
            }

            if (condition is not PerkAllUnlockCondition compositeCondition)
            {
                yield break;
            }

            foreach (var childCondition in compositeCondition.Conditions)
            {
                foreach (var nestedCondition in GetSpecialMissionConditions(childCondition))
                {
                    yield return nestedCondition;
                }
            }
        }

        static void AddReward(
            IDictionary<MissionType, List<SpecialMissionRewardEntry>> rewards,
            MissionType missionType,
            SpecialMissionRewardEntry reward)
        {
            // Lists are created lazily, so only mission types with at least one reward get a key.
            if (!rewards.TryGetValue(missionType, out var entries))
            {
                entries = new List<SpecialMissionRewardEntry>();
                rewards.Add(missionType, entries);
            }
            entries.Add(reward);
        }
    }
}
