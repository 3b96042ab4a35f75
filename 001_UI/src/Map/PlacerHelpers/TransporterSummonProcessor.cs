/*
 * Runs transporter "put exit" sessions, made up of a mode value with a generation counter, an
 * optional Process that draws the carrying range around a newly placed entry transporter, and a
 * history of exits that were seen valid on the map. CreateNewProcess starts a linking session.
 * CompletePutExitMode ends it when a link is made or the entry object is removed from the map.
 * CancelPutExitMode ends it on an inventory move, on collect input or when a newer process starts,
 * and cancelling a linking session picks the entry back up. The history feeds a hover preview
 * around the newest usable exit and two ways of linking an entry to that exit. Every real mode
 * change bumps the generation and raises PutExitModeChanged.
 */
using System;
using System.Collections.Generic;
using Items.Inventory;
using Map.FieldItem;
using Map.GridManagerHelpers;
using Map.MapObjects;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using R3;
using UI.Interaction;
using Input.PlayerAction;
using GameState;
using UnityEngine;

namespace Map.PlacerHelpers
{
    public class TransporterSummonProcessor : IDisposable
    {
        /// <summary>
        /// Inactive means no session. LinkingTransporter is entered only by CreateNewProcess, right
        /// after it makes a Process. StandaloneExit is entered only from Inactive and has no
        /// Process.
        /// </summary>
        public enum PutExitModeState
        {
            Inactive,
            LinkingTransporter,
            StandaloneExit
        }

        /// <summary>
        /// Freezes the exit, its address, the range and the target cell at decision time, so
        /// TryConnectToLastExitSnapshot can later confirm that none of them changed before it
        /// links.
        /// </summary>
        public readonly struct LastExitPlacementSnapshot
        {
            internal LastExitPlacementSnapshot(
                TransporterExitObject exit,
                Vector2Int recordedExitAddress,
                float carryingRange,
                Vector2Int candidateAddress
            )
            {
                Exit = exit;
                RecordedExitAddress = recordedExitAddress;
                CarryingRange = carryingRange;
                CandidateAddress = candidateAddress;
            }

            public TransporterExitObject Exit { get; }
            public Vector2Int RecordedExitAddress { get; }
            public float CarryingRange { get; }
            public Vector2Int CandidateAddress { get; }
        }

        /// <summary>
        /// NoAvailableExit is reported before any destination check, so a null candidate with an
        /// empty history still yields NoAvailableExit.
        /// </summary>
        public enum LastExitPlacementSnapshotResult
        {
            NoAvailableExit,
            InvalidDestination,
            Available
        }

        /// <summary>
        /// TryConnectCurrentProcessToLastExit checks these in declaration order. InvalidDestination
        /// covers a moved or unregistered entry, an out-of-range exit and a refused TrySetExit
        /// alike.
        /// </summary>
        public enum CurrentProcessLastExitConnectionResult
        {
            NoCurrentProcess,
            NoAvailableExit,
            InvalidDestination,
            Connected
        }

        public PutExitModeState CurrentPutExitMode { get; private set; } =
            PutExitModeState.Inactive;

        /// <summary>
        /// Incremented on each real mode change, including a return to a mode seen before, so a
        /// caller holding an old value can tell its session ended.
        /// </summary>
        public int PutExitModeGeneration { get; private set; }

        public bool IsPutExitModeActive =>
            CurrentPutExitMode != PutExitModeState.Inactive;

        public event Action<PutExitModeState> PutExitModeChanged;

        private readonly InventoryDB _db;
        private readonly InventoryIndex _inventoryIndex;

        private Process _currentProcess;

