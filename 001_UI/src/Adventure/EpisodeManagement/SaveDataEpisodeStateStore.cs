using System;
using System.Collections.Generic;
using Utility.SaveData;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// 既読はセーブデータ、解放は解放条件から判定する状態ストア。
    /// </summary>
    public sealed class SaveDataEpisodeStateStore : IEpisodeStateStore
    {
        private readonly CachedEpisodeCatalog _catalog;
        private readonly AdvUnlockEvaluator _unlockEvaluator;
        /// <summary>
        /// Unlock set explicitly for this session; it takes the place of the conditions and is not
        /// saved.
        /// </summary>
        private readonly Dictionary<EpisodeId, bool> _unlockOverrides = new();

        public SaveDataEpisodeStateStore(CachedEpisodeCatalog catalog, AdvUnlockEvaluator unlockEvaluator)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _unlockEvaluator = unlockEvaluator ?? throw new ArgumentNullException(nameof(unlockEvaluator));
        }

        /// <summary>
        /// An id missing from the catalog is never unlocked.
        /// </summary>
        public bool IsUnlocked(EpisodeId episodeId)
        {
            if (_unlockOverrides.TryGetValue(episodeId, out var unlocked)) return unlocked;
            return _catalog.TryGet(episodeId, out var definition) && _unlockEvaluator.IsUnlocked(definition);
        }

        public bool IsRead(EpisodeId episodeId)
        {
            return ZalraliaSaveDataAccessor.IsAdvEpisodeRead(episodeId.Value);
        }

        public void SetUnlocked(EpisodeId episodeId, bool unlocked)
        {
            _unlockOverrides[episodeId] = unlocked;
        }

        /// <summary>
        /// The save accessor raises the change event that refreshes the runtime service.
        /// </summary>
        public void SetRead(EpisodeId episodeId, bool read)
        {
            ZalraliaSaveDataAccessor.SetAdvEpisodeRead(episodeId.Value, read);
        }
    }
}
