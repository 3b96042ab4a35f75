/*
 * Places unique map objects (quest portals, safes, trade objects and telephones) on the centers of
 * parent grids next to grids the player reaches, and also runs debug commands that fill one parent
 * grid with copies of a chosen kind. InitializeAsync must finish first: it loads the master
 * tables, creates and quest-binds the portals, builds one candidate provider per spawn type, and
 * hands them to a UniqueObjectSpawnSelector that picks a candidate per address.
 * PlaceInitialPortals and PlaceOnOwn then roll a spawn chance, take a candidate, try to place it,
 * and either register it or restore it to its provider. Registering feeds the counters that drive
 * the spawn chance and per-type limits, and removes used or obsolete candidates. The debug path
 * keeps its own placements, rotation offsets and portal batches, and tears them down before each
 * new fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Buff.BuffManagerHelpers;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Harvestable;
using Items.IDemands;
using Items.Quests;
using Map;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using R3;
using UnityEngine;

namespace Map.PlacerHelpers
{
    public class UniqueObjectPlacerOnGame
    {
        /// <summary>
        /// Upper bound on successful placements in one PlaceOnOwn call; it is also passed to
        /// InitialPortalSpawnPolicy to size the random spawns around the start grid.
        /// </summary>
        private const int MaxPlaceCount = 3;

        private readonly MapObjectPlacer _mapObjectPlacer;
        private readonly GridManager _gridManager;
        private readonly DeliveryDepositorExecutors _depositExecutors;
        private DemandProgressLedger _demandProgressLedger;

        /// <summary>
        /// Addresses that have already had their one placement attempt. It is seeded with the
        /// origin so PlaceOnOwn never rolls for the start grid, and an address is added before any
        /// check, so a failed roll is never retried later.
        /// </summary>
        private readonly HashSet<Vector2Int> _addressPlacedTried = new(){Vector2Int.zero};
        /// <summary>
        /// Unique object ID placed at each parent grid address; used to skip occupied addresses
        /// and, by IsPortalPlacedOn, to tell whether a portal sits there.
        /// </summary>
        private readonly Dictionary<Vector2Int, string> _iDsPlaced = new();
        /// <summary>
        /// Per-type placement counts checked against SpawnLimit in CanSpawnMore; a type missing
        /// here counts as zero.
        /// </summary>
        private readonly Dictionary<UniqueObjectSpawnType, int> _placedCountByType = new();

        /// <summary>
        /// Total registered placements, which is the input RollWillPlace uses to look up the spawn
        /// chance.
        /// </summary>
        private int _spawnedCount;
        /// <summary>
        /// Patrons as passed to InitializeAsync; safes come only from these.
        /// </summary>
        private readonly HashSet<Patron> _activePatrons = new();
        /// <summary>
        /// The same patrons plus Gehenna; trade, telephone and debug portal candidates are filtered
        /// against this set.
        /// </summary>
        private readonly HashSet<Patron> _activeTradePatrons = new();
        /// <summary>
        /// Base order for GetShuffledDirections, which copies it before shuffling, so this list
        /// itself is never reordered.
        /// </summary>
        private readonly List<Direction4> _directions = new()
        {
            Direction4.West,
            Direction4.North,
            Direction4.East,
            Direction4.South
        };
        private readonly Dictionary<UniqueObjectSpawnType, UniqueObjectSpawnCandidateProvider> _candidateProviders = new();
        /// <summary>
        /// Reverse index from a recipe ID demanded by a trade recipe to every TradeRecipe candidate
        /// that demands it, so a consumed demand can prune them all at once.
        /// </summary>
        private readonly Dictionary<string, List<UniqueObjectSpawnCandidate>> _tradeRecipeCandidatesByDemandRecipeID = new(StringComparer.Ordinal);
        /// <summary>
        /// Reverse index from a rewarded recipe ID to the TradeRecipe candidates giving it, so
        /// placing one removes the others with the same reward.
        /// </summary>
        private readonly Dictionary<string, List<UniqueObjectSpawnCandidate>> _tradeRecipeCandidatesByRewardRecipeID = new(StringComparer.Ordinal);
        /// <summary>
        /// Objects placed by the current debug fill together with their target cell, kept so the
        /// session can be destroyed or recreated.
        /// </summary>
        private readonly List<DebugUniqueObjectPlacement> _debugUniqueObjectPlacements = new();
        private readonly List<DebugPortalBatchOwner> _debugPortalBatchOwners = new();
        /// <summary>
        /// Next start position in the repeating candidate sequence for each debug fill kind, so
        /// consecutive fills of the same kind continue the rotation instead of restarting it.
        /// </summary>
        private readonly Dictionary<DebugUniqueObjectFillKind, int> _debugCandidateOffsets = new();
        private UniqueObjectSpawnSelector _spawnSelector;
        /// <summary>
        /// Portals created for this run, keyed by portal ID; filled in InitializeAsync before
        /// BuildCandidateProviders reads it.
        /// </summary>
        private Dictionary<string, QuestPortalObject> _portals = new();
        /// <summary>
        /// Difficulty, buff recorder and conveyor manager are kept from initialization only so
        /// debug portal batches can be built the same way as the run's portals.
        /// </summary>
        private Difficulty _debugDifficulty;
        private BuffTagsRecorder _debugBuffTagsRecorder;
        private ConveyorTransportManager _debugConveyorTransportManager;
        /// <summary>
        /// Fill kind of the last debug fill; null until one starts, which makes
        /// DebugRecreateFilledUniqueObjectsAsync return (0, 0).
        /// </summary>
        private DebugUniqueObjectFillKind? _lastDebugFillKind;
        /// <summary>
        /// Guard that lets only one debug command run at a time across await points.
        /// </summary>
        private bool _debugUniqueObjectCommandRunning;
        /// <summary>
        /// Set only after PlaceInitialPortals completes, so a call that throws can be made again.
        /// </summary>
        private bool _initialPortalsPlaced;

        /// <summary>
        /// Set only at the end of InitializeAsync; the public placement methods throw until it is
        /// true.
        /// </summary>
        private bool _isInitialized;


        public UniqueObjectPlacerOnGame(MapObjectPlacer mapObjectPlacer, GridManager gridManager,
            Func<HarvestableType, MapObject> getCreatedObject, DeliveryDepositorExecutors executors)
        {
            _gridManager = gridManager;
            _mapObjectPlacer = mapObjectPlacer;
            _depositExecutors = executors;
        }


        /// <summary>
        /// Prepares everything the placement methods need, in an order that matters: masters are
        /// loaded before rarities are registered and before candidates are read, portals are
        /// created and given quests before their presentations load, and _portals is assigned
        /// before BuildCandidateProviders enumerates it. A second call after success returns at
        /// once; a call that throws leaves the flag false.
        /// </summary>
        public async UniTask InitializeAsync(
            QuestManager questManager, List<Patron> patrons, Difficulty difficulty, BuffTagsRecorder buffTagsRecorder,
            ConveyorTransportManager conveyorTransportManager,
            DemandProgressLedger demandProgressLedger,
            CancellationToken ct)
        {
            if (_isInitialized) return;

            ct.ThrowIfCancellationRequested();
            // The ledger and the debug dependencies are checked up front so a null argument fails
            // before any master table or portal is loaded.
            _demandProgressLedger = demandProgressLedger ?? throw new ArgumentNullException(nameof(demandProgressLedger));

            _debugDifficulty = difficulty;
            _debugBuffTagsRecorder = buffTagsRecorder ?? throw new ArgumentNullException(nameof(buffTagsRecorder));
            _debugConveyorTransportManager = conveyorTransportManager
                ?? throw new ArgumentNullException(nameof(conveyorTransportManager));

            await UniqueObjectSpawnTableMaster.InitializeAsync(ct);
            await UniqueObjectRarityTableMaster.InitializeAsync(ct);
            await UniqueObjectSpawnTypeTableMaster.InitializeAsync(ct);
            await TradeObjectMaster.InitializeAsync(ct);
            await TelephoneMaster.InitializeAsync(ct);
            // Rarities are written into the shared UniqueObjectRarities registry by object ID,
            // using the trade and telephone tables loaded just above.
            RegisterTradeObjectRarities();
            RegisterTelephoneObjectRarities();
            // Gehenna is added only to the copy used for portals, quests and trade patrons;
            // _activePatrons keeps the caller's list, so no Gehenna safe is offered.
            var patronAddGehenna = new List<Patron>(patrons);
            if (!patronAddGehenna.Contains(Patron.Gehenna))
            {
                patronAddGehenna.Add(Patron.Gehenna);
            }

            _activePatrons.Clear();
            _activePatrons.UnionWith(patrons);
            _activeTradePatrons.Clear();
            _activeTradePatrons.UnionWith(patronAddGehenna);

            var portalCreattor = new PortalInstanceCreator();

            var instanceList = await portalCreattor.CreateInstance(
                patronAddGehenna, _depositExecutors, conveyorTransportManager, ct);
            
            var portalQuestMaster = new PortalQuestMaster();
            
            portalQuestMaster.AssignQuest(questManager, instanceList, patronAddGehenna, difficulty, buffTagsRecorder);

            // If any presentation fails to load, every portal pivot is destroyed and the exception
            // escapes, so _portals and the providers are never set.
            await InitializePortalPresentationsAsync(instanceList, ct);

            var gameStateManager = GameStateManager.Instance;
            // Quest depositors are registered for repayment only when a GameStateManager exists;
            // the same check guards the subscription below.
            if(gameStateManager) gameStateManager.AddRepaymentItemDepositors(questManager.AllQuestDepositors);

            _portals = instanceList;

            BuildCandidateProviders(patrons);
            _spawnSelector = new UniqueObjectSpawnSelector(
                _candidateProviders,
                UniqueObjectSpawnTypeTableMaster.GetRepository().Definitions,
                UniqueObjectRarityTableMaster.GetRepository(),
                CanChooseType,
                IsTypeFeatureUnlocked);

            if (gameStateManager)
            {
                // Each recipe consumed later in the run removes the TradeRecipe candidates that
                // demand it; the subscription is tied to the GameStateManager's lifetime through
                // AddTo.
                gameStateManager.ConsumedDemandRecipeRecorded
                    .Subscribe(RemoveTradeRecipeCandidatesByDemandRecipeID)
                    .AddTo(gameStateManager);
            }

            _isInitialized = true;
        }

        /// <summary>
        /// Starts every portal's presentation load at once and awaits them together. On any failure
        /// it calls OnPivotDestruction and destroys the pivot of every portal in the set, including
        /// ones that loaded, before rethrowing, so a partly initialized batch is not left in the
        /// scene.
        /// </summary>
        private static async UniTask InitializePortalPresentationsAsync(
            IReadOnlyDictionary<string, QuestPortalObject> portals,
            CancellationToken ct)
        {
            List<UniTask> initializationTasks = new(portals.Count);
            foreach (QuestPortalObject portal in portals.Values)
            {
                initializationTasks.Add(portal.InitializePresentationAsync(ct));
            }

            try
            {
                await UniTask.WhenAll(initializationTasks);
            }
            catch
            {
                foreach (QuestPortalObject portal in portals.Values)
                {
                    portal.OnPivotDestruction();
                    if (portal.pivot)
                    {
                        UnityEngine.Object.Destroy(portal.pivot);
                    }
                }

                throw;
            }
        }


        /// <summary>
        /// Places a specific portal without rolling: on the grid center when no child grid is
        /// given, otherwise on that child grid. It either returns true after registering the portal
        /// or throws, both for an unknown ID and for a failed placement.
        /// </summary>
        public bool ForcePlacePortalByID(string portalID, ParentGrid placeTargetGrid,
            ChildGrid placeTargetChildGrid = null)
        {
            if (!_isInitialized) throw new InvalidOperationException("not initialized");
            if (!_portals.TryGetValue(portalID, out var portalObject)) throw new NullReferenceException(nameof(portalID));

            bool couldPlace = placeTargetChildGrid == null
                ? UniqueObjectPlacers.PlacePortalOnCenter(placeTargetGrid, _gridManager, _mapObjectPlacer, portalObject)
                : UniqueObjectPlacers.PlacePortalOnChildGrid(
                    placeTargetGrid, _gridManager, _mapObjectPlacer, portalObject, placeTargetChildGrid);

            if (!couldPlace) throw new InvalidOperationException("couldPlace");

            RegisterPlacedUniqueObject(UniqueObjectSpawnType.Portal, portalID, placeTargetGrid);
            return true;
        }

        /// <summary>
        /// Bookkeeping for every successful placement, including ones made by callers outside this
        /// class. It records the ID at the grid address, raises the total and per-type counts,
        /// removes the ID from its provider so it cannot be taken again, and for a trade recipe
        /// removes every other TradeRecipe candidate that gives the same reward recipe. A None type
        /// throws before anything is recorded.
        /// </summary>
        public void RegisterPlacedUniqueObject(
            UniqueObjectSpawnType spawnType, string uniqueObjectID, ParentGrid placeTargetGrid)
        {
            if (spawnType == UniqueObjectSpawnType.None)
            {
                throw new ArgumentOutOfRangeException(nameof(spawnType), spawnType, null);
            }

            _iDsPlaced[placeTargetGrid.Address] = uniqueObjectID;
            _spawnedCount++;
            IncrementPlacedCount(spawnType);

            if (_candidateProviders.TryGetValue(spawnType, out var provider))
            {
                provider.Remove(uniqueObjectID);
            }

            if (spawnType == UniqueObjectSpawnType.TradeRecipe
                && TradeObjectMaster.GetRepository().TryGetRecipeReward(uniqueObjectID, out var rewardDefinition))
            {
                RemoveTradeRecipeCandidatesByRewardRecipeID(rewardDefinition.RecipeID);
            }

            // The snapshot is passed as a factory, so it is built only if the telemetry decides to
            // record the spawn.
            RunHistory.UniqueObjectRunTelemetry.TryRecordSpawn(
                () => CreateUniqueObjectTelemetrySnapshot(spawnType, uniqueObjectID));
        }

        /// <summary>
        /// Builds the telemetry record for one placed object from the data matching its type; an ID
        /// missing from its table, an uninitialized telephone master or an unknown type gives null.
        /// </summary>
        private RunHistory.UniqueObjectTelemetrySnapshot CreateUniqueObjectTelemetrySnapshot(
            UniqueObjectSpawnType spawnType,
            string uniqueObjectID)
        {
            switch (spawnType)
            {
                case UniqueObjectSpawnType.Portal:
                    return _portals.TryGetValue(uniqueObjectID, out QuestPortalObject portal)
                        ? RunHistory.UniqueObjectTelemetrySnapshotFactory.CreatePortalSpawn(portal)
                        : null;

                case UniqueObjectSpawnType.TradePact:
                case UniqueObjectSpawnType.TradeRecipe:
                case UniqueObjectSpawnType.TradeFam:
                case UniqueObjectSpawnType.TradeTag:
                    TradeObjectMasterRepository tradeRepository = TradeObjectMaster.GetRepository();
                    return tradeRepository.TryGetProperty(uniqueObjectID, out TradeObjectPropertyDefinition trade)
                        ? RunHistory.UniqueObjectTelemetrySnapshotFactory.CreateTradeSpawn(
                            spawnType,
                            trade,
                            tradeRepository)
                        : null;

                case UniqueObjectSpawnType.Telephone:
                    return TelephoneMaster.IsInitialized
                        && TelephoneMaster.GetRepository().TryGetProperty(uniqueObjectID, out TelephonePropertyDefinition telephone)
                            ? RunHistory.UniqueObjectTelemetrySnapshotFactory.CreateTelephoneSpawn(telephone)
                            : null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets up the four neighbors of the start grid, which must be at the origin. First,
        /// portals go on the addresses chosen by InitialPortalSpawnPolicy and must succeed, or the
        /// method throws. Then other types may spawn randomly on the remaining neighbors, up to the
        /// capacity the policy reports. Later calls after success do nothing.
        /// </summary>
        public async UniTask PlaceInitialPortals(ParentGrid initialGrid)
        {
            if (!_isInitialized) throw new InvalidOperationException("not initialized");
            if (initialGrid == null) throw new ArgumentNullException(nameof(initialGrid));
            if (initialGrid.Address != Vector2Int.zero)
            {
                throw new ArgumentException("Initial grid address must be (0, 0).", nameof(initialGrid));
            }

            if (_initialPortalsPlaced) return;

            // All four neighbor addresses are marked as tried, even ones with no grid, so
            // PlaceOnOwn will not roll for them again later.
            Direction4[] directions = GetShuffledDirections();
            foreach (Direction4 direction in directions)
            {
                _addressPlacedTried.Add(initialGrid.Address + DirectionCalc.DIRECTION4_VECTOR2_INT[direction]);
            }

            ParentGrid[] adjacentGrids = directions.Select(initialGrid.TryGetNeighbor)
                .Where(grid => grid != null).ToArray();
            // Addresses are unique among the four neighbors, so ToDictionary cannot hit a
            // duplicate key here.
            Dictionary<Vector2Int, ParentGrid> gridsByAddress = adjacentGrids.ToDictionary(grid => grid.Address);
            Vector2Int[] placedPortalAddresses = adjacentGrids.Where(IsPortalPlacedOn)
                .Select(grid => grid.Address)
                .ToArray();
            // The policy receives the existing neighbors, those already holding a portal, and a
            // predicate that accepts only an empty address whose center cell is free.
            IReadOnlyList<Vector2Int> portalAddresses =
                InitialPortalSpawnPolicy.SelectPlacementAddresses(
                    adjacentGrids.Select(grid => grid.Address).ToArray(),
                    placedPortalAddresses,
                    address => !_iDsPlaced.ContainsKey(address)
                               && CanSpawnAtCenter(gridsByAddress[address]));

            foreach (Vector2Int address in portalAddresses)
            {
                ParentGrid grid = gridsByAddress[address];

                // A chosen address is mandatory, so a missing candidate is an error rather than a
                // skip.
                if (!_spawnSelector.TryTakeCandidateForType(
                        UniqueObjectSpawnType.Portal,
                        address,
                        out UniqueObjectSpawnCandidate portalCandidate))
                {
                    throw new InvalidOperationException($"Initial Portal candidate is unavailable: {address}");
                }

                bool placed;
                try
                {
                    placed = await TryPlaceCandidateAsync(portalCandidate, grid);
                }
                catch
                {
                    // A candidate taken from its provider is put back before the exception
                    // escapes, so a failed attempt does not use it up.
                    RestoreCandidate(portalCandidate);
                    throw;
                }

                if (!placed)
                {
                    RestoreCandidate(portalCandidate);
                    throw new InvalidOperationException($"Could not place the initial Portal: {address}");
                }

                RegisterPlacedUniqueObject(
                    portalCandidate.Type,
                    portalCandidate.ObjectID,
                    grid);
            }

            // The random pass covers neighbors in the shuffled order and stops once the capacity
            // is reached or a placement fails; addresses already filled by the portal pass are
            // skipped.
            int remainingRandomSpawnCapacity =
                InitialPortalSpawnPolicy.GetRemainingRandomSpawnCapacity(MaxPlaceCount);
            int randomSpawnedCount = 0;
            foreach (ParentGrid grid in adjacentGrids)
            {
                if (randomSpawnedCount >= remainingRandomSpawnCapacity)
                {
                    break;
                }

                if (_iDsPlaced.ContainsKey(grid.Address) || !CanSpawnAtCenter(grid) || !RollWillPlace())
                {
                    continue;
                }

                // Portals are excluded here because the pass above has already placed the portals
                // for the start area.
                if (!_spawnSelector.TryTakeCandidateExcludingType(
                        grid.Address,
                        UniqueObjectSpawnType.Portal,
                        out UniqueObjectSpawnCandidate candidate))
                {
                    continue;
                }

                bool placed;
                try
                {
                    placed = await TryPlaceCandidateAsync(candidate, grid);
                }
                catch
                {
                    RestoreCandidate(candidate);
                    throw;
                }

                if (!placed)
                {
                    RestoreCandidate(candidate);
                    // A failed placement ends the whole random pass instead of moving on to the
                    // next neighbor.
                    break;
                }

                RegisterPlacedUniqueObject(candidate.Type, candidate.ObjectID, grid);
                randomSpawnedCount++;
            }

            _initialPortalsPlaced = true;
        }
        
        /// <summary>
        /// Called with a grid the player has reached; tries each neighbor once in random order. A
        /// neighbor is skipped when it is missing, already tried, has a busy center, loses the
        /// chance roll, or has no candidate. With four directions and a cap of three, at most three
        /// objects appear per call.
        /// </summary>
        public async UniTask PlaceOnOwn(ParentGrid ownedGrid)
        {
            if (!_isInitialized) throw new InvalidOperationException("not initialized");

            var directions = GetShuffledDirections();
            int currentPlaceCount = 0;

            foreach (var dir in directions)
            {
                var grid = ownedGrid.TryGetNeighbor(dir);
                if (grid == null) continue;

                var address = grid.Address;
                // HashSet.Add returns false for an address seen before, so every neighbor gets
                // exactly one attempt for the whole run even if a later check below fails.
                if (!_addressPlacedTried.Add(address)) continue;
                if (!CanSpawnAtCenter(grid)) continue;
                if (!RollWillPlace()) continue;
                if (!_spawnSelector.TryTakeCandidate(address, out var candidate)) continue;

                bool placed;
                try
                {
                    placed = await TryPlaceCandidateAsync(candidate, grid);
                }
                catch
                {
                    RestoreCandidate(candidate);
                    throw;
                }

                if (!placed)
                {
                    RestoreCandidate(candidate);
                    // As in the initial pass, a failed placement stops this call; the address
                    // stays marked as tried.
                    break;
                }

                RegisterPlacedUniqueObject(candidate.Type, candidate.ObjectID, grid);
                currentPlaceCount++;

                if (currentPlaceCount >= MaxPlaceCount) break;
            }
        }

        /// <summary>
        /// Fills non-occupied center targets in one Parent Grid.
        /// </summary>
        public async UniTask<(int targetCount, int placedCount)> DebugFillParentGridAsync(
            Vector2Int parentGridAddress,
            DebugUniqueObjectFillKind fillKind,
            CancellationToken ct)
        {
            // The guard runs outside the try so that when it throws because another command is
            // running, the finally does not clear that command's flag.
            BeginDebugUniqueObjectCommand();
            try
            {
                if (!_isInitialized) throw new InvalidOperationException("not initialized");
                // The result is discarded; the call runs before ClearDebugUniqueObjectSession, so
                // anything it throws leaves the previous debug session in place.
                _ = DebugUniqueObjectFillKinds.GetSpawnType(fillKind);
                ClearDebugUniqueObjectSession();
                _lastDebugFillKind = fillKind;

                ParentGrid parentGrid = _gridManager.GetParentGrid(parentGridAddress);
                if (parentGrid?.ChildGrids == null)
                {
                    return (0, 0);
                }

                // Enabled before placing so the map object dictionary can hold several unique
                // objects of the same kind on one map.
                _gridManager.GetMapObjectDictionary().DebugEnableMultipleUniqueObjectCaches();

                var targets = GetDebugFillTargets(parentGrid);

                return await FillDebugTargetsAsync(fillKind, targets, ct);
            }
            catch
            {
                // On failure the partial session is destroyed so no half-filled grid stays behind,
                // then the exception is rethrown.
                ClearDebugUniqueObjectSession();
                throw;
            }
            finally
            {
                _debugUniqueObjectCommandRunning = false;
            }
        }

        /// <summary>
        /// Rebuilds the last debug fill on the same cells: the targets and fill kind are read
        /// before ClearDebugUniqueObjectSession empties the placement list, and each target is
        /// checked again after the old objects are removed.
        /// </summary>
        public async UniTask<(int targetCount, int placedCount)> DebugRecreateFilledUniqueObjectsAsync(CancellationToken ct)
        {
            BeginDebugUniqueObjectCommand();
            try
            {
                if (!_isInitialized) throw new InvalidOperationException("not initialized");
                if (!_lastDebugFillKind.HasValue) return (0, 0);

                ChildGrid[] recordedTargets = _debugUniqueObjectPlacements
                    .Select(placement => placement.ChildGrid)
                    .Where(childGrid => childGrid != null)
                    .Distinct()
                    .ToArray();
                DebugUniqueObjectFillKind fillKind = _lastDebugFillKind.Value;
                ClearDebugUniqueObjectSession();
                _gridManager.GetMapObjectDictionary().DebugEnableMultipleUniqueObjectCaches();
                ChildGrid[] targets = recordedTargets.Where(IsDebugFillTargetAvailable).ToArray();

                return await FillDebugTargetsAsync(fillKind, targets, ct);
            }
            catch
            {
                ClearDebugUniqueObjectSession();
                throw;
            }
            finally
            {
                _debugUniqueObjectCommandRunning = false;
            }
        }

        /// <summary>
        /// Places one candidate per available target, where candidate i goes to target i, and skips
        /// targets whose 3x3 area is no longer free. It then moves the rotation offset for this
        /// kind by the target count modulo the cycle length; for example offset 2, five targets and
        /// a cycle of 3 give (2 + 5) % 3 = 1 for the next fill.
        /// </summary>
        private async UniTask<(int targetCount, int placedCount)> FillDebugTargetsAsync(
            DebugUniqueObjectFillKind fillKind,
            IReadOnlyList<ChildGrid> targets,
            CancellationToken ct)
        {
            if (targets == null || targets.Count == 0)
            {
                return (0, 0);
            }

            int startOffset = _debugCandidateOffsets.GetValueOrDefault(fillKind);
            DebugCandidateSet candidateSet = await CreateDebugCandidateSetAsync(
                fillKind,
                targets.Count,
                startOffset,
                ct);
            // No candidates means nothing can be placed, so all targets are reported with zero
            // placed and the offset is left unchanged.
            if (candidateSet.Candidates.Count == 0)
            {
                return (targets.Count, 0);
            }

            var placedCount = 0;

            for (int index = 0; index < targets.Count; index++)
            {
                // Cancellation is checked before each placement; objects placed earlier are
                // already recorded and are destroyed by the caller's catch.
                ct.ThrowIfCancellationRequested();

                var childGrid = targets[index];
                if (!IsDebugFillTargetAvailable(childGrid))
                {
                    continue;
                }

                MapObject placed = await TryPlaceDebugCandidateAsync(
                    candidateSet.Candidates[index],
                    childGrid,
                    ct);
                if (placed != null)
                {
                    _debugUniqueObjectPlacements.Add(new DebugUniqueObjectPlacement(placed, childGrid));
                    placedCount++;
                }
            }

            _debugCandidateOffsets[fillKind] =
                (startOffset + targets.Count) % candidateSet.CycleLength;
            return (targets.Count, placedCount);
        }

        /// <summary>
        /// Portals need fresh instances for every target, so they get their own builder; other
        /// kinds reuse the same definitions, repeated across the targets from the stored offset,
        /// with the cycle length set to the number of distinct candidates.
        /// </summary>
        private async UniTask<DebugCandidateSet> CreateDebugCandidateSetAsync(
            DebugUniqueObjectFillKind fillKind,
            int targetCount,
            int startOffset,
            CancellationToken ct)
        {
            if (fillKind == DebugUniqueObjectFillKind.Portal)
            {
                return await CreateDebugPortalCandidateSetAsync(targetCount, startOffset, ct);
            }

            List<UniqueObjectSpawnCandidate> reusableCandidates = CreateReusableDebugCandidates(fillKind);
            return reusableCandidates.Count == 0
                ? DebugCandidateSet.Empty
                : new DebugCandidateSet(
                    DebugUniqueObjectFillPlanner.RepeatCandidates(
                        reusableCandidates,
                        targetCount,
                        startOffset),
                    reusableCandidates.Count);
        }

        /// <summary>
        /// Lists every candidate of one debug kind in a stable order (patron number, or ordinal ID)
        /// so the rotation offset always points at the same sequence. Safes use _activePatrons and
        /// skip IDs with no harvestable type; trade kinds apply the same filters as
        /// BuildTradeCandidates; telephones need an initialized master. Any other kind returns an
        /// empty list.
        /// </summary>
        private List<UniqueObjectSpawnCandidate> CreateReusableDebugCandidates(
            DebugUniqueObjectFillKind fillKind)
        {
            var candidates = new List<UniqueObjectSpawnCandidate>();
            UniqueObjectSpawnType spawnType =
                DebugUniqueObjectFillKinds.GetSpawnType(fillKind);
            if (fillKind == DebugUniqueObjectFillKind.Safe)
            {
                foreach (var patron in _activePatrons.OrderBy(patron => (int)patron))
                {
                    var objectID = Patrons.SAFE[patron];
                    HarvestableType harvestableType = UniqueObjectIDs.TryGetHarvestableType(objectID);
                    if (harvestableType == HarvestableType.Undefined)
                    {
                        continue;
                    }

                    candidates.Add(new UniqueObjectSpawnCandidate(
                        spawnType,
                        objectID,
                        Rarity.Common,
                        harvestableType));
                }

                return candidates;
            }

            if (DebugUniqueObjectFillKinds.TryGetTradeObjectType(fillKind, out TradeObjectType tradeObjectType))
            {
                var tradeRepository = TradeObjectMaster.GetRepository();
                foreach (var candidate in tradeRepository.Properties
                             .Where(definition => definition.TradeType == tradeObjectType)
                             .OrderBy(definition => definition.TradeID, StringComparer.Ordinal))
                {
                    if (!tradeRepository.HasReward(candidate.TradeID)
                        || !_activeTradePatrons.Contains(candidate.Patron)
                        || HasConsumedRecipeDemand(candidate, tradeRepository))
                    {
                        continue;
                    }

                    candidates.Add(new UniqueObjectSpawnCandidate(
                        spawnType,
                        candidate.TradeID,
                        candidate.Rarity,
                        candidate));
                }

                return candidates;
            }

            if (fillKind != DebugUniqueObjectFillKind.Telephone
                || !TelephoneMaster.IsInitialized)
            {
                return candidates;
            }

            foreach (var candidate in TelephoneMaster.GetRepository().Properties
                         .Where(definition => _activeTradePatrons.Contains(definition.Patron))
                         .OrderBy(definition => definition.ObjectID, StringComparer.Ordinal))
            {
                candidates.Add(new UniqueObjectSpawnCandidate(
                    spawnType,
                    candidate.ObjectID,
                    candidate.Rarity,
                    candidate));
            }

            return candidates;
        }

        /// <summary>
        /// Creates enough whole portal batches for the targets and queues each batch's portals by
        /// ID. With seven targets and three enabled IDs, (7 + 3 - 1) / 3 = 3 batches are built,
        /// giving three portals per ID. The repeated ID sequence then takes one queued portal per
        /// entry, and the cycle length is the number of enabled IDs.
        /// </summary>
        private async UniTask<DebugCandidateSet> CreateDebugPortalCandidateSetAsync(
            int targetCount,
            int startOffset,
            CancellationToken ct)
        {
            List<Patron> patrons = _activeTradePatrons.OrderBy(patron => (int)patron).ToList();
            string[] portalIDs = PortalInstanceCreator.Definitions
                .Where(definition => definition.IsEnabled && patrons.Contains(definition.Patron))
                .Select(definition => definition.PortalID)
                .ToArray();
            if (portalIDs.Length == 0)
            {
                return DebugCandidateSet.Empty;
            }

            var portalsByID = portalIDs.ToDictionary(
                portalID => portalID,
                _ => new Queue<QuestPortalObject>(),
                StringComparer.Ordinal);
            int batchCount = (targetCount + portalIDs.Length - 1) / portalIDs.Length;

            for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
            {
                ct.ThrowIfCancellationRequested();

                IReadOnlyDictionary<string, QuestPortalObject> createdBatch =
                    await CreateDebugPortalBatchAsync(patrons, ct);
                foreach (string portalID in portalIDs)
                {
                    if (!createdBatch.TryGetValue(portalID, out QuestPortalObject portal))
                    {
                        // Every enabled ID must appear in each batch, since the queues are sized
                        // on that assumption.
                        throw new InvalidOperationException($"Debug Portal was not created: {portalID}");
                    }

                    portalsByID[portalID].Enqueue(portal);
                }
            }

            IReadOnlyList<string> selectedPortalIDs =
                DebugUniqueObjectFillPlanner.RepeatCandidates(portalIDs, targetCount, startOffset);
            var candidates = new List<UniqueObjectSpawnCandidate>(selectedPortalIDs.Count);
            foreach (string portalID in selectedPortalIDs)
            {
                QuestPortalObject portal = portalsByID[portalID].Dequeue();
                candidates.Add(new UniqueObjectSpawnCandidate(
                    UniqueObjectSpawnType.Portal,
                    portalID,
                    portal.Rarity,
                    portal));
            }

            return new DebugCandidateSet(candidates, portalIDs.Length);
        }

        /// <summary>
        /// Builds one complete set of portals for the debug fill under a new GameObject with its
        /// own QuestManager, so their quests are not attached to the run's manager. Pivots are
        /// moved under that object so destroying it removes them together. The owner component is
        /// registered for ClearDebugUniqueObjectSession to release later.
        /// </summary>
        private async UniTask<IReadOnlyDictionary<string, QuestPortalObject>> CreateDebugPortalBatchAsync(
            List<Patron> patrons,
            CancellationToken ct)
        {
            var ownerObject = new GameObject("DebugPortalBatch");
            QuestManager ownerQuestManager = ownerObject.AddComponent<QuestManager>();
            Dictionary<string, QuestPortalObject> portals = null;
            bool hasLoadedPortalAssets = false;
            try
            {
                var creator = new PortalInstanceCreator();
                portals = await creator.CreateInstance(
                    patrons, _depositExecutors, _debugConveyorTransportManager, ct);
                // Set only after CreateInstance returns, so the addressable handles below are
                // released only when the creation call got that far.
                hasLoadedPortalAssets = true;
                foreach (QuestPortalObject portal in portals.Values)
                {
                    portal.pivot.transform.SetParent(ownerObject.transform, true);
                }

                var portalQuestMaster = new PortalQuestMaster();
                portalQuestMaster.AssignQuest(
                    ownerQuestManager,
                    portals,
                    patrons,
                    _debugDifficulty,
                    _debugBuffTagsRecorder);
                await InitializePortalPresentationsAsync(portals, ct);

                DebugPortalBatchOwner owner = ownerObject.AddComponent<DebugPortalBatchOwner>();
                owner.Initialize(portals.Values.ToArray());
                _debugPortalBatchOwners.Add(owner);
                return portals;
            }
            catch
            {
                // On failure the portals created so far are destroyed along with the owner object
                // before rethrowing, so a broken batch leaves nothing in the scene.
                ReleaseDebugPortals(portals?.Values);
                if (ownerObject)
                {
                    UnityEngine.Object.Destroy(ownerObject);
                }

                throw;
            }
            finally
            {
                if (hasLoadedPortalAssets)
                {
                    AddressableSystems.AddressablesLoader.Release("PortalPresentationCatalog");
                    AddressableSystems.AddressablesLoader.Release("QuestPortal");
                }
            }
        }

        /// <summary>
        /// Places one debug candidate on a specific child grid and returns the placed object, or
        /// null when placement fails or the placement data does not match the candidate type.
        /// </summary>
        private async UniTask<MapObject> TryPlaceDebugCandidateAsync(
            UniqueObjectSpawnCandidate candidate,
            ChildGrid target,
            CancellationToken ct)
        {
            switch (candidate.Type)
            {
                case UniqueObjectSpawnType.Portal when candidate.PlacementData
                    is QuestPortalObject portal:
                    return UniqueObjectPlacers.PlacePortalOnChildGrid(
                            target.ParentGrid,
                            _gridManager,
                            _mapObjectPlacer,
                            portal,
                            target)
                            ? portal
                            : null;

                case UniqueObjectSpawnType.Safe when candidate.PlacementData
                    is HarvestableType harvestableType:
                    return await PlaceDebugHarvestableAsync(harvestableType, target);

                case UniqueObjectSpawnType.TradePact:
                case UniqueObjectSpawnType.TradeRecipe:
                case UniqueObjectSpawnType.TradeFam:
                case UniqueObjectSpawnType.TradeTag:
                    var definition = candidate.PlacementData as TradeObjectPropertyDefinition;
                    return definition == null
                        ? null
                        : await PlaceDebugTradeObjectAsync(definition, target, ct);

                case UniqueObjectSpawnType.Telephone when candidate.PlacementData
                    is TelephonePropertyDefinition telephone:
                    return await PlaceDebugTelephoneObjectAsync(telephone, target, ct);

                default:
                    return null;
            }
        }

        private UniTask<MapObject> PlaceDebugHarvestableAsync(
            HarvestableType harvestableType,
            ChildGrid target)
        {
            return _mapObjectPlacer.PlaceHarvestableAsync(
                harvestableType,
                target.ParentGrid.GetObject().transform,
                target);
        }

        private UniTask<TradeObject> PlaceDebugTradeObjectAsync(
            TradeObjectPropertyDefinition definition,
            ChildGrid target,
            CancellationToken ct)
        {
            return _mapObjectPlacer.PlaceTradeObjectAsync(
                definition,
                target.ParentGrid.GetObject().transform,
                target,
                _demandProgressLedger,
                ct);
        }

        private UniTask<TelephoneObject> PlaceDebugTelephoneObjectAsync(
            TelephonePropertyDefinition definition,
            ChildGrid target,
            CancellationToken ct)
        {
            return _mapObjectPlacer.PlaceTelephoneObjectAsync(
                definition,
                target.ParentGrid.GetObject().transform,
                target,
                ct);
        }

        /// <summary>
        /// Collects the local coordinates of cells that are missing or occupied, passes them with
        /// the grid size to DebugUniqueObjectFillPlanner, and turns the coordinates it selects back
        /// into child grids.
        /// </summary>
        private ChildGrid[] GetDebugFillTargets(ParentGrid parentGrid)
        {
            ChildGrid[,] childGrids = parentGrid.ChildGrids;
            var emptyTargets = new List<Vector2Int>();
            for (int x = 0; x < childGrids.GetLength(0); x++)
            {
                for (int y = 0; y < childGrids.GetLength(1); y++)
                {
                    ChildGrid childGrid = childGrids[x, y];
                    if (childGrid == null || childGrid.IsOccupied)
                    {
                        emptyTargets.Add(new Vector2Int(x, y));
                    }
                }
            }

            return DebugUniqueObjectFillPlanner
                .SelectTargets(childGrids.GetLength(0), childGrids.GetLength(1), emptyTargets)
                .Select(parentGrid.GetChildGrid)
                .ToArray();
        }

        /// <summary>
        /// A target qualifies only when it is an interior cell and all nine cells of the 3x3 block
        /// centered on it exist and are unoccupied. On a 5x5 grid that leaves centers with x and y
        /// from 1 to 3; a cell on the border could not fit the block.
        /// </summary>
        private static bool IsDebugFillTargetAvailable(ChildGrid center)
        {
            if (center?.ParentGrid?.ChildGrids == null)
            {
                return false;
            }

            ChildGrid[,] childGrids = center.ParentGrid.ChildGrids;
            Vector2Int address = center.LocalAddress;
            if (address.x <= 0
                || address.y <= 0
                || address.x >= childGrids.GetLength(0) - 1
                || address.y >= childGrids.GetLength(1) - 1)
            {
                return false;
            }

            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    ChildGrid childGrid = childGrids[address.x + x, address.y + y];
                    if (childGrid == null || childGrid.IsOccupied)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Throws in builds without debug commands or while another debug command is running;
        /// otherwise claims the running flag, which the caller's finally clears.
        /// </summary>
        private void BeginDebugUniqueObjectCommand()
        {
            if (!BuildDefinition.IsDebugCommandEnabled())
            {
                throw new InvalidOperationException("Debug commands are disabled in this build.");
            }

            if (_debugUniqueObjectCommandRunning)
            {
                throw new InvalidOperationException(
                    "Another Debug UniqueObject command is already running.");
            }

            _debugUniqueObjectCommandRunning = true;
        }

        /// <summary>
        /// Destroys every object placed in the current debug session that is not already released,
        /// then releases and destroys every portal batch owner, and empties both lists so the next
        /// fill starts clean.
        /// </summary>
        private void ClearDebugUniqueObjectSession()
        {
            foreach (DebugUniqueObjectPlacement placement in _debugUniqueObjectPlacements)
            {
                MapObject mapObject = placement.MapObject;
                if (mapObject != null && !mapObject.IsReleased)
                {
                    placement.MapObject.DestroyPivot();
                }
            }

            _debugUniqueObjectPlacements.Clear();

            foreach (DebugPortalBatchOwner owner in _debugPortalBatchOwners)
            {
                if (owner)
                {
                    owner.Release();
                    UnityEngine.Object.Destroy(owner.gameObject);
                }
            }

            _debugPortalBatchOwners.Clear();
        }

        /// <summary>
        /// Destroys the pivot of each portal that exists and is not yet released; a null sequence
        /// does nothing.
        /// </summary>
        private static void ReleaseDebugPortals(IEnumerable<QuestPortalObject> portals)
        {
            if (portals == null)
            {
                return;
            }

            foreach (QuestPortalObject portal in portals)
            {
                if (portal != null && !portal.IsReleased)
                {
                    portal.OnPivotDestruction();
                    if (portal.pivot)
                    {
                        UnityEngine.Object.Destroy(portal.pivot);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the spawn chance for the current total of placements and rolls against it. At
        /// or below 0 the roll always fails and at or above 100 it always succeeds without drawing
        /// a number; 25, for example, succeeds when Random.value is below 0.25.
        /// </summary>
        private bool RollWillPlace()
        {
            float chancePercent = UniqueObjectSpawnTableMaster.GetSpawnChancePercent(_spawnedCount);
            if (chancePercent <= 0f) return false;
            if (chancePercent >= 100f) return true;

            // chancePercent: 0--100
            return UnityEngine.Random.value < (chancePercent / 100f);
        }

        
        /// <summary>
        /// Places a candidate on the center of a parent grid according to its type and reports
        /// success. Placement data of the wrong type, or an unknown type, gives false, which
        /// callers treat as a failed placement.
        /// </summary>
        private async UniTask<bool> TryPlaceCandidateAsync(UniqueObjectSpawnCandidate candidate, ParentGrid grid)
        {
            switch (candidate.Type)
            {
                case UniqueObjectSpawnType.Portal when candidate.PlacementData is QuestPortalObject portal:
                    return UniqueObjectPlacers.PlacePortalOnCenter(grid, _gridManager, _mapObjectPlacer, portal);

                case UniqueObjectSpawnType.Safe when candidate.PlacementData is HarvestableType type:
                    return await UniqueObjectPlacers.PlaceHarvestableOnCenterAsync(
                        grid, _gridManager, _mapObjectPlacer, type);

                case UniqueObjectSpawnType.TradePact:
                case UniqueObjectSpawnType.TradeRecipe:
                case UniqueObjectSpawnType.TradeFam:
                case UniqueObjectSpawnType.TradeTag:
                    var definition = candidate.PlacementData as TradeObjectPropertyDefinition;
                    return definition != null &&
                           await UniqueObjectPlacers.PlaceTradeObjectOnCenterAsync(
                               grid, _gridManager, _mapObjectPlacer, definition, _demandProgressLedger);

                case UniqueObjectSpawnType.Telephone when candidate.PlacementData is TelephonePropertyDefinition telephone:
                    return await UniqueObjectPlacers.PlaceTelephoneObjectOnCenterAsync(
                        grid,
                        _gridManager,
                        _mapObjectPlacer,
                        telephone);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Rebuilds every provider and both reverse indexes from scratch. One provider is made per
        /// spawn type definition, and AddCandidate drops any candidate whose type has none. Portals
        /// come from _portals, safes from the caller's patrons, and trade and telephone objects
        /// from their masters.
        /// </summary>
        private void BuildCandidateProviders(IReadOnlyCollection<Patron> patrons)
        {
            _candidateProviders.Clear();
            _tradeRecipeCandidatesByDemandRecipeID.Clear();
            _tradeRecipeCandidatesByRewardRecipeID.Clear();

            foreach (var definition in UniqueObjectSpawnTypeTableMaster.GetRepository().Definitions)
            {
                _candidateProviders.Add(
                    definition.Type,
                    new UniqueObjectSpawnCandidateProvider(definition.Type));
            }

            foreach (var (portalId, portal) in _portals)
            {
                AddCandidate(new UniqueObjectSpawnCandidate(
                    UniqueObjectSpawnType.Portal,
                    portalId,
                    portal.Rarity,
                    portal));
            }

            foreach (var patron in patrons)
            {
                var objectID = Patrons.SAFE[patron];
                HarvestableType harvestableType = UniqueObjectIDs.TryGetHarvestableType(objectID);
                if (harvestableType == HarvestableType.Undefined)
                {
                    continue;
                }

                AddCandidate(new UniqueObjectSpawnCandidate(
                    UniqueObjectSpawnType.Safe,
                    objectID,
                    Rarity.Common,
                    harvestableType));
            }

            BuildTradeCandidates();
            BuildTelephoneCandidates();
        }

        /// <summary>
        /// Offers a trade object only when its trade type maps to a spawn type, it has a reward,
        /// its patron is in the active trade set, and, for recipes, none of its demanded recipes
        /// has been consumed. For TradeRecipe candidates it also fills the demand and reward
        /// reverse indexes.
        /// </summary>
        private void BuildTradeCandidates()
        {
            var repository = TradeObjectMaster.GetRepository();
            foreach (TradeObjectPropertyDefinition definition in repository.Properties)
            {
                if (!TryGetUniqueObjectSpawnType(definition.TradeType, out UniqueObjectSpawnType spawnType))
                {
                    continue;
                }

                if (!repository.HasReward(definition.TradeID))
                {
                    continue;
                }

                if (!_activeTradePatrons.Contains(definition.Patron))
                {
                    continue;
                }

                if (HasConsumedRecipeDemand(definition, repository))
                {
                    continue;
                }

                var candidate = new UniqueObjectSpawnCandidate(
                    spawnType,
                    definition.TradeID,
                    definition.Rarity,
                    definition);
                AddCandidate(candidate);

                if (definition.TradeType != TradeObjectType.TradeRecipe)
                {
                    continue;
                }

                foreach (TradeRecipeDemandDefinition demand in repository.GetDemands(definition.TradeID).OfType<TradeRecipeDemandDefinition>())
                {
                    AddReverseIndex(_tradeRecipeCandidatesByDemandRecipeID, demand.RecipeID, candidate);
                }

                if (repository.TryGetRecipeReward(definition.TradeID, out TradeRecipeRewardDefinition rewardDefinition))
                {
                    AddReverseIndex(_tradeRecipeCandidatesByRewardRecipeID, rewardDefinition.RecipeID, candidate);
                }
            }
        }

        /// <summary>
        /// Adds a candidate for each telephone whose patron is in the active trade set; nothing is
        /// added if the telephone master is not initialized.
        /// </summary>
        private void BuildTelephoneCandidates()
        {
            if (!TelephoneMaster.IsInitialized)
            {
                return;
            }

            foreach (TelephonePropertyDefinition definition in TelephoneMaster.GetRepository().Properties)
            {
                if (!_activeTradePatrons.Contains(definition.Patron))
                {
                    continue;
                }

                AddCandidate(new UniqueObjectSpawnCandidate(
                    UniqueObjectSpawnType.Telephone,
                    definition.ObjectID,
                    definition.Rarity,
                    definition));
            }
        }

        private void AddCandidate(UniqueObjectSpawnCandidate candidate)
        {
            if (_candidateProviders.TryGetValue(candidate.Type, out var provider))
            {
                provider.Add(candidate);
            }
        }

        /// <summary>
        /// Appends the candidate to the list for the recipe ID, creating the list on first use;
        /// blank IDs are ignored. One candidate may appear under several demand IDs.
        /// </summary>
        private static void AddReverseIndex(
            IDictionary<string, List<UniqueObjectSpawnCandidate>> index,
            string recipeID,
            UniqueObjectSpawnCandidate candidate)
        {
            if (string.IsNullOrWhiteSpace(recipeID))
            {
                return;
            }

            if (!index.TryGetValue(recipeID, out List<UniqueObjectSpawnCandidate> candidates))
            {
                candidates = new List<UniqueObjectSpawnCandidate>();
                index.Add(recipeID, candidates);
            }

            candidates.Add(candidate);
        }

        private void RemoveTradeRecipeCandidatesByDemandRecipeID(string recipeID)
        {
            RemoveTradeRecipeCandidates(_tradeRecipeCandidatesByDemandRecipeID, recipeID);
        }

        private void RemoveTradeRecipeCandidatesByRewardRecipeID(string recipeID)
        {
            RemoveTradeRecipeCandidates(_tradeRecipeCandidatesByRewardRecipeID, recipeID);
        }

        /// <summary>
        /// Removes from the TradeRecipe provider every candidate listed under the recipe ID; a
        /// blank ID, an unknown ID or a missing provider makes it do nothing. The index entry
        /// itself is kept.
        /// </summary>
        private void RemoveTradeRecipeCandidates(
            IReadOnlyDictionary<string, List<UniqueObjectSpawnCandidate>> index,
            string recipeID)
        {
            if (string.IsNullOrWhiteSpace(recipeID)
                || !index.TryGetValue(recipeID, out List<UniqueObjectSpawnCandidate> candidates)
                || !_candidateProviders.TryGetValue(UniqueObjectSpawnType.TradeRecipe, out var provider))
            {
                return;
            }

            foreach (UniqueObjectSpawnCandidate candidate in candidates)
            {
                provider.Remove(candidate.ObjectID);
            }
        }

        /// <summary>
        /// Puts a taken candidate back into its provider after a failed or aborted placement so it
        /// can be chosen later.
        /// </summary>
        private void RestoreCandidate(UniqueObjectSpawnCandidate candidate)
        {
            if (_candidateProviders.TryGetValue(candidate.Type, out var provider))
            {
                provider.Restore(candidate);
            }
        }

        /// <summary>
        /// Fisher-Yates shuffle of a copy of the four directions. The integer Random.Range excludes
        /// its upper bound, so Range(0, i + 1) picks j from 0 to i and lets an element stay in
        /// place.
        /// </summary>
        private Direction4[] GetShuffledDirections()
        {
            var directions = _directions.ToArray();
            for (int i = directions.Length - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (directions[i], directions[j]) = (directions[j], directions[i]);
            }

            return directions;
        }

        /// <summary>
        /// True only when the ID recorded at the address is one of this run's portal IDs.
        /// </summary>
        private bool IsPortalPlacedOn(ParentGrid grid)
        {
            return _iDsPlaced.TryGetValue(grid.Address, out var id) && _portals.ContainsKey(id);
        }

        /// <summary>
        /// Selector filter: a type may be chosen while it is under its spawn limit and included in
        /// the build.
        /// </summary>
        private bool CanChooseType(UniqueObjectSpawnTypeDefinition definition)
        {
            return CanSpawnMore(definition) && IsTypeIncludedInBuild(definition.Type);
        }

        /// <summary>
        /// Unlimited types always pass; otherwise, with a SpawnLimit of 2, a type placed twice is
        /// refused.
        /// </summary>
        private bool CanSpawnMore(UniqueObjectSpawnTypeDefinition definition)
        {
            if (definition.IsUnlimited)
            {
                return true;
            }

            return _placedCountByType.GetValueOrDefault(definition.Type) < definition.SpawnLimit;
        }

        private static bool IsTypeIncludedInBuild(UniqueObjectSpawnType spawnType)
        {
            // Every arm, including the default, yields true, so CanChooseType as shown depends
            // only on CanSpawnMore.
            return spawnType switch
            {
                UniqueObjectSpawnType.TradePact => true,
                UniqueObjectSpawnType.TradeRecipe => true,
                UniqueObjectSpawnType.TradeFam => true,
                UniqueObjectSpawnType.TradeTag => true,
                UniqueObjectSpawnType.Telephone => true,
                _ => true
            };
        }

        /// <summary>
        /// Portals and safes are always available, the trade and telephone types each depend on
        /// their perk feature flag, and any other type is refused.
        /// </summary>
        private static bool IsTypeFeatureUnlocked(UniqueObjectSpawnTypeDefinition definition)
        {
            return definition.Type switch
            {
                UniqueObjectSpawnType.Portal => true,
                UniqueObjectSpawnType.Safe => true,
                UniqueObjectSpawnType.TradePact => Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockTradePact"),
                UniqueObjectSpawnType.TradeRecipe => Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockTradeRecipe"),
                UniqueObjectSpawnType.TradeFam => Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockTradeFam"),
                UniqueObjectSpawnType.TradeTag => Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockTradeTag"),
                UniqueObjectSpawnType.Telephone => Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockTelephone"),
                _ => false
            };
        }

        /// <summary>
        /// The center cell must exist, belong to this parent grid and be free before anything is
        /// placed there.
        /// </summary>
        private bool CanSpawnAtCenter(ParentGrid grid)
        {
            var childGrid = UniqueObjectPlacers.CalcGridCenter(_gridManager, grid);
            return childGrid != null && childGrid.ParentGrid == grid && !childGrid.IsOccupied;
        }

        private void IncrementPlacedCount(UniqueObjectSpawnType spawnType)
        {
            _placedCountByType[spawnType] =
                _placedCountByType.GetValueOrDefault(spawnType) + 1;
        }

        /// <summary>
        /// One debug placement: the object to destroy when the session is cleared and the cell to
        /// reuse when it is recreated.
        /// </summary>
        private readonly struct DebugUniqueObjectPlacement
        {
            public DebugUniqueObjectPlacement(
                MapObject mapObject,
                ChildGrid childGrid)
            {
                MapObject = mapObject;
                ChildGrid = childGrid;
            }

            public MapObject MapObject { get; }
            public ChildGrid ChildGrid { get; }
        }

        /// <summary>
        /// Candidates for one debug fill and the length of the rotation they come from.
        /// </summary>
        private sealed class DebugCandidateSet
        {
            public static readonly DebugCandidateSet Empty = new(
                Array.Empty<UniqueObjectSpawnCandidate>(),
                1);

            public DebugCandidateSet(
                IReadOnlyList<UniqueObjectSpawnCandidate> candidates,
                int cycleLength)
            {
                Candidates = candidates
                    ?? throw new ArgumentNullException(nameof(candidates));
                // The cycle length is clamped to at least 1 so the modulo in FillDebugTargetsAsync
                // never divides by zero, including for Empty.
                CycleLength = Math.Max(1, cycleLength);
            }

            public IReadOnlyList<UniqueObjectSpawnCandidate> Candidates { get; }
            public int CycleLength { get; }
        }

        /// <summary>
        /// True only for a trade recipe with at least one demanded recipe already consumed in this
        /// game; without a GameStateManager nothing counts as consumed.
        /// </summary>
        private static bool HasConsumedRecipeDemand(
            TradeObjectPropertyDefinition candidate,
            TradeObjectMasterRepository repository)
        {
            if (candidate.TradeType != TradeObjectType.TradeRecipe)
            {
                return false;
            }

            var gameState = GameStateManager.Instance;
            if (!gameState)
            {
                return false;
            }

            return repository.GetDemands(candidate.TradeID)
                .OfType<TradeRecipeDemandDefinition>()
                .Any(demand => gameState.HasConsumedDemandRecipe(demand.RecipeID));
        }

        /// <summary>
        /// Maps the four trade object types to their spawn types; any other value gives None and
        /// false, and BuildTradeCandidates skips that definition.
        /// </summary>
        private static bool TryGetUniqueObjectSpawnType(TradeObjectType tradeType, out UniqueObjectSpawnType spawnType)
        {
            switch (tradeType)
            {
                case TradeObjectType.TradePact:
                    spawnType = UniqueObjectSpawnType.TradePact;
                    return true;
                case TradeObjectType.TradeRecipe:
                    spawnType = UniqueObjectSpawnType.TradeRecipe;
                    return true;
                case TradeObjectType.TradeFam:
                    spawnType = UniqueObjectSpawnType.TradeFam;
                    return true;
                case TradeObjectType.TradeTag:
                    spawnType = UniqueObjectSpawnType.TradeTag;
                    return true;
                default:
                    spawnType = UniqueObjectSpawnType.None;
                    return false;
            }
        }

        private static void RegisterTradeObjectRarities()
        {
            if (!TradeObjectMaster.IsInitialized)
            {
                return;
            }

            foreach (TradeObjectPropertyDefinition definition in TradeObjectMaster.GetRepository().Properties)
            {
                UniqueObjectRarities.SetRarity(definition.TradeID, definition.Rarity);
            }
        }

        private static void RegisterTelephoneObjectRarities()
        {
            if (!TelephoneMaster.IsInitialized)
            {
                return;
            }

            foreach (TelephonePropertyDefinition definition in TelephoneMaster.GetRepository().Properties)
            {
                UniqueObjectRarities.SetRarity(definition.ObjectID, definition.Rarity);
            }
        }
    }
}
