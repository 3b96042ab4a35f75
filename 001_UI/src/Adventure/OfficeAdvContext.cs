/*
 * Builds and owns the object graph for the office ADV features, and CreateAdvContext is the only
 * way to construct it. One catalog and one unlock evaluator are shared by the save-backed state
 * store and the runtime service. The story service's next-episode picker uses the same catalog,
 * store and priority provider, so all of them read the same episode data. Dispose is needed to
 * unsubscribe the runtime service from save-data change notifications.
 */
using Adventure.EpisodeManagement;
using System;
using Utage;

namespace Adventure
{
    public sealed class OfficeAdvContext : IDisposable
    {
        public CharacterStoryService StoryService { get; }
        public TableEpisodePriorityProvider PriorityProvider { get; }
        public IEpisodeStateStore StateStore { get; }
        public CachedEpisodeCatalog Catalog { get; }
        public AdvEpisodeRuntimeService RuntimeService { get; }

        private OfficeAdvContext(
            CharacterStoryService storyService,
            TableEpisodePriorityProvider priorityProvider,
            IEpisodeStateStore stateStore,
            CachedEpisodeCatalog catalog,
            AdvEpisodeRuntimeService runtimeService
        )
        {
            StoryService = storyService;
            PriorityProvider = priorityProvider;
            StateStore = stateStore;
            Catalog = catalog;
            RuntimeService = runtimeService;
        }

        public static OfficeAdvContext CreateAdvContext()
        {
            var episodeCatalog = new CachedEpisodeCatalog(AdvEpisodeMaster.Create());
            var unlockEvaluator = new AdvUnlockEvaluator();
            var episodeStateStore = new SaveDataEpisodeStateStore(episodeCatalog, unlockEvaluator);
            var priorityProvider = new TableEpisodePriorityProvider();

            var storyService = new CharacterStoryService(
                new NextEpisodePicker(episodeCatalog, episodeStateStore, priorityProvider),
                episodeStateStore
            );
            var runtimeService = new AdvEpisodeRuntimeService(episodeCatalog, episodeStateStore, priorityProvider, unlockEvaluator);

            return new OfficeAdvContext(
                storyService,
                priorityProvider,
                episodeStateStore,
                episodeCatalog,
                runtimeService
            );
        }

        public void Dispose()
        {
            // Only the runtime service holds a subscription to release; nothing else is disposed
            // here.
            RuntimeService?.Dispose();
        }
    }
}