        private readonly ConveyorTransportManager _conveyorTransportManager;
        private readonly MapObjectDictionary _mapObjectDictionary;
        private readonly IDisposable _mapObjectChangedSubscription;
        private readonly CarryingRangeMono _lastExitRangeView;
        /// <summary>
        /// One-shot callback: NotifyShareAvailable clears it before running it, so
        /// SetOnShareAvailable must be called again before each notification.
        /// </summary>
        private Action _onShareAvailable;
        /// <summary>
        /// Exits in the order they were recorded. Entries are removed only by Dispose, and lookups
        /// skip records that are no longer valid or linkable.
        /// </summary>
        private readonly List<AvailableExitRecord> _availableExitHistory =
            new List<AvailableExitRecord>();
        /// <summary>
        /// Describes what the last-exit preview currently shows, and UpdateLastExitRangeView
        /// compares against it to skip rebuilding. A NaN range means nothing is shown, and
        /// Mathf.Approximately against NaN is false, so the first show always rebuilds.
        /// </summary>
        private TransporterExitObject _displayedExit;
        private Vector2Int? _displayedExitAddress;
        private float _displayedCarryingRange = float.NaN;
        private bool _isLastExitRangeVisible;
        /// <summary>
        /// Set when a link to the displayed exit changes its surroundings, because the new entry
        /// now occupies a cell. It forces the next update to rebuild even though the exit, address
        /// and range are unchanged.
        /// </summary>
        private bool _lastExitRangeViewNeedsRefresh;

        /// <summary>
        /// Pairs an exit with the address it had when recorded. The record stops being valid once
        /// the exit sits at another address or is no longer registered there.
        /// </summary>
        private readonly struct AvailableExitRecord
        {
            public AvailableExitRecord(
                TransporterExitObject exit,
                Vector2Int recordedAddress
            )
            {
                Exit = exit;
                RecordedAddress = recordedAddress;
            }

            public TransporterExitObject Exit { get; }
            public Vector2Int RecordedAddress { get; }
        }

        public TransporterSummonProcessor(
            InventoryManager playerInv,
            ConveyorTransportManager conveyorTransportManager,
            MapObjectDictionary mapObjectDictionary,
            CarryingRangeMono lastExitRangeView
        )
        {
            _db = playerInv.GetDB();
            _inventoryIndex = playerInv.GetIndex();

            // Moving inventory items cancels the session and hides the preview. This subscription
            // is tied to GameStateManager's lifetime, not to Dispose.
            _inventoryIndex
                .onMove.Subscribe(_ =>
                {
                    CancelPutExitMode();
                    HideLastExitRangeView();
                })
                .AddTo(GameStateManager.Instance);

            PlayerMapInteractionInputRouter.Instance.SubPerformed += OnCollectFam;
            // Unhooks the collect handler from the input router when the game state is destroyed,
            // because Dispose does not do it.
            GameStateManager
                .Instance.OnDestroyed.Subscribe(_ =>
                    PlayerMapInteractionInputRouter.Instance.SubPerformed -=
                        OnCollectFam
                )
                .AddTo(GameStateManager.Instance);

            _conveyorTransportManager = conveyorTransportManager;
            _mapObjectDictionary = mapObjectDictionary;
            // Kept so Dispose can release it. It is used only to notice the removal of the current
            // entry object.
            _mapObjectChangedSubscription = _mapObjectDictionary.OnMapObjectChanged.Subscribe(
                OnMapObjectChanged
            );

            _lastExitRangeView = lastExitRangeView;
            // Hidden directly, because HideLastExitRangeView returns early while nothing is marked
            // visible.
            _lastExitRangeView?.HideAll();
        }

        public void SetOnShareAvailable(Action onShareAvailable)
        {
            _onShareAvailable = onShareAvailable;
        }

        /// <summary>
        /// Collect input ends any session, picking the entry up in linking mode, and hides the
        /// preview.
        /// </summary>
        private void OnCollectFam(UIOperationRequest ctx)
        {
            CancelPutExitMode();
            HideLastExitRangeView();
        }

        /// <summary>
        /// Only the removal of the current linking entry object ends the session. It completes
        /// rather than cancels, so no pickup is tried on an object that is already gone. After
        /// CancelPutExitMode the mode is already Inactive, so a removal caused by its pickup
        /// returns here early.
        /// </summary>
        private void OnMapObjectChanged(MapObjectDictionaryChange change)
        {
            if (
                change.Kind != MapObjectChangeKind.Removed
                || CurrentPutExitMode != PutExitModeState.LinkingTransporter
                || _currentProcess == null
                || !ReferenceEquals(_currentProcess.EntryObject, change.MapObject)
            )
            {
                return;
            }

            CompletePutExitMode();
        }

