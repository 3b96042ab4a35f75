/*
 * Runs a carrier that picks items up at its own cell and walks them to a linked exit, advancing
 * one phase per work tick. Items reach the pick-up inventory from a connected output port or, for
 * conveyor sources, through Pull. Each pick phase moves them into a separate delivery inventory,
 * and each put phase moves them into the exit's inventory. TickWork drives a state machine in
 * which each phase needs a fixed amount of work scaled by work speed, while the renderer moves
 * between the captured entry position and the exit position. TrySetExit must link an exit before
 * work can start, and Connect supplies the source. A revision counter invalidates stale source
 * snapshots whenever the binding changes.
 */
using System;
using Animator.Spine;
using Cysharp.Threading.Tasks;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Fams.Summon.UnSummon;
using GameState;
using Items.Inventory;
using Items.ValueCountSettings;
using Map.Directions;
using Map.Effect;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono.Fam;
using Sounds;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    public class TransporterObject : FamObject, IIoPortIn, IConveyorSlotPullerIOConnection, IConveyorSlotPuller, IFamWorkTickable
    {
        private const FamType TypeOfFam = FamType.Transporter;

        /// <summary>
        /// Work needed per unit of distance when moving; a trip of 4 units needs 0.25 * 4 = 1 unit
        /// of work.
        /// </summary>
        private const float MoveTimePerOneGrid = 0.25f;
        private readonly InventoryManager _deliveryInventory;
        private readonly TransporterAnimationController _animController;
        private readonly GameObject _renderer;
        private CarryingItemPreview _carryingItemPreview;
        private LineRenderSystem _lineRenderSystem;
        /// <summary>
        /// The currently linked exit. _tripExit and _putExit freeze the exit used by the trip in
        /// progress, so the availability checks below apply only while the trip exit is still the
        /// linked one.
        /// </summary>
        private TransporterExitObject _exit;
        private TransporterExitObject _tripExit;
        private TransporterExitObject _putExit;
        /// <summary>
        /// Pivot-to-pivot distance, used for info only; the walk itself uses _tripDistance, which
        /// is measured from the entry position.
        /// </summary>
        private float _distance;
        private bool _isWorking;
        private FamWorkProgress _workProgress;
        /// <summary>
        /// Incremented on every bind and unbind so that a snapshot taken earlier stops matching.
        /// </summary>
        private int _sourceRevision;
        private WorkState _workState;
        /// <summary>
        /// NaN means no speed has been applied yet. Since NaN equals nothing, the next
        /// SetAnimationSpeed call always reaches the animation controller.
        /// </summary>
        private float _lastAnimationSpeed;
        private Vector3 _entryPosition;
        private Vector3 _tripExitPosition;
        private Vector3 _moveFrom;
        private Vector3 _moveTo;
        private float _tripDistance;
        private SourceBinding _sourceBinding;
        /// <summary>
        /// Binding captured when a pick phase starts; Pull and PickItemsIntoDelivery compare it
        /// with the live binding.
        /// </summary>
        private SourceBinding _pickSourceSnapshot;

        public CarryingRangeMono CarryingRangeMono { get; }

        /// <summary>
        /// The carried load lives in its own inventory, sized like the pick-up inventory, so what
        /// is on the way never mixes with what waits to be picked up. The walking renderer is the
        /// object of the animation controller, which carries the skeleton.
        /// </summary>
        public TransporterObject(FamObjectArgs args) : base(
            new FamObjectParams(TypeOfFam.ToString(), args.Pivot, args.Inv, TypeOfFam,
                args.CommonParamsOnBoot, args.WorkScheduler),
            new ConnectableObjParams(args.CommonParamsOnBoot.IOPattern, args.PutDirection, args.transportManager))
        {
            _deliveryInventory = new InventoryManager(
                pivot.name + "Delivery",
                args.CommonParamsOnBoot.InventoryCells,
                args.CommonParamsOnBoot.CellCapacity,
                false);
            _animController = pivot.GetComponentInChildren<TransporterAnimationController>(true);
            _renderer = _animController ? _animController.gameObject : null;
            CarryingRangeMono = pivot.GetComponentInChildren<CarryingRangeMono>(true);
            _lastAnimationSpeed = float.NaN;
        }

        /// <summary>
        /// Reads the PickUpCount parameter, floors it and clamps it at zero, so 2.7 gives 2. A
        /// missing parameter gives 0, which makes the pick and put loops do nothing.
        /// </summary>
        private int GetTakeCount()
        {
            GetParamBundle().TryGetParam(FamParamName.PickUpCount, out var param);
            if (param != null)
            {
                return Mathf.Max(0, Mathf.FloorToInt(param.GetCurrentValue()));
            }

            return 0;
        }

        /// <summary>
        /// Disposes the previous preview before adopting the new one. The new preview follows the
        /// delivery inventory and starts hidden.
        /// </summary>
        public void SetCarryingItemPreview(CarryingItemPreview carryingItemPreview)
        {
            _carryingItemPreview?.Dispose();
            _carryingItemPreview = carryingItemPreview;
            if (_carryingItemPreview == null)
            {
                return;
            }

            _carryingItemPreview.SetInventory(_deliveryInventory, false);
            _carryingItemPreview.Enable(false);
        }

        public InventoryManager GetDeliveryInventory()
        {
            return _deliveryInventory;
        }

        public TransporterExitObject GetExitObject()
        {
            return _exit;
        }

        public float GetTransportDistance()
        {
            return _distance;
        }
        public int GetPickUpCountForInfo()
        {
            return GetTakeCount();
        }

        /// <summary>
        /// Estimated throughput. The phase amounts of one cycle (pick 0.5+1.5, going start 2, going
        /// end 1, put 1.5+0.5, returning start 2, returning end 1) are divided by work speed, and
        /// two moves are added. With speed 1, distance 4 and pick-up count 3: moveTime = 0.25 * 4 =
        /// 1, cycle = 10 + 2 = 12 seconds, giving 0.25 items per second. The estimate assumes one
        /// put pass per cycle and uses the pivot distance.
        /// </summary>
        public float GetMaxTransportCountPerSecForInfo()
        {
            if (_exit == null || _distance <= 0f)
            {
                return 0f;
            }

            var workSpeed = GetWorkSpeedPerSec();
            if (workSpeed <= 0f || float.IsNaN(workSpeed) || float.IsInfinity(workSpeed))
            {
                return 0f;
            }

            var moveTime = MoveTimePerOneGrid / workSpeed * _distance;
            var cycleTime = 2f / workSpeed +
                            2f / workSpeed +
                            moveTime +
                            1f / workSpeed +
                            2f / workSpeed +
                            2f / workSpeed +
                            moveTime +
                            1f / workSpeed;
            return cycleTime <= 0f ? 0f : GetTakeCount() / cycleTime;
        }

        public void SetExit(TransporterExitObject exit)
        {
            TrySetExit(exit);
        }

        /// <summary>
        /// Links this transporter to an exit and redraws the connection line. Dead or destroyed
        /// objects and an exit that is already releasing are refused. A different previous exit is
        /// unregistered first, which can destroy that exit if this was its last transporter. The
        /// connected sound plays only when the link changed to a new exit.
        /// </summary>
        public bool TrySetExit(TransporterExitObject exit)
        {
            if (!IsLeaseValid || IsPivotDestroyed || !pivot || exit == null || !exit.IsLeaseValid || !exit.pivot ||
                !exit.CanLinkTransporter())
            {
                return false;
            }

            var previousExit = _exit;
            if (_exit != null && _exit != exit)
            {
                _exit.UnregisterTransporter(this);
            }

            _exit = exit;
            var startPosition = pivot.transform.position;
            var endPosition = exit.pivot.transform.position;
            _distance = Vector3.Distance(startPosition, endPosition);

            ClearLineRender();
            _lineRenderSystem ??= new LineRenderSystem();
            _lineRenderSystem.Render(pivot.transform, startPosition, endPosition, 0.02f).Forget();
            exit.RegisterTransporter(this);
            TryStartWorking();
            // Confirms that the exit is still the one held after registration and the work start.
            var linked = _exit == exit;
            if (linked && previousExit != exit)
            {
                UISoundPlayer.Instance?.PlayConnectedSE(true);
            }
            return linked;
        }

        /// <summary>
        /// Called by an exit as it is destroyed. Work stops and the link and line are dropped.
        /// Then, unless the game is ending, the transporter is picked up through its FamDestroyer
        /// using the player inventory's depositor.
        /// </summary>
        public void DetachExitReference(TransporterExitObject exit)
        {
            if (!IsLeaseValid || _exit != exit)
            {
                return;
            }

            StopWorking();
            _exit = null;
            ClearLineRender();
            if (!pivot)
            {
                return;
            }

            if (!GameStateManager.Instance || GameStateManager.Instance.IsEndingGame())
            {
                return;
            }

            if (pivot.TryGetComponent(out FamDestroyer destroyer))
            {
                destroyer.PickUpAndGetItemID(InventoryManager.playerInventory.GetDepositor(), conveyorTransportManager,
                    false);
            }
        }

        public override async UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo)
        {
            // The connection is rechecked after the await, since it may have been replaced or
            // removed while the base call was pending.
            await base.Connect(myDir, neighbourObj, neighbourIo);
            if (IsPivotDestroyed || !IsLeaseValid || !IsCurrentConnection(myDir, neighbourObj))
            {
                return;
            }

            // Only neighbours with an output port become the source; other neighbours stay
            // connected without a binding.
            if (neighbourObj is not IIoPortOut outPort)
            {
                return;
            }

            _sourceRevision++;
            _sourceBinding = new SourceBinding(outPort, neighbourObj, myDir, _sourceRevision);
            TryStartWorking();
        }

        public override void Disconnect(Direction4 dir)
        {
            // Evaluated before the base call, while the slot for dir still holds the neighbour, so
            // that only losing the bound source clears the binding.
            var disconnectedSource = _sourceBinding.SourceObject != null && _sourceBinding.Direction == dir &&
                                     _sourceBinding.SourceObject == GetConnectionObject(dir);
            base.Disconnect(dir);
            if (disconnectedSource)
            {
                InvalidateSourceBinding();
            }
        }

        /// <summary>
        /// Starts the work loop when an exit is linked and the renderer exists. The entry position
        /// is captured first so that moves have a start point. If the base BeginWorking refuses,
        /// the working flag is rolled back. Evaluation then runs immediately instead of waiting for
        /// the first tick.
        /// </summary>
        private void TryStartWorking()
        {
            if (_exit == null || !_exit.IsLeaseValid || _isWorking || IsPivotDestroyed || !IsLeaseValid)
            {
                return;
            }

            if (!TryCaptureEntryPosition())
            {
                return;
            }

            _isWorking = true;
            SetWorkState(WorkState.Evaluate);
            if (!BeginWorking())
            {
                _isWorking = false;
                return;
            }

            SetAnimationSpeed(GetWorkSpeedForProgress());
            EvaluateNextWork();
        }

        /// <summary>
        /// Input port entry point: deposits into the pick-up inventory only while an exit is
        /// linked, and reports the deposit's success flag.
        /// </summary>
        public bool TryReceive(ItemCount itemCount)
        {
            if (_exit == null || IsPivotDestroyed || !IsLeaseValid)
            {
                return false;
            }

            var depositor = GetInventory().GetDepositor();
            return depositor.Deposit(itemCount).Item1;
        }

        /// <summary>
        /// One work tick. Losing any precondition, including the renderer, stops work. Each state
        /// advances its own progress and, on completion, starts the next phase. After ReturningEnd
        /// the renderer snaps to the entry position and the cycle is evaluated again.
        /// </summary>
        public void TickWork(float deltaTime)
        {
            if (!_isWorking || IsPivotDestroyed || !IsLeaseValid || !TryGetRendererTransform(out _))
            {
                StopWorking();
                return;
            }

            var workSpeed = GetWorkSpeedForProgress();
            SetAnimationSpeed(workSpeed);
            switch (_workState)
            {
                case WorkState.Evaluate:
                    EvaluateNextWork();
                    break;
                case WorkState.Missing:
                    // Idle wait of 2 units before checking for items again.
                    if (AdvancePhase(deltaTime, workSpeed, 2f))
                    {
                        SetWorkState(WorkState.Evaluate);
                        EvaluateNextWork();
                    }

                    break;
                case WorkState.PickBeforeTransfer:
                    AdvancePickBeforeTransfer(deltaTime, workSpeed);
                    break;
                case WorkState.PickAfterTransfer:
                    if (AdvancePhase(deltaTime, workSpeed, 1.5f))
                    {
                        BeginGoing();
                    }

                    break;
                case WorkState.GoingStart:
                    if (AdvancePhase(deltaTime, workSpeed, 2f))
                    {
                        BeginMove(false);
                    }

                    break;
                case WorkState.GoingMove:
                    AdvanceMove(deltaTime, workSpeed, false);
                    break;
                case WorkState.GoingEnd:
                    if (AdvancePhase(deltaTime, workSpeed, 1f))
                    {
                        BeginPutOrReturn();
                    }

                    break;
                case WorkState.PutBeforeTransfer:
                    AdvancePutBeforeTransfer(deltaTime, workSpeed);
                    break;
                case WorkState.PutAfterTransfer:
                    if (AdvancePhase(deltaTime, workSpeed, 0.5f))
                    {
                        ContinuePutOrReturn();
                    }

                    break;
                case WorkState.ReturningStart:
                    if (AdvancePhase(deltaTime, workSpeed, 2f))
                    {
                        BeginMove(true);
                    }

                    break;
                case WorkState.ReturningMove:
                    AdvanceMove(deltaTime, workSpeed, true);
                    break;
                case WorkState.ReturningEnd:
                    if (AdvancePhase(deltaTime, workSpeed, 1f))
                    {
                        SetRendererPosition(_entryPosition);
                        SetWorkState(WorkState.Evaluate);
                        EvaluateNextWork();
                    }

                    break;
            }
        }

        public void OnWorkTickException()
        {
            StopWorking();
        }

        /// <summary>
        /// Chooses the next cycle. Items left in the delivery inventory, for example after a stop
        /// mid-trip, go straight to the exit without a new pick. Otherwise work needs an item in
        /// the pick-up inventory or in the bound source; with neither, the transporter waits in
        /// Missing.
        /// </summary>
        private void EvaluateNextWork()
        {
            if (!IsExitAvailable(_exit))
            {
                StopWorking();
                return;
            }

            if (HasDeliveryItem())
            {
                _carryingItemPreview?.Enable(true);
                BeginGoing();
                return;
            }

            var hasEntryItem = HasEntryItem();
            var hasSourceItem = IsValidSourceBinding(_sourceBinding) && IsTargetHasAny(_sourceBinding.Source);
            if (!hasEntryItem && !hasSourceItem)
            {
                EnterMissing(false);
                return;
            }

            // Taking the snapshot here means a rebinding during the pick phase makes this pick's
            // source invalid.
            _pickSourceSnapshot = _sourceBinding;
            _animController?.SetAnimGather();
            SetWorkState(WorkState.PickBeforeTransfer);
        }

        private void AdvancePickBeforeTransfer(float deltaTime, float workSpeed)
        {
            if (!AdvancePhase(deltaTime, workSpeed, 0.5f))
            {
                return;
            }

            // Transfers can call back into this object, so the state is rechecked before
            // continuing.
            var transferred = PickItemsIntoDelivery(_pickSourceSnapshot);
            if (!_isWorking || IsPivotDestroyed || !IsLeaseValid)
            {
                return;
            }

            // Nothing was picked despite the earlier check, so the immediate missing animation is
            // used.
            if (transferred <= 0)
            {
                _carryingItemPreview?.Enable(false);
                EnterMissing(true);
                return;
            }

            _carryingItemPreview?.Enable(true);
            SetWorkState(WorkState.PickAfterTransfer);
        }

        /// <summary>
        /// Makes up to the pick-up count of moves from the pick-up inventory into the delivery
        /// inventory and returns how many succeeded. When the pick-up inventory is empty, it first
        /// asks the snapshotted source for an item, which arrives through TryReceive; conveyors are
        /// skipped because they deliver through Pull. Example: count 3, a source holding one item
        /// and an empty inventory. The first pass pulls that item and moves it, the second pass
        /// finds the source empty and stops, and the result is 1.
        /// </summary>
        private int PickItemsIntoDelivery(SourceBinding sourceSnapshot)
        {
            var transferred = 0;
            var takeCount = GetTakeCount();
            for (var i = 0; i < takeCount; i++)
            {
                if (!HasEntryItem())
                {
                    if (sourceSnapshot.Source is ConveyorObject ||
                        !IsValidSourceBinding(sourceSnapshot) ||
                        !sourceSnapshot.Source.TryOutputAny(this))
                    {
                        break;
                    }

                    if (!_isWorking || IsPivotDestroyed || !IsLeaseValid)
                    {
                        return transferred;
                    }
                }

                if (!ItemTransferHelper.TryOutputAny(GetInventory(), _deliveryInventory))
                {
                    break;
                }

                transferred++;
            }

            return transferred;
        }

        private void BeginGoing()
        {
            if (!IsExitAvailable(_exit))
            {
                StopWorking();
                return;
            }

            // The trip exit and its position are frozen so that later exit changes do not alter
            // the path of this trip. The distance is measured from the entry position rather than
            // from the pivot.
            _tripExit = _exit;
            _tripExitPosition = _tripExit.pivot.transform.position;
            _tripDistance = Vector3.Distance(_entryPosition, _tripExitPosition);
            _animController?.SetAnimWorkingStart();
            SetWorkState(WorkState.GoingStart);
        }

        private void BeginMove(bool returning)
        {
            // Only the outbound move checks the exit, and only while the trip exit is still the
            // linked one; a return always proceeds.
            if (!returning && _tripExit == _exit && !IsExitAvailable(_tripExit))
            {
                StopWorking();
                return;
            }

            _moveFrom = returning ? _tripExitPosition : _entryPosition;
            _moveTo = returning ? _entryPosition : _tripExitPosition;
            // Facing follows the direction of the move vector.
            var direction = DirectionCalc.GetDirectionFromVector(_moveTo - _moveFrom);
            _animController?.GetSkeletonAnimation();
            SetVisualDirection(direction);
            _animController?.SetAnimWorkingLoop();
            SetWorkState(returning ? WorkState.ReturningMove : WorkState.GoingMove);
        }

        private void AdvanceMove(float deltaTime, float workSpeed, bool returning)
        {
            // Duration scales with trip distance. Progress is normalized for interpolation, and
            // completion snaps the renderer exactly to the target.
            var duration = MoveTimePerOneGrid * _tripDistance;
            var completed = _workProgress.Advance(deltaTime, workSpeed, duration);
            SetRendererPosition(completed
                ? _moveTo
                : Vector3.Lerp(_moveFrom, _moveTo, _workProgress.GetNormalized(duration)));
            if (!completed)
            {
                return;
            }

            _animController?.SetAnimWorkingEnd();
            SetWorkState(returning ? WorkState.ReturningEnd : WorkState.GoingEnd);
        }

        /// <summary>
        /// Arrival at the exit. Work stops if the exit is gone, the transporter returns
        /// empty-handed when nothing is carried, and otherwise a put phase starts.
        /// </summary>
        private void BeginPutOrReturn()
        {
            _putExit = _exit;
            if (_putExit == _exit && !IsExitAvailable(_putExit))
            {
                StopWorking();
                return;
            }

            if (!HasDeliveryItem())
            {
                BeginReturning();
                return;
            }

            _carryingItemPreview?.Enable(true);
            _animController?.SetAnimPut();
            SetWorkState(WorkState.PutBeforeTransfer);
        }

        /// <summary>
        /// After 1.5 units, moves up to the pick-up count from the delivery inventory into the put
        /// exit's inventory, stopping early if the exit refuses. GetTakeCount is read on every
        /// pass, so a parameter change takes effect at once.
        /// </summary>
        private void AdvancePutBeforeTransfer(float deltaTime, float workSpeed)
        {
            if (!AdvancePhase(deltaTime, workSpeed, 1.5f))
            {
                return;
            }

            if (_putExit == _exit && !IsExitAvailable(_putExit))
            {
                StopWorking();
                return;
            }

            _carryingItemPreview?.Enable(false);
            for (var i = 0; i < GetTakeCount(); i++)
            {
                if (!ItemTransferHelper.TryOutputAny(_deliveryInventory, _putExit.GetInventory()))
                {
                    break;
                }

                if (!_isWorking || IsPivotDestroyed || !IsLeaseValid)
                {
                    return;
                }
            }

            SetWorkState(WorkState.PutAfterTransfer);
        }

        /// <summary>
        /// If the exit refused part of the load, another put phase follows, so the transporter
        /// stays at the exit until the delivery inventory is empty.
        /// </summary>
        private void ContinuePutOrReturn()
        {
            if (!HasDeliveryItem())
            {
                BeginReturning();
                return;
            }

            _carryingItemPreview?.Enable(true);
            _animController?.SetAnimPut();
            SetWorkState(WorkState.PutBeforeTransfer);
        }

        private void BeginReturning()
        {
            _animController?.SetAnimWorkingStart();
            SetWorkState(WorkState.ReturningStart);
        }

        private void EnterMissing(bool immediate)
        {
            if (immediate)
            {
                _animController?.SetAnimMissingImmediate();
            }
            else
            {
                _animController?.SetAnimMissing();
            }

            SetWorkState(WorkState.Missing);
        }

        private bool AdvancePhase(float deltaTime, float workSpeed, float requiredWork)
        {
            return _workProgress.Advance(deltaTime, workSpeed, requiredWork);
        }

        /// <summary>
        /// Every phase starts its progress at zero.
        /// </summary>
        private void SetWorkState(WorkState state)
        {
            _workProgress.Reset();
            _workState = state;
        }

        private void SetAnimationSpeed(float workSpeed)
        {
            if (_lastAnimationSpeed == workSpeed)
            {
                return;
            }

            _lastAnimationSpeed = workSpeed;
            _animController?.SetTimeScale(workSpeed);
        }

        /// <summary>
        /// Ensures a positive time scale so that the end animation plays even if the speed was
        /// never set or was zero.
        /// </summary>
        private void SetWorkingEndAnimation()
        {
            if (!_animController)
            {
                return;
            }

            if (_lastAnimationSpeed <= 0f || float.IsNaN(_lastAnimationSpeed) || float.IsInfinity(_lastAnimationSpeed))
            {
                _animController.SetTimeScale(1f);
                _lastAnimationSpeed = 1f;
            }

            _animController.SetAnimWorkingEnd();
        }

        /// <summary>
        /// Uses the grid's x and z with the renderer's current height, which keeps the sprite's
        /// vertical offset.
        /// </summary>
        private bool TryCaptureEntryPosition()
        {
            var grid = GetAddressGrid();
            if (grid == null || !TryGetRendererTransform(out var rendererTransform))
            {
                return false;
            }

            var gridPosition = grid.WorldPosition;
            _entryPosition = new Vector3(gridPosition.x, rendererTransform.position.y, gridPosition.z);
            return true;
        }

        private bool TryGetRendererTransform(out Transform rendererTransform)
        {
            // Uses Unity's object truthiness, so a destroyed renderer counts as missing.
            rendererTransform = _renderer ? _renderer.transform : null;
            return rendererTransform;
        }

        private void SetRendererPosition(Vector3 position)
        {
            if (TryGetRendererTransform(out var rendererTransform))
            {
                rendererTransform.position = position;
            }
        }

        /// <summary>
        /// Puts the renderer back on its own cell at the captured height.
        /// </summary>
        private void ResetRendererToEntry()
        {
            if (GetAddressGrid() == null || !TryGetRendererTransform(out var rendererTransform))
            {
                return;
            }

            var gridPosition = GetAddressGrid().WorldPosition;
            rendererTransform.position = new Vector3(gridPosition.x, _entryPosition.y, gridPosition.z);
        }

        /// <summary>
        /// The connections array is indexed by direction, and Item1 is the neighbour, compared by
        /// reference.
        /// </summary>
        private bool IsCurrentConnection(Direction4 direction, ConnectableObject expected)
        {
            var index = (int)direction;
            return index >= 0 && index < connections.Length && ReferenceEquals(connections[index].Item1, expected);
        }

        private ConnectableObject GetConnectionObject(Direction4 direction)
        {
            var index = (int)direction;
            return index >= 0 && index < connections.Length ? connections[index].Item1 : null;
        }

        /// <summary>
        /// A snapshot is valid only while all of these hold: it matches the live binding in
        /// revision, direction, port and object; the object's lease holds; and the neighbour is
        /// still connected in that direction.
        /// </summary>
        private bool IsValidSourceBinding(SourceBinding binding)
        {
            if (binding.Source == null || binding.SourceObject == null || !binding.SourceObject.IsLeaseValid)
            {
                return false;
            }

            if (binding.Revision != _sourceRevision || binding.Direction != _sourceBinding.Direction ||
                !ReferenceEquals(binding.Source, _sourceBinding.Source) ||
                !ReferenceEquals(binding.SourceObject, _sourceBinding.SourceObject))
            {
                return false;
            }

            return IsCurrentConnection(binding.Direction, binding.SourceObject);
        }

        private void InvalidateSourceBinding()
        {
            _sourceRevision++;
            _sourceBinding = default;
        }

        /// <summary>
        /// Conveyor sources report through the pick-up inventory because their items arrive via
        /// Pull. Craftable sources count only finished results.
        /// </summary>
        private bool IsTargetHasAny(IIoPortOut target)
        {
            if (target is ConveyorObject)
            {
                return HasEntryItem();
            }

            if (target is ICraftAble craftAble)
            {
                return craftAble.HasAnyResult();
            }

            return target.HasAny();
        }

        private bool HasEntryItem()
        {
            return GetInventory().GetDB().GetAnyContainsIndex().Item1;
        }

        private bool HasDeliveryItem()
        {
            return _deliveryInventory.GetDB().GetAnyContainsIndex().Item1;
        }

        private static bool IsExitAvailable(TransporterExitObject exit)
        {
            return exit != null && exit.IsLeaseValid && exit.pivot;
        }

        private void ClearLineRender()
        {
            if (_lineRenderSystem == null)
            {
                return;
            }

            _lineRenderSystem.DisposeLines();
            _lineRenderSystem = null;
        }

        /// <summary>
        /// Stops the cycle and resets the trip but keeps the carried load. The preview stays
        /// visible while the delivery inventory still holds items, and the next EvaluateNextWork
        /// delivers them first. The end animation plays only if work was running.
        /// </summary>
        public override void StopWorking()
        {
            var wasWorking = _isWorking;
            _isWorking = false;
            _workProgress.Reset();
            _tripExit = null;
            _putExit = null;
            if (!IsPivotDestroyed && IsLeaseValid)
            {
                ResetRendererToEntry();
                if (wasWorking)
                {
                    SetWorkingEndAnimation();
                }

                _carryingItemPreview?.Enable(HasDeliveryItem());
            }

            _lastAnimationSpeed = float.NaN;
            base.StopWorking();
        }

        /// <summary>
        /// Conveyor intake. Items are accepted only when the bound source is a conveyor and the
        /// pushing slot belongs to that conveyor's grid address, and intake pauses during a pick
        /// whose snapshot is stale. The puller reports whether one of the terminal item fits. After
        /// a successful push, the slot view returns to the pool before the item is deposited.
        /// </summary>
        public void Pull(IConveyorSlotPusher pullSource, float pullDistance = 1f)
        {
            if (_exit == null || !IsValidSourceBinding(_sourceBinding))
            {
                return;
            }

            if (_sourceBinding.SourceObject is not ConveyorObject)
            {
                return;
            }

            var sourceGrid = _sourceBinding.SourceObject.GetAddressGrid();
            if (pullSource is not IConveyorTerminalItemProvider terminalProvider || sourceGrid == null ||
                terminalProvider.SourceGlobalAddress != sourceGrid.GlobalAddress)
            {
                return;
            }

            if (_workState == WorkState.PickBeforeTransfer &&
                _pickSourceSnapshot.Revision != _sourceBinding.Revision)
            {
                return;
            }

            var inventoryDepositor = GetInventory().GetDB().GetDepositor();
            var canDeposit = inventoryDepositor.CanDeposit(terminalProvider.CheckTerminalItemID(), 1, true);
            var pushResult = pullSource.Push(canDeposit, pullDistance);
            if (pushResult.Count <= 0)
            {
                return;
            }

            ConveyorSlotViewPool.Instance.Release(pushResult.View);
            pulledItem.SetItemID(pushResult.ItemId);
            pulledItem.SetCount(pushResult.Count);
            inventoryDepositor.Deposit(pulledItem);
        }

        /// <summary>
        /// Tears down in order: stop work, drop the source binding and the line, then unregister
        /// from the exit, which may release that exit if this was its last transporter.
        /// </summary>
        public override void OnPivotDestruction()
        {
            StopWorking();
            InvalidateSourceBinding();
            ClearLineRender();
            if (_exit != null)
            {
                _exit.UnregisterTransporter(this);
                _exit = null;
            }

            _carryingItemPreview?.Dispose();
            _carryingItemPreview = null;
            base.OnPivotDestruction();
        }

        /// <summary>
        /// The phases of one cycle. The required work of each timed phase is set in TickWork and
        /// its helpers.
        /// </summary>
        private enum WorkState
        {
            Evaluate,
            Missing,
            PickBeforeTransfer,
            PickAfterTransfer,
            GoingStart,
            GoingMove,
            GoingEnd,
            PutBeforeTransfer,
            PutAfterTransfer,
            ReturningStart,
            ReturningMove,
            ReturningEnd
        }

        /// <summary>
        /// Immutable snapshot of a source connection. The revision ties it to the binding that was
        /// current when it was made.
        /// </summary>
        private readonly struct SourceBinding
        {
            public SourceBinding(IIoPortOut source, ConnectableObject sourceObject, Direction4 direction, int revision)
            {
                Source = source;
                SourceObject = sourceObject;
                Direction = direction;
                Revision = revision;
            }

            public IIoPortOut Source { get; }
            public ConnectableObject SourceObject { get; }
            public Direction4 Direction { get; }
            public int Revision { get; }
        }
    }
}
