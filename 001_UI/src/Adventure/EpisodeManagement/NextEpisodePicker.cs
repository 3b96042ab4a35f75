/*
 * Bundles the episode catalog, state store and priority provider used for episode selection. The
 * constructor takes the cached, save-data and table implementations but stores them as their
 * interfaces. A null for any of them throws ArgumentNullException.
 */
using System;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// 次に提示するエピソードを選ぶための、カタログ・状態・優先度の組。
    /// </summary>
    public sealed class NextEpisodePicker
    {
        private readonly IEpisodeCatalog _catalog;
        private readonly IEpisodeStateStore _stateStore;
        private readonly IEpisodePriorityProvider _priorityProvider;

        public NextEpisodePicker(
            CachedEpisodeCatalog catalog,
            SaveDataEpisodeStateStore stateStore,
            TableEpisodePriorityProvider priorityProvider)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
            _priorityProvider = priorityProvider ?? throw new ArgumentNullException(nameof(priorityProvider));
        }
    }
}
