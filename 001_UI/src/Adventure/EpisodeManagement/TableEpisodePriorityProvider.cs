namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソードの種類ごとの優先度表。数値が大きいほど先にミーティングで提示される。
    /// </summary>
    public sealed class TableEpisodePriorityProvider : IEpisodePriorityProvider
    {
        private const int SequentialPriority = 0;
        private const int SpecialPriority = 1;
        private const int HiddenPriority = 2;

        /// <summary>
        /// Hidden episodes come first, then special ones, then the read-in-order chain.
        /// </summary>
        public int GetPriority(EpisodeDefinition episode)
        {
            if (episode == null) return int.MinValue;
            if (episode.isHiddenEpisode) return HiddenPriority;
            return episode.hasSequentialOrder ? SequentialPriority : SpecialPriority;
        }
    }
}
