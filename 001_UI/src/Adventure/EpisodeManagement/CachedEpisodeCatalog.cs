/*
 * Builds three read-only views of the episode definitions once, in the constructor: the
 * deduplicated list in input order, a lookup by id, and a per-patron list sorted by order key.
 * Later queries only read these copies, so later changes to the input list are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソード定義を一度だけ索引化して保持するカタログ。
    /// </summary>
    public sealed class CachedEpisodeCatalog : IEpisodeCatalog
    {
        private readonly IReadOnlyList<EpisodeDefinition> _all;
        private readonly Dictionary<EpisodeId, EpisodeDefinition> _byId = new();
        private readonly Dictionary<Patron, IReadOnlyList<EpisodeDefinition>> _byPatron;

        /// <summary>
        /// Per-patron lists are sorted by order key; equal keys keep the given order. A repeated id
        /// keeps its first definition.
        /// </summary>
        public CachedEpisodeCatalog(IReadOnlyList<EpisodeDefinition> episodes)
        {
            if (episodes == null) throw new ArgumentNullException(nameof(episodes));
            var all = new List<EpisodeDefinition>(episodes.Count);
            foreach (var episode in episodes)
            {
                // Null entries are dropped, and a definition whose id is already indexed is
                // skipped. The id lookup, the full list and the per-patron lists therefore all
                // hold only the first definition for each id.
                if (episode == null || _byId.ContainsKey(episode.episodeId)) continue;
                _byId.Add(episode.episodeId, episode);
                all.Add(episode);
            }

            _all = all;
            // OrderBy is a stable sort: with keys 2, 1, 1 in input order, the result is the
            // second, the third, then the first definition.
            _byPatron = all
                .GroupBy(episode => episode.characterId)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyList<EpisodeDefinition>)group.OrderBy(episode => episode.orderKey).ToArray());
        }

        public IReadOnlyList<EpisodeDefinition> GetAll() => _all;

        /// <summary>
        /// A patron without episodes gives an empty list.
        /// </summary>
        public IReadOnlyList<EpisodeDefinition> GetByPatron(Patron patron)
        {
            return _byPatron.TryGetValue(patron, out var episodes) ? episodes : Array.Empty<EpisodeDefinition>();
        }

        public bool TryGet(EpisodeId episodeId, out EpisodeDefinition definition)
        {
            return _byId.TryGetValue(episodeId, out definition);
        }
    }
}