        public void CreateNewProcess(Vector2Int origin, float carryingRange,
            TransporterObject entryObject)
        {
            // The hover preview is dropped before any session change, so it cannot linger over the
            // new range view.
            HideLastExitRangeView();

            // 撤去で即終了した直前のセッションを危険側へ倒しながら、新規生成も止めない。
            if (IsPutExitModeActive)
            {
                // Cancelling a previous linking session picks its entry up before the new one
                // starts. This bumps the generation twice, once to Inactive and then to
                // LinkingTransporter.
                CancelPutExitMode();
            }

            // The Process draws its range view in its constructor, so the share callback can fire
            // before the mode switches below. NotifyShareAvailable is passed only when a callback
            // is set.
            _currentProcess = new Process(
                origin,
                entryObject,
                carryingRange,
                _db,
                _conveyorTransportManager,
                _mapObjectDictionary,
                _onShareAvailable == null ? null : NotifyShareAvailable
            );
            SetPutExitMode(PutExitModeState.LinkingTransporter);
        }

        /// <summary>
        /// Allowed only from Inactive and returns false without touching state otherwise. No
        /// Process is created, so GetEntryObject and GetRangeBounds return null in this mode.
        /// </summary>
        public bool EnterStandalonePutExitMode()
        {
            if (IsPutExitModeActive)
            {
                return false;
            }

            HideLastExitRangeView();
            SetPutExitMode(PutExitModeState.StandaloneExit);
            return true;
        }

        public bool IsCurrentPutExitModeSession(
            int generation,
            PutExitModeState mode
        )
        {
            // Example: a caller captures generation 3 in LinkingTransporter. A cancel makes it 4
            // (Inactive) and a new process makes it 5 (LinkingTransporter), so checking (3,
            // LinkingTransporter) returns false although the mode matches.
            return generation == PutExitModeGeneration
                   && mode == CurrentPutExitMode
                   && mode != PutExitModeState.Inactive;
        }

        public TransporterObject GetEntryObject()
        {
            return _currentProcess?.EntryObject;
        }

        public List<Vector2Int> GetRangeBounds()
        {
            // Returns the Process's own list, or null when there is no process.
            return _currentProcess?.RangeBounds;
        }

        /// <summary>
        /// Recording requires only that the exit sits at its address on the map, not that it can
        /// link now. Linkability is checked when the history is read.
        /// </summary>
        public void RecordAvailableExit(TransporterExitObject exit)
        {
            var grid = exit?.GetAddressGrid();
            if (grid == null)
            {
                return;
            }

            var record = new AvailableExitRecord(exit, grid.GlobalAddress);
            if (!IsExitRecordValid(record))
            {
                return;
            }

            // 同一Exitの同一address再送は履歴に増やさない。
            if (
                _availableExitHistory.Count > 0
                && ReferenceEquals(_availableExitHistory[_availableExitHistory.Count - 1].Exit, exit)
                && _availableExitHistory[_availableExitHistory.Count - 1].RecordedAddress ==
                record.RecordedAddress
            )
            {
                return;
            }

            // Only the last entry is compared, so the sequence A, B, A appends A again, and the
            // newest A then wins lookups.
            _availableExitHistory.Add(record);
        }

        /// <summary>
        /// Walks from newest to oldest and returns the first record that is still valid and
        /// linkable. Example: with history A@(1,1), B@(4,2), if B has been removed from the map, A
        /// is returned.
        /// </summary>
        private bool TryGetLatestAvailableExit(out AvailableExitRecord @record)
        {
            // 末尾の掛け直し・生存確認後は、通常エラーではなく直前のExit地点へ戻す。
            for (var i = _availableExitHistory.Count - 1; i >= 0; i--)
            {
                var candidate = _availableExitHistory[i];
                if (!IsExitAvailable(candidate))
                {
                    continue;
                }

                @record = candidate;
                return true;
            }

            @record = default;
            return false;
        }

