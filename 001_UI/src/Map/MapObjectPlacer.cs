/*
 * Creates map objects (harvestable resources, Fam objects, trade and telephone objects, portals)
 * and puts them on child grid cells. Every placement path funnels through SetAddress, which
 * refuses an occupied cell, moves the object onto the cell and records it in the shared
 * MapObjectDictionary, and then through OnPlace, which activates the object and publishes it on
 * OnMapObjectPlaced. InitializeAsync loads assets, the unique object data and the preview manager,
 * and should finish before placements begin. Pivot GameObjects are rented from a pool before
 * creation and handed back or discarded when a placement cannot complete. Placement commands can
 * also be queued and run later through FlushAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using R3;
using R3.Triggers;
using Map.Directions;
using Map.Effect;
using Map.FieldItem;
using Map.GridManagerHelpers;
using Map.MapObjects.Mono;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass.FamObjects.Factories;
using Map.MapObjects.PureClass.UniqueObjects;
using Map.PlacerHelpers;
using Utility;
using Pact.Pacts.WandPacts;
using EditorExtensions;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Fams.Summon;
using Fams.Summon.UnSummon;
using GameState;
using Harvestable;
using Map.MapObjects.Mono.Fam;
using UI.Cursor.Preview;
using UI.SelectableWindow.Managers;
using AddressableSystems;
using Animator.Spine;
using GameRule.SpecialMission;
using Items;
using Items.Inventory;
using Spine.Unity;
using BaseSystem;

namespace Map
{
    /// <summary>
    /// MapObjectの生成と配置を完全に担当
    /// </summary>
    public class MapObjectPlacer
    {
        public MapObject GetCreatedObject(HarvestableType t) => _harvestableRegistry.GetCreatedObject(t);

        /// <summary>
        /// Exposed instance built from this placer; the harvestable factory registry gets a
        /// separate converter built the same way in the constructor.
        /// </summary>
        public HarvestableConverter ConverterWandSkill { get; private set; }

        public TransporterSummonProcessor TransporterSummonProcessor { get; private set; }

        /// <summary>
        /// Pool of pivot GameObjects keyed by prefab address, shared by harvestable and Fam
        /// placement; it is cleared when the grid manager is destroyed.
        /// </summary>
        private readonly MapObjectPivotPool _mapObjectPivotPool = new();
        
        private readonly MapObjectLoader _mapObjectLoader;
        private readonly PlacementPlanner _placementPlanner;
        
        private readonly GridManager _gridManager;
        /// <summary>
        /// Checked before and after the async pivot rent in Fam placement, so a Fam is only
        /// completed while this returns true.
        /// </summary>
        private readonly Func<bool> _isPlacementSessionActive;
        private readonly MapObjectDictionary _mapObjectDictionary;
        private readonly HarvestableFactoryRegistry _harvestableRegistry;
        private readonly ObjectPlacementQueue _queue;
        private readonly InventoryUIManager _inventoryUIManager;
        private readonly PutPreviewManager _putPreviewManager;
        TradeObjectInstanceCreator _tradeObjectInstanceCreator;
        TelephoneObjectInstanceCreator _telephoneObjectInstanceCreator;

        /// <summary>
        /// Prefab lookup by harvestable type; this class never assigns or reads it.
        /// </summary>
        Dictionary<HarvestableType, GameObject> _harvestablePrefabs;

        /// <summary>
        /// A single PutDirection instance, shared with the preview manager, so the preview and Fam
        /// placement read the same current direction.
        /// </summary>
        PutDirection _putDirection;
        public PutDirection PutDirection => _putDirection;
        public UniqueObjectPlacers UniqueObjectPlacers { get; }
        
        /// <summary>
        /// The conveyor manager is taken from the grid manager before anything that needs it is
        /// built, because the harvestable registry, the Fam creator registration and the
        /// transporter processor all receive it here.
        /// </summary>
        public MapObjectPlacer(
            GridManager gridManager,
            MapObjectDictionary mapObjectDictionary,
            PutPreviewManager previewManager,
            InventoryUIManager invUIManager,
            CarryingRangeMono transporterExitRangeView,
            Func<bool> isPlacementSessionActive)
        {
            _gridManager = gridManager;
            // Fails early on a null delegate so the placement-session check never has to handle a
            // missing callback at run time.
            _isPlacementSessionActive = isPlacementSessionActive
                                        ?? throw new ArgumentNullException(nameof(isPlacementSessionActive));
            _conveyorTransportManager = gridManager.ConveyorTransportManager;
            _putDirection = new();

            // Unity's overloaded bool check, so a destroyed preview manager is rejected as well as
            // a null one.
            if (!previewManager)
                throw new NullReferenceException("Put Preview Manager not found");
            _putPreviewManager = previewManager; 
            previewManager.SetPutDirection(_putDirection);
            
            UniqueObjectPlacers = new(gridManager, this);

            _mapObjectLoader = new();
            _placementPlanner = new();
            
            ConverterWandSkill = new(this);
            
            var converterWandSkill = new HarvestableConverter(this);
            _harvestableRegistry = new HarvestableFactoryRegistry(converterWandSkill, _conveyorTransportManager);
            FamFactoryInitializer.RegisterFamCreators(_conveyorTransportManager, gridManager.FamWorkScheduler);
            
            _mapObjectDictionary = mapObjectDictionary;
            
            _inventoryUIManager = invUIManager;


            // The queue receives this placer and the unique object placers, so queued commands run
            // through the same placement paths as direct calls.
            _queue = new ObjectPlacementQueue(gridManager, UniqueObjectPlacers, this, invUIManager);
            
            var inventory = InventoryManager.playerInventory;
            TransporterSummonProcessor = new TransporterSummonProcessor(inventory, _conveyorTransportManager, mapObjectDictionary, transporterExitRangeView);
            // Each of the three subscriptions runs once the grid manager's GameObject is
            // destroyed, tying the processor's disposal and both pool clears to the map's
            // lifetime.
            gridManager.OnDestroyAsObservable().Subscribe(_ => TransporterSummonProcessor.Dispose());
            gridManager.OnDestroyAsObservable().Subscribe(_ => _mapObjectPivotPool.Clear());
            gridManager.OnDestroyAsObservable().Subscribe(_ => LineRenderSystem.ClearPool());
        }
        
        /// <summary>
        /// MapObjectPlacerを初期化し、必要なアセットとデータを非同期でロードする
        /// </summary>
        public async UniTask InitializeAsync(CancellationToken ct, GameMode gameMode)
        {
            // Cancellation is checked before any loading starts. The three loads are awaited one
            // after another in a fixed order.
            ct.ThrowIfCancellationRequested();
            await _mapObjectLoader.InitializeAsync(ct);
            await UniqueObjectPlacers.Init.LoadObjectsAsync(gameMode, ct);
            await _putPreviewManager.InitializeAsync(ct);
        }
        
        /// <summary>
        /// 配置処理をキューに入れ、順番に実行するためのキュー
        /// </summary>
        public void Enqueue(IPlacementCommand command) => _queue.Enqueue(command);
        

        /// <summary>
        /// Delegates to the placement planner, which keeps the chosen child grids for later random
        /// selection.
        /// </summary>
        public void PrepareInitialRandomPlacements(ParentGrid parentGrid, int totalCount, GameMode gameMode)
            => _placementPlanner.PrepareRandomChildGrids(parentGrid, totalCount, gameMode);
        
        /// <summary>
        /// Runs the commands that Enqueue collected, in the order the queue gives them.
        /// </summary>
        public async UniTask FlushAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await _queue.FlushAsync(ct);
        }
        
        /// <summary>
        /// ParentGridに対して初期オブジェクトリストを元に資源（Harvestable）を配置する
        /// </summary>
        public async UniTask PlaceOnCreateGridAsync(
            ParentGrid parentGrid,
            Dictionary<HarvestableType, int> harvestableInfo,
            GameMode gameMode,
            CancellationToken ct,
            bool yieldBetweenPlacements = false)
        {
            // Candidates are decided up front from the per-type counts, so the loop only places
            // objects and never chooses cells itself.
            ct.ThrowIfCancellationRequested();
            // まずはランダムで配置候補（グリッドと資源タイプのペア）を特定
            var placementCandidates = _placementPlanner.DetermineInitialPlacements(parentGrid, harvestableInfo, gameMode);
        
            // 候補リストをもとに資源を配置
            foreach (var (grid, type) in placementCandidates)
            {
                ct.ThrowIfCancellationRequested();
                // Each resource is parented to the parent grid's GameObject. A null result (an
                // occupied cell) is ignored here, so fewer objects than requested can appear.
                await PlaceHarvestableAsync(type, parentGrid.GetObject().transform, grid);
                
                // Waiting one Update frame per object spreads a large grid's spawning across
                // frames; the token also cancels that wait.
                if (yieldBetweenPlacements)
                    await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }
        }

        public async UniTask PlaceFixedObjectsAsync(
            ParentGrid parentGrid,
            IReadOnlyList<SpecialMissionFixedObjectDefinition> fixedObjects,
            GameMode gameMode,
            CancellationToken ct,
            bool yieldBetweenPlacements = false)
        {
            ct.ThrowIfCancellationRequested();
            // A null or empty list places nothing and returns.
            if (fixedObjects is not { Count: > 0 }) return;

            foreach (var fixedObject in fixedObjects)
            {
                ct.ThrowIfCancellationRequested();
                var targetGrids = SelectFixedObjectTargetGrids(parentGrid, fixedObject, gameMode);
                // A definition is all or nothing at selection time: with SpawnCount 3 and only 2
                // grids selected, it throws before placing any of them. Earlier definitions stay
                // placed.
                if (targetGrids.Count != fixedObject.SpawnCount)
                    throw new InvalidOperationException(
                        $"SpecialMission fixed object target count mismatch: {fixedObject.MissionType} {fixedObject.ObjectKind} {fixedObject.ObjectID} {parentGrid.Address}");

                foreach (var targetGrid in targetGrids)
                {
                    ct.ThrowIfCancellationRequested();
                    await PlaceFixedObjectOnceAsync(parentGrid, fixedObject, targetGrid);
                    if (yieldBetweenPlacements)
                        await UniTask.Yield(PlayerLoopTiming.Update, ct);
                }
            }
        }

        /// <summary>
        /// Random picks SpawnCount cells through the planner. Center only accepts SpawnCount 1 and
        /// returns the parent grid's center cell. Any other place point type throws.
        /// </summary>
        private List<ChildGrid> SelectFixedObjectTargetGrids(
            ParentGrid parentGrid,
            SpecialMissionFixedObjectDefinition fixedObject,
            GameMode gameMode)
        {
            return fixedObject.PlacePointType switch
            {
                SpecialMissionPlacePointType.Random
                    => _placementPlanner.SelectRandomChildGrids(parentGrid, fixedObject.SpawnCount, gameMode),
                SpecialMissionPlacePointType.Center
                    => fixedObject.SpawnCount switch
                    {
                        1 => new List<ChildGrid> { UniqueObjectPlacers.CalcGridCenter(_gridManager, parentGrid) },
                        _ => throw new InvalidOperationException(
                            $"SpecialMission fixed object Center SpawnCount must be 1: {fixedObject.MissionType} {fixedObject.ObjectID}")
                    },
                _ => throw new ArgumentOutOfRangeException(nameof(fixedObject.PlacePointType), fixedObject.PlacePointType, null)
            };
        }

        private async UniTask PlaceFixedObjectOnceAsync(
            ParentGrid parentGrid,
            SpecialMissionFixedObjectDefinition fixedObject,
            ChildGrid targetGrid)
        {
            // A null target grid throws instead of being skipped, so a bad selection cannot
            // silently drop a required object.
            if (targetGrid is null)
                throw new InvalidOperationException(
                    $"SpecialMission fixed object target grid is null: {fixedObject.MissionType} {fixedObject.ObjectID}");

            // Each kind is reduced to a bool that says whether placement succeeded. For a
            // harvestable that means a non-null instance, so an occupied cell ends up as false.
            var placed = fixedObject.ObjectKind switch
            {
                SpecialMissionFixedObjectKind.Harvestable
                    => await PlaceHarvestableAsync(
                        fixedObject.HarvestableType,
                        parentGrid.GetObject().transform,
                        targetGrid) is not null,
                SpecialMissionFixedObjectKind.UniqueObject
                    => await PlaceFixedUniqueObjectAsync(parentGrid, fixedObject, targetGrid),
                SpecialMissionFixedObjectKind.Fam
                    => await PlaceFixedFamAsync(parentGrid, fixedObject, targetGrid),
                _ => throw new ArgumentOutOfRangeException(nameof(fixedObject.ObjectKind), fixedObject.ObjectKind, null)
            };

            // Fixed mission objects are mandatory, so any failed placement throws with the
            // mission, kind, ID and grid address.
            if (!placed)
                throw new InvalidOperationException(
                    $"SpecialMission fixed object placement failed: {fixedObject.MissionType} {fixedObject.ObjectKind} {fixedObject.ObjectID} {parentGrid.Address}");
        }

        private async UniTask<bool> PlaceFixedUniqueObjectAsync(
            ParentGrid parentGrid,
            SpecialMissionFixedObjectDefinition fixedObject,
            ChildGrid targetGrid)
        {
            // An ID that maps to a harvestable type is placed as a harvestable and then registered
            // as a Safe unique object for this parent grid. Any other ID is force-placed as a
            // portal.
            var harvestableType = UniqueObjectIDs.TryGetHarvestableType(fixedObject.ObjectID);
            if (harvestableType != HarvestableType.Undefined)
            {
                var harvestable = await PlaceHarvestableAsync(
                    harvestableType,
                    parentGrid.GetObject().transform,
                    targetGrid);
                // Registration happens only after a successful placement, so a blocked cell leaves
                // no unique object record.
                if (harvestable is not null)
                    UniqueObjectPlacers.OnGame.RegisterPlacedUniqueObject(
                        UniqueObjectSpawnType.Safe,
                        fixedObject.ObjectID,
                        parentGrid);
                return harvestable is not null;
            }

            return UniqueObjectPlacers.OnGame.ForcePlacePortalByID(
                fixedObject.ObjectID,
                parentGrid,
                targetGrid);
        }

        private async UniTask<bool> PlaceFixedFamAsync(
            ParentGrid parentGrid,
            SpecialMissionFixedObjectDefinition fixedObject,
            ChildGrid targetGrid)
        {
            // Fixed Fams take their prefab address from the boot-time parameters, so a missing
            // master or an unknown type throws rather than returning false.
            if (FamMaster.Instance == null)
                throw new InvalidOperationException("FamMaster is not initialized.");
            if (!FamMaster.Instance.ParamsOnBoot.TryGetValue(fixedObject.FamType, out var famParams))
                throw new InvalidOperationException($"Fam params are not found: {fixedObject.FamType}");

            // Random.Range with int bounds excludes the upper bound, so the cast yields one of the
            // first four Direction4 values. It is passed explicitly so the put direction is not
            // used.
            var randomDirection = (Direction4)UnityEngine.Random.Range(0, 4);
            var placedFam = await PlaceFamsAsync(
                fixedObject.FamType,
                famParams.PrefabAddress,
                parentGrid.GetObject().transform,
                targetGrid,
                _inventoryUIManager,
                randomDirection);
            return placedFam is not null;
        }

        /// <summary>
        /// Fam（Summon系オブジェクト）を現在の PutDirection に従って配置する。
        /// 配置位置ごとの向きが必要な配置経路では、placementDirection で明示された向きを優先する。
        /// </summary>
        public async UniTask<FamObject> PlaceFamsAsync(
            FamType type, string prefabAddress, Transform parent, ChildGrid placeTo,
            InventoryUIManager uiManager,
            Direction4 placementDirection)
        {
            // Invalid and Num act as "no explicit direction", so the caller falls back to the
            // shared put direction. Any other value is used as given.
            var directionUsedToPlace = placementDirection is Direction4.Invalid or Direction4.Num
                ? PutDirection.GetDirection()
                : placementDirection;
            // Checked once before the rent and again after it, because during the await the parent
            // transform may be destroyed or the placement session may end.
            if (!CanCompleteFamPlacement(parent))
                return null;

            GameObject pivot = await _mapObjectPivotPool.RentAsync(prefabAddress, parent);
            if (!CanCompleteFamPlacement(parent))
            {
                // A pivot rented after the session ended is discarded instead of being returned or
                // used, and no Fam is created.
                _mapObjectPivotPool.DiscardRent(pivot);
                return null;
            }

            var fam = FamFactoryRegistry.Create(type, pivot, uiManager, directionUsedToPlace);

            // Searches inactive children too. The visual direction and animator activation only
            // apply when a SkeletonAnimation exists.
            pivot.TryGetComponentInChildren(out SkeletonAnimation skAnim, true);
            if (skAnim)
            {
                if (fam is FamObject famO)
                    famO.SetVisualDirection(directionUsedToPlace);

                if(skAnim.TryGetComponent(out SpineAnimatorBase skAnimator))
                {
                    // The time scale is reset to 1 before activation, so a pooled pivot does not
                    // keep the animation speed it had earlier.
                    skAnimator.SetTimeScale(1f);
                    skAnimator.Activate();
                }
            }
                

            // On an occupied cell, the created Fam is told its pivot is going away and the pivot
            // goes back to the pool, so nothing stays registered or active.
            if(!SetAddress(placeTo, fam))
            {
                fam.OnPivotDestruction();
                _mapObjectPivotPool.Return(pivot);
                return null;
            }

            // Leaves without conveyor registration or OnPlace when the Fam's lease ended during
            // creation.
            if (fam.IsReleased || !fam.IsLeaseValid)
                return null;

            // Conveyor Fam types are registered with their direction at the cell's global address.
            // Every other Fam is registered as other state at that address.
            _conveyorTransportManager.StopTemporaryFlowHint();
            if(FamTypes.CONVEYOR_FAM_TYPES.Contains(type))
                _conveyorTransportManager.RegisterConveyorState(placeTo.GlobalAddress, directionUsedToPlace, fam as FamObject);
            else
                _conveyorTransportManager.RegisterOtherState(placeTo.GlobalAddress, fam);
            
            // The summon keeper stores the summon item ID and address, and checks ownership
            // through a lambda, so it reads IsOwn at the moment it runs rather than at placement
            // time.
            if (pivot.TryGetComponent(out FamDestroyer destroyer))
            {
                var summonItemID = FamMaster.Instance.ParamsOnBoot[type].SummonItemID;
                destroyer.famSummonPropertyKeeper =
                    new(summonItemID, placeTo.GlobalAddress, () => placeTo.ParentGrid.IsOwn);
                destroyer.SetReturnToPool(fam, _mapObjectPivotPool.Return);
            }

            // Factory Fams mark the cell cube as a factory and set its main direction. Other
            // FamObjects only mark the cube as a Fam.
            if (fam is FactoryFamObject)
            {
                placeTo.cubeMono.SetObject(ChildGridCubeMono.CubeSetObj.Factory);
                placeTo.cubeMono.SetMainDirection(directionUsedToPlace);
            }
            else if (fam is FamObject)
                placeTo.cubeMono.SetObject(ChildGridCubeMono.CubeSetObj.Fam);
            
            OnPlace(fam);

            
            return fam as FamObject;
            
            
        }

        // ─────────────────────────────────────────────
        // 配置メソッド（生成から配置までを完結）
        // ─────────────────────────────────────────────
        
        /// <summary>
        /// 指定の Harvestable 資源オブジェクトを生成し、指定アドレスに配置
        /// </summary>
        public UniTask<MapObject> PlaceHarvestableAsync(HarvestableType type, Transform parent, ChildGrid address)
        {
            // Does not await anything: the prefab and its address come from the loader and the
            // pivot is rented from the loaded prefab, so the result is already completed.
            string prefabAddress = _mapObjectLoader.GetAddressByType(type);
            GameObject prefab = _mapObjectLoader.GetObjectByType(type);
            GameObject pivot = _mapObjectPivotPool.RentLoadedPrefab(prefabAddress, prefab, parent);
            
            // 対応するファクトリに生成を委ね、共通部分だけ後処理
            MapObject instance = _harvestableRegistry.Create(type, pivot);
            // Only HarvestableObject instances get a return-to-pool callback, pointing at the same
            // pool the pivot came from.
            if (instance is HarvestableObject harvestable)
                harvestable.SetReturnToPool(_mapObjectPivotPool.Return);
            if(!SetAddress(address, instance)) // アドレスに配置ができなかった場合はnullを返す
            {
                // The pivot is returned to the pool here, unlike the Fam path after a session
                // ends, which discards it.
                instance.OnPivotDestruction();
                _mapObjectPivotPool.Return(pivot);
                return UniTask.FromResult<MapObject>(null);
            }
            
            OnPlace(instance);
            return UniTask.FromResult(instance);
        }

        public async UniTask<TradeObject> PlaceTradeObjectAsync(
            TradeObjectPropertyDefinition definition,
            Transform parent,
            ChildGrid placeTo,
            Items.IDemands.DemandProgressLedger progressLedger,
            CancellationToken ct = default)
        {
            // Argument checks run before any instantiation, so invalid input never creates a
            // GameObject. An occupied or null cell returns null instead of throwing.
            ct.ThrowIfCancellationRequested();
            BuildContentPolicy.ThrowIfTradeObjectSpawnUnavailable();
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));
            if (!parent)
                throw new ArgumentNullException(nameof(parent));
            if (progressLedger == null)
                throw new ArgumentNullException(nameof(progressLedger));
            if (placeTo == null || placeTo.IsOccupied)
                return null;

            // The base prefab is instantiated through Addressables rather than the pivot pool, so
            // each failure path releases that instance.
            var placeObject = await AddressablesLoader.InstantiateAsync("TradeObjectBase", parent);
            TradeObject tradeObject;
            try
            {
                // The creator is made on first use and reused for every later trade object.
                _tradeObjectInstanceCreator ??= new();
                tradeObject = await _tradeObjectInstanceCreator.CreateAsync(
                    definition,
                    placeObject,
                    progressLedger,
                    _mapObjectDictionary,
                    ct);
            }
            catch
            {
                // A failed or cancelled creation releases the instantiated object before
                // rethrowing, so it does not remain under the parent.
                AddressablesLoader.ReleaseInstance(placeObject);
                throw;
            }
            // SetAddress checks occupancy again because the cell may have been filled while the
            // awaits ran.
            if(!SetAddress(placeTo, tradeObject))
            {
                AddressablesLoader.ReleaseInstance(placeObject);
                return null;
            }
            
            // Removal releases the Addressables instance rather than pooling it.
            tradeObject.SetReturnToPool(AddressablesLoader.ReleaseInstance);
            OnPlace(tradeObject);
            return tradeObject;
            
        }

        public async UniTask<TelephoneObject> PlaceTelephoneObjectAsync(
            TelephonePropertyDefinition definition,
            Transform parent,
            ChildGrid placeTo,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            // Same order as trade placement: policy check, argument checks, occupancy check, then
            // instantiation. Creation here is synchronous once the instance exists.
            BuildContentPolicy.ThrowIfTelephoneObjectSpawnUnavailable();
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));
            if (!parent)
                throw new ArgumentNullException(nameof(parent));
            if (placeTo == null || placeTo.IsOccupied)
                return null;

            var placeObject = await AddressablesLoader.InstantiateAsync("TelephoneObject", parent);
            TelephoneObject telephoneObject;
            try
            {
                _telephoneObjectInstanceCreator ??= new();
                telephoneObject = _telephoneObjectInstanceCreator.Create(definition, placeObject);
            }
            catch
            {
                // Released before rethrowing so a failed creation leaves no stray instance.
                AddressablesLoader.ReleaseInstance(placeObject);
                throw;
            }
            if (!SetAddress(placeTo, telephoneObject))
            {
                AddressablesLoader.ReleaseInstance(placeObject);
                return null;
            }

            telephoneObject.SetReturnToPool(AddressablesLoader.ReleaseInstance);
            OnPlace(telephoneObject);
            return telephoneObject;
        }

        /// <summary>
        /// MapObjectを指定アドレスに配置 （ポータル用）
        /// </summary>
        public bool PlacePortal(MapObject mapObject, ChildGrid placeToGrid)
        {
            // The portal is expected to already exist with a pivot. It only needs the cell,
            // activation and the placement notification.
            if (!SetAddress(placeToGrid, mapObject)) return false;
         
            mapObject.pivot.gameObject.SetActive(true);
                
            OnPlace(mapObject);
            return true;
        }
     
        // ─────────────────────────────────────────────
        // 配置＆整合処理（配置後に辞書・背景など整える）共通処理
        // ─────────────────────────────────────────────
        private bool CanCompleteFamPlacement(Transform parent)
        {
            // Unity's bool check on the transform also treats a destroyed parent as missing.
            return parent
                   && _isPlacementSessionActive != null
                   && _isPlacementSessionActive();
        }

        /// <summary>
        /// 指定のグリッドアドレスに MapObject を配置
        /// </summary>
        private bool SetAddress(ChildGrid address, MapObject setToClass)
        {
            // The occupancy check is the only gate, and the object is not touched when it fails.
            // Callers decide whether to return or release the pivot.
            if (address.IsOccupied) return false;

            setToClass.MoveToGrid(address);
            // Connectable objects ask for a footing flash on their next update after moving onto
            // the cell.
            if (setToClass is ConnectableObject)
                (setToClass as ConnectableObject).RequestConnectionFootingFlashOnNextUpdate();
            // Registration comes after MoveToGrid, so the dictionary records the object once it is
            // on its new cell.
            _mapObjectDictionary.AddNew(setToClass);
            return true;
        }

        /// <summary>
        /// グリッドからマップオブジェクトを取得
        /// </summary>
        public MapObject GetMapObjectByChildGrid(Vector2Int trgAddress)
        {
            // Pure dictionary lookup by address. Nothing is created or loaded.
            return _mapObjectDictionary.GetMapObject(trgAddress);
        }

        /// <summary>
        /// MapObject が配置されたときの共通後処理
        /// </summary>
        private void OnPlace(MapObject placed)
        {
            // The object is activated before subscribers are notified, so handlers see an active
            // object already in the dictionary.
            placed.pivot.gameObject.SetActive(true);
            _placedSubject.OnNext(placed);
        }
        private readonly Subject<MapObject> _placedSubject = new();
        public Observable<MapObject> OnMapObjectPlaced => _placedSubject;
        
        private readonly ConveyorTransportManager _conveyorTransportManager;
        
    }
}
