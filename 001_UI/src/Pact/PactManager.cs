/*
 * Owns the pact pools, keyed by pool ID, and keeps them consistent with each other. The
 * constructor builds and registers the "Main" pool from the repository and current game mode,
 * while other pools come from master data or from an explicit ID list for take-N choices. Every
 * registered pool gets the standing exclusion list applied and has its executions observed.
 * Executing a non-reusable pact then removes that pact ID from all registered pools, unless the
 * executing pool was registered with global consumption turned off. PactPatronUsageTracker counts
 * pact uses per patron and tracks the most used one.
 */
using System.Collections.Generic;
using BaseSystem;
using GameState;
using Items;
using Items.Quests;
using Map;
using Map.GridManagerHelpers;
using Pact.MasterData;
using Pact.PactPoolHelpers;
using R3;
using UnityEngine;

namespace Pact
{
    public class PactManager
    {
        private readonly Patron[] _characters;
        private readonly QuestManager _questManager;
        private readonly PactMasterRepository _masterRepository;
        private readonly GridStreamingLoader _gridStreamingLoader;
        private readonly Dictionary<string, PactPool> _pactPools = new Dictionary<string, PactPool>();
        private readonly HashSet<string> _excludedPactIDs = new HashSet<string>(System.StringComparer.Ordinal);

        private PactPool _pactPool;
        
        public static PactManager DebugInstance { get; private set; }

        /// <summary>
        /// Reads the tracker of the pool registered as "Main", or null if there is none.
        /// </summary>
        public PactPatronUsageTracker PatronUsageTracker => GetPactPool()?.PatronUsageTracker;

        public PactManager(Patron[] characters, QuestManager questManager, PactMasterRepository masterRepository = null, GridStreamingLoader gridStreamingLoader = null)
        {
            _characters = characters;
            _questManager = questManager;
            _masterRepository = masterRepository;
            _gridStreamingLoader = gridStreamingLoader;

            // The Main pool exists before the manager is handed to GameStateManager, so
            // GetPactPool works as soon as the manager is published.
            SetDefaultPactPool(characters, questManager);

            GameStateManager.Instance?.SetPactManager(this);
            if (BuildDefinition.IsDebugCommandEnabled())
            {
                DebugInstance = this;
            }
            
        }

        private void SetDefaultPactPool(Patron[] characters, QuestManager questManager)
        {
            // GetMainPactPoolForFactory is passed as a callback rather than a pool, so each pool
            // reaches whatever is registered as "Main" at the time it calls it.
            _pactPool = new PactPool(PactPoolConfigFactory.CreateMain(_masterRepository, StaticStateHolders.CurrentGameMode.Get, characters), questManager, GetMainPactPoolForFactory, _gridStreamingLoader);
            _pactPool.EnableIgnoredBonus();
            RegisterPool("Main", _pactPool);
        }

        public PactPool CreatePoolFromMaster(string poolID)
        {
            // Without a repository no master pool can be built, so the error is logged and callers
            // must handle a null result.
            if (_masterRepository == null)
            {
                Debug.LogError($"PactMasterRepository is not loaded. PoolID={poolID}");
                return null;
            }

            var pool = new PactPool(PactPoolConfigFactory.Create(_masterRepository, poolID, _characters), _questManager, GetMainPactPoolForFactory, _gridStreamingLoader);
            // An existing pool with the same ID is replaced in the dictionary.
            RegisterPool(poolID, pool);
            return pool;
        }

        public PactPool CreateTakeNPool(
            string poolID,
            IReadOnlyList<string> pactIDs,
            int choiceCount,
            int takeCount,
            bool consumeNonReusablePactGlobally = true)
        {
            var pool = CreateTakeNPoolInstance(poolID, pactIDs, choiceCount, takeCount);
            RegisterPool(poolID, pool, consumeNonReusablePactGlobally);
            return pool;
        }

        internal PactPool CreateUnregisteredTakeNPool(
            string poolID,
            IReadOnlyList<string> pactIDs,
            int choiceCount,
            int takeCount)
        {
            // This pool is not added to the dictionary, so it gets no exclusions and no execution
            // handling, and GetPactPool and TryGetPact don't find it.
            return CreateTakeNPoolInstance(poolID, pactIDs, choiceCount, takeCount);
        }

        private PactPool CreateTakeNPoolInstance(
            string poolID,
            IReadOnlyList<string> pactIDs,
            int choiceCount,
            int takeCount)
        {
            // Take-N pools offer exactly the given IDs in the given order, with no refill after a
            // pick, no rolls and no patron filter, and use TakeN with takeCount as its argument.
            var config = new PactPoolConfig(
                new List<Patron>(_characters),
                new Items.ValueCountSettings.TagCount("Stamp", 1),
                choiceCount,
                isRefillAfterPick: false,
                enableRoll: false,
                poolID: poolID,
                executeType: PactPoolExecuteType.TakeN,
                executeArg: takeCount,
                pactIDs: pactIDs,
                masterRepository: _masterRepository,
                usePatronFilter: false,
                usePactIDOrder: true);

            return new PactPool(config, _questManager, GetMainPactPoolForFactory, _gridStreamingLoader);
        }