        public LastExitPlacementSnapshotResult TryCreateLastExitPlacementSnapshot(
            Vector2Int? candidateAddress,
            float carryingRange,
            out LastExitPlacementSnapshot snapshot
        )
        {
            snapshot = default;
            if (!TryGetLatestAvailableExit(out var lastExit))
            {
                return LastExitPlacementSnapshotResult.NoAvailableExit;
            }

            // A missing candidate address counts as an invalid destination. The range is centred
            // on the exit's recorded address, and the candidate must fall inside it.
            if (
                !candidateAddress.HasValue
                || !IsWithinCarryingRange(
                    lastExit.RecordedAddress,
                    candidateAddress.Value,
                    carryingRange
                )
            )
            {
                return LastExitPlacementSnapshotResult.InvalidDestination;
            }

            snapshot = new LastExitPlacementSnapshot(
                lastExit.Exit,
                lastExit.RecordedAddress,
                carryingRange,
                candidateAddress.Value
            );
            return LastExitPlacementSnapshotResult.Available;
        }

        /// <summary>
        /// Re-checks everything captured in the snapshot, because the map can change between taking
        /// it and placing the entry. The exit must still be valid and linkable at the same address,
        /// the entry must sit at the candidate cell and be the object registered there, and the
        /// cell must be in range. Any failure returns false without linking.
        /// </summary>
        public bool TryConnectToLastExitSnapshot(
            TransporterObject entry,
            LastExitPlacementSnapshot snapshot
        )
        {
            var snapshotExit = new AvailableExitRecord(
                snapshot.Exit,
                snapshot.RecordedExitAddress
            );
            if (!IsExitAvailable(snapshotExit))
            {
                return false;
            }

            var entryGrid = entry?.GetAddressGrid();
            if (
                entryGrid == null
                || entryGrid.GlobalAddress != snapshot.CandidateAddress
                || !ReferenceEquals(
                    _mapObjectDictionary.GetMapObject(snapshot.CandidateAddress),
                    entry
                )
            )
            {
                return false;
            }

            if (
                !IsWithinCarryingRange(
                    snapshot.RecordedExitAddress,
                    snapshot.CandidateAddress,
                    snapshot.CarryingRange
                )
            )
            {
                return false;
            }

            var connected = entry.TrySetExit(snapshot.Exit);
            if (connected)
            {
                // Re-recording moves the exit to the end of the history unless it is already last.
                RecordAvailableExit(snapshot.Exit);
            }

            // 接続が成功して表示済みの範囲が消えたものだけを、現在候補として再計算させる。
            if (
                connected
                && _isLastExitRangeVisible
                && ReferenceEquals(_displayedExit, snapshot.Exit)
                && _displayedExitAddress == snapshot.RecordedExitAddress
            )
            {
                // Without this flag, the next UpdateLastExitRangeView would find the same exit,
                // address and range and keep the old placement states, which miss the newly placed
                // entry.
                _lastExitRangeViewNeedsRefresh = true;
            }

            return connected;
        }

        /// <summary>
        /// Mirrors the snapshot path for the session's own entry. The entry must still be at the
        /// process origin and registered there, and the range is the one the process was created
        /// with. On success the session completes, hiding the range view without a pickup.
        /// </summary>
        public CurrentProcessLastExitConnectionResult TryConnectCurrentProcessToLastExit()
        {
            if (_currentProcess == null)
            {
                return CurrentProcessLastExitConnectionResult.NoCurrentProcess;
            }

            if (!TryGetLatestAvailableExit(out var lastExit))
            {
                return CurrentProcessLastExitConnectionResult.NoAvailableExit;
            }

            var currentEntry = _currentProcess.EntryObject;
            var currentGrid = currentEntry?.GetAddressGrid();
            if (
                currentGrid == null
                || currentGrid.GlobalAddress != _currentProcess.Origin
                || !ReferenceEquals(
                    _mapObjectDictionary.GetMapObject(_currentProcess.Origin),
                    currentEntry
                )
            )
            {
                return CurrentProcessLastExitConnectionResult.InvalidDestination;
            }

            if (
                !IsWithinCarryingRange(
                    lastExit.RecordedAddress,
                    _currentProcess.Origin,
                    _currentProcess.CarryingRange
                )
            )
            {
                return CurrentProcessLastExitConnectionResult.InvalidDestination;
            }

            if (!currentEntry.TrySetExit(lastExit.Exit))
            {
                return CurrentProcessLastExitConnectionResult.InvalidDestination;
            }

            RecordAvailableExit(lastExit.Exit);

            CompletePutExitMode();
            return CurrentProcessLastExitConnectionResult.Connected;
        }

