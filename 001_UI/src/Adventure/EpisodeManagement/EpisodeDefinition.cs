using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// ADV エピソード1話分の静的定義。
    /// </summary>
    public sealed class EpisodeDefinition
    {
        public readonly EpisodeId episodeId;
        public readonly Patron characterId;
        /// <summary>
        /// Sort key within the patron; sequential episodes use their chain order, special and
        /// failed ones are offset past them.
        /// </summary>
        public readonly int orderKey;
        public readonly IReadOnlyList<IAdvUnlockCondition> unlockConditions;
        public readonly IReadOnlyList<IAdvHistoryVisibilityCondition> historyVisibilityConditions;
        /// <summary>
        /// Part of the patron's read-in-order chain, whose history shows at most one step past the
        /// highest unlocked episode.
        /// </summary>
        public readonly bool hasSequentialOrder;
        public readonly bool isProductOnly;
        public readonly bool isHiddenEpisode;
        public readonly bool isMeetingExcluded;
        public readonly bool stopBgmOnPlayback;
        public readonly bool useHiddenEpisodeColor;

        /// <summary>
        /// Null condition lists become empty lists, so readers never check for null. initialRead
        /// marks an episode of the read-in-order chain.
        /// </summary>
        public EpisodeDefinition(
            EpisodeId episodeId,
            Patron characterId,
            int orderKey,
            IEnumerable<IAdvUnlockCondition> unlockConditions,
            IEnumerable<IAdvHistoryVisibilityCondition> historyVisibilityConditions,
            bool initialRead = false,
            bool productOnly = false,
            bool hiddenEpisode = false,
            bool meetingExcluded = false,
            bool stopBgm = false,
            bool hiddenEpisodeColor = false,
            bool failedEpisode = false)
        {
            this.episodeId = episodeId;
            this.characterId = characterId;
            this.orderKey = orderKey;
            this.unlockConditions = unlockConditions?.Where(condition => condition != null).ToArray()
                ?? Array.Empty<IAdvUnlockCondition>();
            this.historyVisibilityConditions = historyVisibilityConditions?.Where(condition => condition != null).ToArray()
                ?? Array.Empty<IAdvHistoryVisibilityCondition>();
            hasSequentialOrder = initialRead;
            isProductOnly = productOnly;
            isHiddenEpisode = hiddenEpisode;
            isMeetingExcluded = meetingExcluded;
            stopBgmOnPlayback = stopBgm;
            // A failed episode always shows in the hidden-episode colour once unlocked.
            useHiddenEpisodeColor = hiddenEpisodeColor || failedEpisode;
        }

        /// <summary>
        /// Utage scenario label, the plain id (e.g. "Lucifer_too_kind"), as the scenario data is
        /// looked up without the leading '*'.
        /// </summary>
        public string ScenarioLabel => episodeId.Value;

        /// <summary>
        /// AdvTitle table key; titles are stored under the '*'-prefixed id.
        /// </summary>
        public string TitleKey => "*" + episodeId.Value;
    }
}
