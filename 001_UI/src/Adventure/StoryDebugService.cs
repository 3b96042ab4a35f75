/*
 * Provides debug operations for the ADV development menu through the episode catalog, the
 * read-state store and AdvEpisodeRuntimeService. The unlock operations only set the runtime
 * service's debug override and write no unlock data. MarkAllUnread writes read state for every
 * episode of every Patron value.
 */
using Adventure.EpisodeManagement;
using BaseSystem;
using GameRule.SpecialMission;
using System;
using Utility.SaveData;

namespace Adventure
{
    /// <summary>
    /// ADV 開発メニューから使うデバッグ操作。
    /// </summary>
    public sealed class StoryDebugService
    {
        private readonly IEpisodeCatalog _catalog;
        private readonly IEpisodeStateStore _state;
        private readonly AdvEpisodeRuntimeService _runtimeService;

        public StoryDebugService(
            IEpisodeCatalog catalog,
            IEpisodeStateStore state,
            AdvEpisodeRuntimeService runtimeService)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _runtimeService = runtimeService ?? throw new ArgumentNullException(nameof(runtimeService));
        }

        public void UnlockAllEpisodes()
        {
            _runtimeService.DebugSetAllEpisodeUnlock(true);
        }

        public void MarkAllUnread()
        {
            // Iterates every Patron enum value, Undefined included, and clears the read flag of
            // each catalog episode.
            foreach (Patron patron in Enum.GetValues(typeof(Patron)))
            {
                var episodes = _catalog.GetByPatron(patron);
                for (int i = 0; i < episodes.Count; i++)
                {
                    _state.SetRead(episodes[i].episodeId, false);
                }
            }
        }

        public void UnlockAllAndMarkAllUnread()
        {
            // Read state is cleared first, and then the unlock override is set.
            MarkAllUnread();
            UnlockAllEpisodes();
        }

        public void ViewAllUnlockConditions()
        {
            // Saved episode progress is reset before the debug view mode is switched on.
            ZalraliaSaveDataAccessor.ResetAdvEpisodeProgress();
            _runtimeService.DebugViewAllUnlockConditions();
        }

        public bool ToggleAllEpisodeUnlock()
        {
            return _runtimeService.DebugToggleAllEpisodeUnlock();
        }
    }
}