        /// <summary>
        /// Builds the full offset list from GridSizeMeasure for the exit address and range, then
        /// tests membership, so the cost grows with the number of cells in range.
        /// </summary>
        public static bool IsWithinCarryingRange(
            Vector2Int exitAddress,
            Vector2Int candidateAddress,
            float carryingRange
        )
        {
            return GridSizeMeasure.CreateGridBoundOffsets(exitAddress, carryingRange)
                .Contains(candidateAddress);
        }

        /// <summary>
        /// Uses the current Transporter carrying range parameter, not the range of any running
        /// process. The preview therefore follows parameter changes while it is shown, and it hides
        /// when that parameter cannot be read.
        /// </summary>
        public void UpdateLastExitRangeView(bool shouldShow)
        {
            // Lastボタンのホバー中だけ、最終Exit地点を現在の運搬距離で半透明表示する。
            if (
                !shouldShow
                || !TryGetLatestAvailableExit(out var lastExit)
                || !TryGetCurrentCarryingRange(out var carryingRange)
            )
            {
                HideLastExitRangeView();
                return;
            }

            // 範囲・状態はExit/距離の変化時だけ更新する。
            if (!_lastExitRangeViewNeedsRefresh
                && _isLastExitRangeVisible
                && ReferenceEquals(_displayedExit, lastExit.Exit)
                && _displayedExitAddress == lastExit.RecordedAddress
                && Mathf.Approximately(_displayedCarryingRange, carryingRange))
            {
                return;
            }

            var grid = lastExit.Exit.GetAddressGrid();
            if (grid == null)
            {
                HideLastExitRangeView();
                return;
            }

            var rangeBounds = GridSizeMeasure.CreateGridBoundOffsets(
                lastExit.RecordedAddress,
                carryingRange
            );
            var placementStates = CreateTransporterPlacementStates(rangeBounds);
            // The view is moved to the exit pivot's world position with no rotation, then set up
            // around the recorded address.
            _lastExitRangeView.transform.SetPositionAndRotation(
                lastExit.Exit.pivot.transform.position,
                Quaternion.identity
            );
            _lastExitRangeView.Setup(lastExit.RecordedAddress, carryingRange, placementStates);

            // Caching what is shown lets repeat calls with the same exit, address and range return
            // early.
            _displayedExit = lastExit.Exit;
            _displayedExitAddress = lastExit.RecordedAddress;
            _displayedCarryingRange = carryingRange;
            _isLastExitRangeVisible = true;
            _lastExitRangeViewNeedsRefresh = false;
        }

        /// <summary>
        /// Resets every cache field, including the refresh flag, so the next show rebuilds from
        /// scratch.
        /// </summary>
        public void HideLastExitRangeView()
        {
            // 非表示要求はボタンアニメーションの毎フレームで届くため、未表示中のUI再構築を避ける。
            if (!_isLastExitRangeVisible)
            {
                return;
            }

            _lastExitRangeView?.HideAll();
            _displayedExit = null;
            _displayedExitAddress = null;
            _displayedCarryingRange = float.NaN;
            _isLastExitRangeVisible = false;
            _lastExitRangeViewNeedsRefresh = false;
        }

