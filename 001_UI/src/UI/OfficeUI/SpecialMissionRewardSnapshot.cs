/*
 * Models the special-mission rewards that are not yet acquired, as given by the caller. A snapshot
 * turns a null list into an empty one, so HasUnacquiredRewards is simply false. Each entry is
 * either a perk or a meeting episode: its factory fills only the fields for that kind and leaves
 * the others null. IsAcquired checks the matching unlock condition each time it is read, so the
 * result follows the current game state.
 */
using System;
using System.Collections.Generic;
using Adventure.EpisodeManagement;
using Unlocks.Perks;

namespace UI.OfficeUI
{
    public sealed class SpecialMissionRewardSnapshot
    {
        private readonly IReadOnlyList<SpecialMissionRewardEntry> _unacquiredRewards;

        public SpecialMissionRewardSnapshot(
            IReadOnlyList<SpecialMissionRewardEntry> unacquiredRewards)
        {
            _unacquiredRewards = unacquiredRewards ?? Array.Empty<SpecialMissionRewardEntry>();
        }

        public bool HasUnacquiredRewards => _unacquiredRewards.Count > 0;

        public IReadOnlyList<SpecialMissionRewardEntry> UnacquiredRewards => _unacquiredRewards;

        /// <summary>
        /// Fetched from localization on every call; it does not depend on the rewards held.
        /// </summary>
        public string GetNoRewardsDescriptionText()
        {
            return Utility.Localization.LocalizedTextGetter.GetMessageData(
                "NoUnclaimedSpecialMissionRewards");
        }
    }

    public sealed class SpecialMissionRewardEntry
    {
        private readonly PerkProperty _perk;
        private readonly EpisodeDefinition _episode;
        private readonly PerkSpecialMissionClearedUnlockCondition _perkCondition;
        private readonly AdvSpecialMissionClearUnlockCondition _meetingCondition;

        /// <summary>
        /// Private, so entries can only be built through CreatePerk or CreateMeeting, which keep
        /// the kind and its fields in step.
        /// </summary>
        private SpecialMissionRewardEntry(
            SpecialMissionRewardKind kind,
            PerkProperty perk,
            EpisodeDefinition episode,
            PerkSpecialMissionClearedUnlockCondition perkCondition,
            AdvSpecialMissionClearUnlockCondition meetingCondition)
        {
            Kind = kind;
            _perk = perk;
            _episode = episode;
            _perkCondition = perkCondition;
            _meetingCondition = meetingCondition;
        }

        public SpecialMissionRewardKind Kind { get; }

        public PerkProperty Perk => _perk;

        public EpisodeDefinition Episode => _episode;

        public bool IsAcquired
        {
            get
            {
                // A missing condition or a kind with no case counts as not acquired.
                return Kind switch
                {
                    SpecialMissionRewardKind.Perk => _perkCondition?.IsUnlocked() == true,
                    SpecialMissionRewardKind.Meeting => _meetingCondition?.IsSatisfied() == true,
                    _ => false
                };
            }
        }

        public static SpecialMissionRewardEntry CreatePerk(
            PerkProperty perk,
            PerkSpecialMissionClearedUnlockCondition condition)
        {
            return new SpecialMissionRewardEntry(
                SpecialMissionRewardKind.Perk,
                perk,
                null,
                condition,
                null);
        }

        public static SpecialMissionRewardEntry CreateMeeting(
            EpisodeDefinition episode,
            AdvSpecialMissionClearUnlockCondition condition)
        {
            return new SpecialMissionRewardEntry(
                SpecialMissionRewardKind.Meeting,
                null,
                episode,
                null,
                condition);
        }
    }
}
