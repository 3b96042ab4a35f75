/*
 * Holds a next-episode picker and an episode state store, both required. A null for either throws
 * ArgumentNullException at construction, so neither field is null afterwards.
 */
using System;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// キャラクターごとのストーリー進行を扱う窓口。選択器と状態ストアを共有する。
    /// </summary>
    public sealed class CharacterStoryService
    {
        private readonly NextEpisodePicker _picker;
        private readonly IEpisodeStateStore _stateStore;

        public CharacterStoryService(NextEpisodePicker picker, SaveDataEpisodeStateStore stateStore)
        {
            _picker = picker ?? throw new ArgumentNullException(nameof(picker));
            _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        }
    }
}