        /// <summary>
        /// Unlike Process.CreateRangeView, this never marks shareable exits. Empty cells and
        /// factory fams are CanPut, and every other occupant is CannotPut.
        /// </summary>
        private Dictionary<Vector2Int, CanPutState> CreateTransporterPlacementStates(
            IReadOnlyList<Vector2Int> rangeBounds
        )
        {
            var placementStates = new Dictionary<Vector2Int, CanPutState>();
            foreach (var address in rangeBounds)
            {
                var mapObject = _mapObjectDictionary.GetMapObject(address);
                placementStates[address] = mapObject == null
                                           || mapObject is FactoryFamObject
                    ? CanPutState.CanPut
                    : CanPutState.CannotPut;
            }

            return placementStates;
        }

        /// <summary>
        /// Returns false and leaves 0 when FamParamsManager has no instance or has no CarryingRange
        /// for the Transporter type.
        /// </summary>
        private static bool TryGetCurrentCarryingRange(out float carryingRange)
        {
            carryingRange = 0f;
            var paramManager = Fams.ParamModification.FamParamsManager.Instance;
            if (
                paramManager == null
                || !paramManager.TryGetParam(
                    Fams.EditIfFamAdd.FamType.Transporter,
                    Fams.ParamModification.FamParamName.CarryingRange,
                    out var param
                )
            )
            {
                return false;
            }

            carryingRange = param.GetCurrentValue();
            return true;
        }

        /// <summary>
        ///     終端輸送機（ExitMono直載せ）として現在接続に使用可能かを判定する。
        /// </summary>
        private bool IsExitAvailable(AvailableExitRecord record)
        {
            return IsExitRecordValid(record) && record.Exit.CanLinkTransporter();
        }

        /// <summary>
        ///     追い掛け再送やIndex越しの予約ではなく、実際に現在の地図上に挿してあるかを見る。
        /// </summary>
        private bool IsExitRecordValid(AvailableExitRecord record)
        {
            var exit = record.Exit;
            var grid = exit?.GetAddressGrid();
            // exit.pivot goes through Unity's object truth test, so a destroyed pivot fails. The
            // dictionary must map the recorded address to this exact exit, so a moved or replaced
            // exit invalidates older records.
            return exit != null
                && exit.IsLeaseValid
                && exit.pivot
                && grid != null
                && grid.GlobalAddress == record.RecordedAddress
                && ReferenceEquals(
                    _mapObjectDictionary.GetMapObject(record.RecordedAddress),
                    exit
                );
        }

        /// <summary>
        /// Does nothing when inactive. Only a linking session picks its entry object back up,
        /// because a standalone session has no entry to restore.
        /// </summary>
        public void CancelPutExitMode()
        {
            if (!IsPutExitModeActive)
            {
                return;
            }

            var process = _currentProcess;
            var restoreCurrentTransporter =
                CurrentPutExitMode == PutExitModeState.LinkingTransporter;
            process?.End();
            _currentProcess = null;
            SetPutExitMode(PutExitModeState.Inactive);

            // The pickup runs after the mode is Inactive and the process is cleared. Listeners
            // therefore see the session end first, and any removal event raised by the pickup
            // finds no session to complete.
            if (restoreCurrentTransporter)
            {
                process?.PickupObject();
            }
        }

        /// <summary>
        /// Ends without a pickup. When already inactive it only clears a null process, and
        /// SetPutExitMode ignores the unchanged mode without bumping the generation.
        /// </summary>
        public void CompletePutExitMode()
        {
            _currentProcess?.End();
            _currentProcess = null;
            SetPutExitMode(PutExitModeState.Inactive);
        }

        private void SetPutExitMode(PutExitModeState mode)
        {
            if (CurrentPutExitMode == mode)
            {
                return;
            }

            CurrentPutExitMode = mode;
            PutExitModeGeneration++;
            PutExitModeChanged?.Invoke(mode);
        }

        /// <summary>
        /// Releases the map subscription and ends any process range view without a pickup. It also
        /// hides the preview, empties the history and drops all PutExitModeChanged handlers.
        /// </summary>
        public void Dispose()
        {
            _mapObjectChangedSubscription?.Dispose();
            _currentProcess?.End();
            _currentProcess = null;
            HideLastExitRangeView();
            _availableExitHistory.Clear();
            PutExitModeChanged = null;
        }