        private PactPool GetMainPactPoolForFactory()
        {
            // Falls back to the pool built in SetDefaultPactPool if the "Main" entry is missing.
            return GetPactPool("Main") ?? _pactPool;
        }

        private void RegisterPool(string poolID, PactPool pool, bool consumeNonReusablePactGlobally = true)
        {
            _pactPools[poolID] = pool;
            // Exclusions made earlier also apply to pools registered later, because the ID set is
            // kept and replayed here.
            ApplyPactExclusions(pool);
            // The consume flag is captured per pool, and the subscription's lifetime is tied to
            // GameStateManager.Instance through AddTo.
            pool.OnPactExecuted.Subscribe(executeEvent => OnPactExecuted(executeEvent, consumeNonReusablePactGlobally))
                .AddTo(GameStateManager.Instance);
        }

        private void OnPactExecuted(PactPoolExecuteEvent executeEvent, bool consumeNonReusablePactGlobally)
        {
            if (!consumeNonReusablePactGlobally)
            {
                return;
            }

            var pact = executeEvent.Pact;
            if (pact == null || pact.IsReusable())
            {
                return;
            }

            // Removal covers every registered pool, including the one that raised the event.
            foreach (var (_, pool) in _pactPools)
            {
                pool.RemovePactByID(executeEvent.PactID);
            }
        }

        public PactPool GetPactPool(string poolID = "Main")
        {
            if (string.IsNullOrEmpty(poolID))
            {
                poolID = "Main";
            }

            return _pactPools.GetValueOrDefault(poolID);
        }

        public bool TryGetPact(string pactKey, out PactBase pact)
        {
            pact = null;

            if (string.IsNullOrWhiteSpace(pactKey))
            {
                return false;
            }

            // Pools are searched in dictionary enumeration order and the first hit wins, so a key
            // present in several pools resolves to whichever pool comes first.
            foreach (var pool in _pactPools.Values)
            {
                if (pool.TryGetPact(pactKey, out pact))
                {
                    return true;
                }
            }

            return false;
        }

        public void RemovePactByIDFromAllPools(string pactID)
        {
            if (string.IsNullOrEmpty(pactID))
            {
                return;
            }

            foreach (var (_, pool) in _pactPools)
            {
                pool.RemovePactByID(pactID);
            }
        }

        public void ExcludePactsFromAllPools(IEnumerable<string> pactIDs)
        {
            if (pactIDs == null)
            {
                return;
            }

            // Blank IDs are skipped, and the rest stay in the set for the manager's lifetime.
            foreach (var pactID in pactIDs)
            {
                if (!string.IsNullOrWhiteSpace(pactID))
                {
                    _excludedPactIDs.Add(pactID);
                }
            }

            foreach (var (_, pool) in _pactPools)
            {
                ApplyPactExclusions(pool);
            }
        }

        private void ApplyPactExclusions(PactPool pool)
        {
            if (pool == null)
            {
                return;
            }

            foreach (var pactID in _excludedPactIDs)
            {
                pool.RemovePactByID(pactID);
            }
        }
    }

    public sealed class PactPatronUsageTracker
    {
        /// <summary>
        /// Slots 1 to 8 hold counts for countable patrons, and slot 0 stays unused.
        /// </summary>
        private readonly int[] _counts = new int[9];

        public Patron MostUsedPatron { get; private set; } = Patron.Undefined;
        public int MostUsedCount { get; private set; }

        public void Record(PactBase pact)
        {
            if (pact == null)
            {
                return;
            }

            Record(pact.GetPatron());
        }

        public void Record(Patron patron)
        {
            if (!IsCountable(patron))
            {
                return;
            }

            var index = (int)patron;
            var count = ++_counts[index];
            // Only a strictly higher count changes the leader, so ties keep the earlier patron:
            // after A, A, B, B both counts are 2 and MostUsedPatron stays A.
            if (count <= MostUsedCount)
            {
                return;
            }

            MostUsedCount = count;
            MostUsedPatron = patron;
        }

        public int GetCount(Patron patron)
        {
            if (!IsCountable(patron))
            {
                return 0;
            }

            return _counts[(int)patron];
        }

        /// <summary>
        /// Patrons whose integer value is outside 1 to 8 are ignored by Record and report 0 from
        /// GetCount. This check also keeps indexing inside the nine-slot array.
        /// </summary>
        private static bool IsCountable(Patron patron)
        {
            var index = (int)patron;
            return index >= 1 && index <= 8;
        }
    }
}
