/*
 * Read-only lookup of episode definitions, as a list per patron or as one definition fetched by
 * its id.
 */
using System.Collections.Generic;
using BaseSystem;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// エピソードカタログ参照IF。
    /// </summary>
    public interface IEpisodeCatalog
    {
        IReadOnlyList<EpisodeDefinition> GetByPatron(Patron patron);
        bool TryGet(EpisodeId episodeId, out EpisodeDefinition definition);
    }
}