        /// <summary>
        /// Clears the field before invoking, so a re-entrant call or a later process does not
        /// notify again until SetOnShareAvailable supplies a new callback.
        /// </summary>
        private void NotifyShareAvailable()
        {
            var onShareAvailable = _onShareAvailable;
            if (onShareAvailable == null)
            {
                return;
            }

            _onShareAvailable = null;
            onShareAvailable();
        }

        /// <summary>
        /// One linking session with a fixed origin, entry and range. Its range view is drawn on the
        /// entry's CarryingRangeMono at construction and hidden by End.
        /// </summary>
        private class Process
        {
            private readonly InventoryDB _db;
            private readonly Vector2Int _origin;
            private readonly CarryingRangeMono _carryingRangeMono;
            private readonly ConveyorTransportManager _conveyorTransportManager;
            private readonly MapObjectDictionary _mapObjectDictionary;

            private readonly float _carryingRange;
            private readonly Action _onShareAvailable;

            public List<Vector2Int> RangeBounds { get; private set; }
            public TransporterObject EntryObject { get; private set; }
            public Vector2Int Origin => _origin;
            public float CarryingRange => _carryingRange;

            public Process(Vector2Int origin, TransporterObject entryObject,
                float carryingRange, InventoryDB db,
                ConveyorTransportManager conveyorTransportManager,
                MapObjectDictionary mapObjectDictionary, Action onShareAvailable)
            {
                _origin = origin;
                EntryObject = entryObject;
                _carryingRange = carryingRange;
                // Computed once, so the bounds do not follow later changes to the carrying range
                // parameter.
                RangeBounds =
                    GridSizeMeasure.CreateGridBoundOffsets(origin, _carryingRange);
                _db = db;
                _conveyorTransportManager = conveyorTransportManager;
                _carryingRangeMono = EntryObject.CarryingRangeMono;
                _mapObjectDictionary = mapObjectDictionary;
                _onShareAvailable = onShareAvailable;
                CreateRangeView();
            }

            private void CreateRangeView()
            {
                var placementStates = new Dictionary<Vector2Int, CanPutState>();
                var shouldRequestShareAvailability = false;

                foreach (var address in RangeBounds)
                {
                    var mapObject = _mapObjectDictionary.GetMapObject(address);
                    CanPutState state;

                    if (mapObject == null || mapObject is FactoryFamObject)
                    {
                        state = CanPutState.CanPut;
                    }
                    else if (mapObject is TransporterExitObject exitObject
                             && exitObject.CanLinkTransporter())
                    {
                        // A linkable exit inside the range is offered for sharing instead of being
                        // blocked.
                        state = CanPutState.CanShare;
                        if (_onShareAvailable != null)
                        {
                            shouldRequestShareAvailability = true;
                        }
                    }
                    else
                    {
                        state = CanPutState.CannotPut;
                    }

                    placementStates[address] = state;
                }

                // 仕様: 輸送機設置モードに入った瞬間にボタンが出るだけにし、
                // アニメーションを止めない楽観的共有表示を維持する。
                if (shouldRequestShareAvailability)
                {
                    _onShareAvailable?.Invoke();
                }

                _carryingRangeMono.Setup(_origin, _carryingRange, placementStates);
            }

            /// <summary>
            /// Only hides the view and clears no state, so a second call just hides again.
            /// </summary>
            public void End()
            {
                _carryingRangeMono.HideAll();
            }

            /// <summary>
            /// Skips when the entry is null, its lease is invalid or its pivot is destroyed, and it
            /// does nothing if the pivot has no FamDestroyer. Otherwise it passes the inventory
            /// depositor and the transport manager to that FamDestroyer.
            /// </summary>
            public void PickupObject()
            {
                if (
                    EntryObject == null
                    || !EntryObject.IsLeaseValid
                    || !EntryObject.pivot
                )
                {
                    return;
                }

                EntryObject.pivot.GetComponent<Fams.Summon.UnSummon.FamDestroyer>()
                    ?.PickUpAndGetItemID(
                        _db.GetDepositor(),
                        _conveyorTransportManager,
                        false
                    );
            }
        }
    }
}
