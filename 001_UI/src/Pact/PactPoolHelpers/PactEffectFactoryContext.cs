/*
 * Holds the services a Pact factory needs while one pool's deck is built. They are exposed as
 * read-only properties, all set once in the constructor. It also keeps a map of Pacts created in
 * this context, keyed by Pact ID. A caller can record an instance with TrackCreatedPact and later
 * find it with TryGetCreatedPact, so lookups only see Pacts tracked earlier through the same
 * context object.
 */
using System.Collections.Generic;
using Buff.BuffManagerHelpers;
using Items.Delivery;
using Items.Quests;
using Map.GridManagerHelpers;
using Map.Ownership;
using Pact.Pacts.WandPacts;

namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// Pact生成時だけ使う依存先を持ち、生成済みPactへ参照を流し込む文脈。
    /// </summary>
    public sealed class PactEffectFactoryContext
    {
        /// <summary>
        /// Keyed by GetPactID. Tracking a second Pact with the same ID overwrites the first, so the
        /// last one tracked wins.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PactBase> _createdPacts =
            new System.Collections.Generic.Dictionary<string, PactBase>();

        public PactEffectFactoryContext(
            PactPool pactPool,
            PactPool mainPactPool,
            PactPoolConfig config,
            QuestManager questManager,
            LandPurchaseManager landPurchaseManager,
            MapObjectDictionary mapObjectDictionary,
            BuffTagsRecorder buffTagsRecorder,
            DeliveryDepositor mainDepositor,
            ResourceTagsRecorder resourcesTagsRecorder,
            WandSkillExecutor wandSkillExecutor,
            GridStreamingLoader gridStreamingLoader,
            BuffGemTracker buffGemTracker,
            PactEffectQueue pactEffectQueue,
            Items.RecipeManagers recipeManagers,
            Fams.ParamModification.FamParamsManager famParamsManager,
            Map.MapObjectPlacer mapObjectPlacer,
            Stats.IRecentMinedItemCountProvider recentMinedItemCountProvider)
        {
            PactPool = pactPool;
            // When no separate main pool is given, MainPactPool falls back to the context's own
            // pool, so it is non-null whenever PactPool is.
            MainPactPool = mainPactPool ?? pactPool;
            Config = config;
            QuestManager = questManager;
            LandPurchaseManager = landPurchaseManager;
            MapObjectDictionary = mapObjectDictionary;
            BuffTagsRecorder = buffTagsRecorder;
            MainDepositor = mainDepositor;
            ResourcesTagsRecorder = resourcesTagsRecorder;
            WandSkillExecutor = wandSkillExecutor;
            GridStreamingLoader = gridStreamingLoader;
            BuffGemTracker = buffGemTracker;
            PactEffectQueue = pactEffectQueue;
            RecipeManagers = recipeManagers;
            FamParamsManager = famParamsManager;
            MapObjectPlacer = mapObjectPlacer;
            RecentMinedItemCountProvider = recentMinedItemCountProvider;
        }

        public PactPool PactPool { get; }
        public PactPool MainPactPool { get; }
        public PactPoolConfig Config { get; }
        public QuestManager QuestManager { get; }
        public LandPurchaseManager LandPurchaseManager { get; }
        public MapObjectDictionary MapObjectDictionary { get; }
        public BuffTagsRecorder BuffTagsRecorder { get; }
        public DeliveryDepositor MainDepositor { get; }
        public ResourceTagsRecorder ResourcesTagsRecorder { get; }
        public WandSkillExecutor WandSkillExecutor { get; }
        public GridStreamingLoader GridStreamingLoader { get; }
        public BuffGemTracker BuffGemTracker { get; }
        public PactEffectQueue PactEffectQueue { get; }
        public Items.RecipeManagers RecipeManagers { get; }
        public Fams.ParamModification.FamParamsManager FamParamsManager { get; }
        public Map.MapObjectPlacer MapObjectPlacer { get; }
        public Stats.IRecentMinedItemCountProvider RecentMinedItemCountProvider { get; }

        /// <summary>
        /// Returns false, with pact set to null, when the ID has not been tracked in this context.
        /// A null ID throws from the dictionary lookup.
        /// </summary>
        public bool TryGetCreatedPact(string pactID, out PactBase pact)
        {
            return _createdPacts.TryGetValue(pactID, out pact);
        }

        public void TrackCreatedPact(PactBase pact)
        {
            // Null instances are ignored, so a failed creation result can be passed straight
            // through.
            if (pact == null) return;
            _createdPacts[pact.GetPactID()] = pact;
        }
    }
}
