/*
 * Models belt-conveyor cells on a grid and links them into transport routes. ConveyorRouteMap
 * keeps conveyor cells and other map objects in two dictionaries keyed by address. After every
 * registration or removal it has ConveyorRouteFinder rebuild all links from scratch, then raises
 * RoutesChanged. The finder sets each cell's pull sources from neighbouring conveyors and I/O
 * objects, feeds the connections into the shared ConveyorTransportPlan given to the updater, and
 * records deduplicated flow edges. Each ConveyorRouteCell holds nine slots whose items move by
 * pulling from its sources. That movement is paced by a budget prepared once per budget version
 * and consumed in steps of at most one slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Map.Directions;
using Map.MapObjects;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace Map.FieldItem
{
    /// <summary>
    /// グリッドに置かれたベルトコンベア単体の経路リンクと、そのグリッド上で動くスロット配列
    /// </summary>
    public class ConveyorRouteCell : IConveyorSlotPusher, IConveyorSlotPullerRoute, IConveyorSlotPuller, IConveyorTerminalItemProvider, IDisposable
    {
        /// <summary>
        /// Family object whose local parameter modifiers can change this cell's transport speed;
        /// when it is null the global speed is used unchanged.
        /// </summary>
        private FamObject _conveyorFamObject;
        /// <summary>
        /// Version of the last prepared budget; PrepareMovementBudget recomputes only when the
        /// caller passes a different version, so repeated calls within one version return the
        /// cached amount.
        /// </summary>
        private int _movementBudgetVersion;
        /// <summary>
        /// Movement still available for the current version, drawn down by ConsumeMovementBudget in
        /// steps of at most 1.0.
        /// </summary>
        private float _remainingMovementBudget;

        /// <summary>グリッド中心座標</summary>
        public Vector2Int GlobalAddress { get; private set; }
        /// <summary>
        /// A cell reports its own grid address as the source address.
        /// </summary>
        public Vector2Int SourceGlobalAddress => GlobalAddress;
        
        /// <summary>ゲーム空間でのワールド座標</summary>
        public Vector3 WorldPosition { get; private set; }

        /// <summary>進む方向</summary>
        public Direction4 GoingDirection { get; private set; }

        public FamType ConveyorType { get; private set; } 
        public void SetConveyorType(FamType conveyorType)
        {
            ConveyorType = conveyorType;
        }

        public FamObject GetConveyorFamObject()
        {
            return _conveyorFamObject;
        }

        /// <summary>
        /// Slot distance available per frame as fixed by the last PrepareMovementBudget; set to
        /// zero on the old cell by MoveTransportStateTo.
        /// </summary>
        public float PreparedMoveSlotPerFrame { get; private set; }

        public void SetConveyorFamObject(FamObject conveyorFamObject)
        {
            _conveyorFamObject = conveyorFamObject;
        }

        /// <summary>
        /// The budget is transport count per second times 5 times deltaTime, floored at zero, and
        /// the remaining budget is reset to it. Example: 2 per second with deltaTime 0.1 gives 1.0,
        /// and a negative speed gives 0. A second call with the same version returns the cached
        /// value without refilling the remaining budget.
        /// </summary>
        public float PrepareMovementBudget(
            int movementBudgetVersion,
            FamRuntimeParam globalTransportParam,
            float globalTransportCountPerSec,
            float deltaTime)
        {
            if (_movementBudgetVersion == movementBudgetVersion)
            {
                return PreparedMoveSlotPerFrame;
            }

            _movementBudgetVersion = movementBudgetVersion;
            // Without a fam object the global value applies as is.
            var transportCountPerSec = _conveyorFamObject?.ApplyLocalParamModifiers(
                FamParamName.TransportCountPerSec, globalTransportParam, globalTransportCountPerSec)
                ?? globalTransportCountPerSec;
            PreparedMoveSlotPerFrame = Math.Max(0f, transportCountPerSec * 5f * deltaTime);
            _remainingMovementBudget = PreparedMoveSlotPerFrame;
            return PreparedMoveSlotPerFrame;
        }

        /// <summary>
        /// Moves the cell by up to one slot per call and returns the distance. Example: a remaining
        /// budget of 2.5 yields 1, 1, 0.5 and then 0 on successive calls. Pull runs only for a
        /// positive amount.
        /// </summary>
        public float ConsumeMovementBudget()
        {
            var movementAmount = Math.Clamp(_remainingMovementBudget, 0f, 1f);
            if (movementAmount <= 0f)
            {
                _remainingMovementBudget = 0f;
                return 0f;
            }

            _remainingMovementBudget = Math.Max(0f, _remainingMovementBudget - movementAmount);
            Pull(movementAmount);
            return movementAmount;
        }

        /// <summary>コンベアのスロット、スロットは9個で固定</summary>
        protected readonly ConveyorSlotLogic[] _slots = new ConveyorSlotLogic[9];
    
        /// <summary>
        /// ベルトコンベアのスロット、移動距離。
        /// 0.0f～1.0fで表す、例えば半分移動していたら0.5fになる
        /// </summary>
        protected readonly float[] _slotTransportProgress = new float[9];

        /// <summary>
        /// World-space center of each slot, recomputed from WorldPosition and GoingDirection
        /// whenever the direction changes.
        /// </summary>
        protected readonly Vector3[] _slotPositions = new Vector3[9];
        
        /// <summary>ベルトコンベアの子グリッド4辺中点の座標</summary>
        protected readonly Vector3[] _edgePositions = new Vector3[4];

        /// <summary>
        /// Pushers this cell pulls from, indexed by RelativeDirection cast to int; cleared and set
        /// again on every route rebuild.
        /// </summary>
        protected readonly IConveyorSlotPusher[] _pullSources = new IConveyorSlotPusher[4];

        /// <summary>
        /// Link table built in CreateSlots: entry i lists the slots linked to slot i in the diagram
        /// there; slots 6 to 8 have no entry.
        /// </summary>
        protected int[][] _slotLinkIDs;

        /// <summary>
        /// Edge points depend only on the world position, so they are computed once here. Slot
        /// positions also depend on the heading, which is assigned above before CreateSlots uses
        /// it.
        /// </summary>
        public ConveyorRouteCell(Vector2Int globalAddress, Direction4 goingDirection, FamType conveyorType, Vector3 worldPosition, FamObject conveyorFamObject)
        {
            GlobalAddress = globalAddress;
            GoingDirection = goingDirection;
            ConveyorType = conveyorType;
            WorldPosition = worldPosition;
            _conveyorFamObject = conveyorFamObject;
            
            ConveyorSlotMathUtil.CalcEdgePositions(worldPosition, _edgePositions);
            CreateSlots();
        }

        /// <summary>スロットを作り、スロット間のリンクを設定する</summary>
        private void CreateSlots()
        {
            // Every slot starts empty, with item "None", count 0 and zero progress.
            for (var i = 0; i < 9; i++)
            {
                _slots[i] = new ConveyorSlotLogic();
                _slotTransportProgress[i] = 0.0f;
            }
            
            /*
            こんなふうに進む
            [6][7][8]
            [3][4][5]
            S0[1][2]
            
            こんなリンク
            1←S0
            2←1
            3←2
            4←2
            5←2
            6←3
            7←4
            8←5
             */
            _slotLinkIDs = new int[6][];
            // Slot 0 is the terminal slot that Push and CheckTerminalItemID read.
            _slotLinkIDs[0] = new[] { 1 };
            _slotLinkIDs[1] = new[] { 2 };
            _slotLinkIDs[2] = new[] { 3,4,5 }; //ここだけ分岐
            _slotLinkIDs[3] = new[] { 6 };
            _slotLinkIDs[4] = new[] { 7 };
            _slotLinkIDs[5] = new[] { 8 };
            
            // Positions are set last because they use GoingDirection, which the constructor
            // assigns before calling CreateSlots.
            SetSlotPositions();
        }

        /// <summary>
        /// A later call for the same side replaces the earlier source.
        /// </summary>
        public void SetPullSource(IConveyorSlotPusher source, RelativeDirection relativeDirection)
        {
            _pullSources[(int)relativeDirection] = source;
        }

        /// <summary>
        /// The route finder calls this before relinking, so neighbours from the previous layout are
        /// dropped.
        /// </summary>
        public void ClearPullSource()
        {
            for (var i = 0; i < _pullSources.Length; i++) _pullSources[i] = null;
        }

        /// <summary>シミュレーション更新。スロット移動させて、吸出ししてくる。</summary>
        public virtual void Pull(float pullDistance)
        {
            // Movement and pulling from the four sources are delegated; the cell supplies its slot
            // state, link table, heading and geometry.
            ConveyorSlotPullUtil.PullFromConveyor(_pullSources, _slots, _slotTransportProgress, _slotLinkIDs, pullDistance, GoingDirection, _slotPositions, _edgePositions);
        }

        /// <summary>
        /// Reports the item in slot 0, the same slot that Push hands out from.
        /// </summary>
        public string CheckTerminalItemID()
        {
            return _slots[0].ItemID;
        }

        public PushResult Push(bool isPullerEmpty, float movementAmount)
        {
            return ConveyorSlotPushUtil.PushFromTerminalSlot(_slotTransportProgress, _slots[0], isPullerEmpty, movementAmount);
        }

        /// <summary>
        /// Slot positions must be recomputed before the refresh, which places views using
        /// _slotPositions.
        /// </summary>
        public void SetDirection(Direction4 dir)
        {
            GoingDirection = dir;
            SetSlotPositions();
            RefreshTransportViews();
        }

        /// <summary>
        /// Hands all slot contents, progress and budget state to a cell at the same address,
        /// leaving this cell with new empty slots and zero budget. Passing the same cell does
        /// nothing; null or a different address throws.
        /// </summary>
        public void MoveTransportStateTo(ConveyorRouteCell destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            if (ReferenceEquals(this, destination))
            {
                return;
            }

            if (GlobalAddress != destination.GlobalAddress)
            {
                throw new ArgumentException("Transport state can only move between cells at the same address.", nameof(destination));
            }

            // Slot objects move by reference together with their views, and this cell gets new
            // empty slots. A later Dispose of this cell therefore releases none of the moved
            // views.
            for (var i = 0; i < _slots.Length; i++)
            {
                destination._slots[i] = _slots[i];
                destination._slotTransportProgress[i] = _slotTransportProgress[i];
                _slots[i] = new ConveyorSlotLogic();
                _slotTransportProgress[i] = 0.0f;
            }

            // Copying the version keeps the destination from recomputing and refilling its budget
            // within the same version.
            destination._movementBudgetVersion = _movementBudgetVersion;
            destination.PreparedMoveSlotPerFrame = PreparedMoveSlotPerFrame;
            destination._remainingMovementBudget = _remainingMovementBudget;
            PreparedMoveSlotPerFrame = 0.0f;
            _remainingMovementBudget = 0.0f;
            // Only the destination's views are refreshed, placing the moved views at its own slot
            // positions.
            destination.RefreshTransportViews();
        }

        private void SetSlotPositions()
        {
            for (var i = 0; i < 9; i++)
            {
                _slotPositions[i] = ConveyorSlotMathUtil.GetSlotCenterPosition(WorldPosition, i, GoingDirection);
            }
        }

        /// <summary>
        /// Virtual so subclasses can extend it; the base version reassigns view edges for the
        /// current heading and then moves the views.
        /// </summary>
        protected virtual void RefreshTransportViews()
        {
            ConveyorSlotViewUtil.RefreshViewEdgesAfterRotate(_slots, GoingDirection, _edgePositions, _slotPositions);
            UpdateView();
        }

        /// <summary>
        /// Only slots holding at least one item move their view; empty slots are skipped even if
        /// they still hold a view reference.
        /// </summary>
        public void UpdateView()
        {
            for (var i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot.Count > 0)
                {
                    slot.View?.Move(_slotTransportProgress[i], _slotPositions[i]);
                }
            }
        }

        /// <summary>
        /// Returns each slot's view to the shared pool; a slot without a view, or a missing pool
        /// instance, is skipped.
        /// </summary>
        public void Dispose()
        {
            foreach (var s in _slots)
            {
                var view = s.View;
                if (view) ConveyorSlotViewPool.Instance?.Release(view);
            }
        }
    }

    /// <summary>
    /// グリッド上のベルトコンベアをつなげて経路を作る
    /// </summary>
    public class ConveyorRouteFinder
    {
        /// <summary>
        /// Given to the updater once in the constructor and rebuilt on each CreateRoutes, so the
        /// updater keeps the same reference.
        /// </summary>
        private readonly ConveyorTransportPlan _transportPlan = new();
        private readonly List<ConveyorRouteCell> _cells = new();
        private readonly List<ConveyorTransportConnection> _connections = new();
        private readonly List<ConveyorTerminalConnection> _terminalConnections = new();
        /// <summary>
        /// Edges gathered while linking; they become _flowEdges only after the plan is rebuilt,
        /// because loop detection queries the new plan.
        /// </summary>
        private readonly List<PendingFlowEdge> _pendingFlowEdges = new();
        private readonly List<ConveyorFlowEdge> _flowEdges = new();
        /// <summary>
        /// Keys of recorded edges, keeping one flow edge per pair of endpoints.
        /// </summary>
        private readonly HashSet<ConveyorFlowEdgeKey> _flowEdgeKeys = new();

        public ConveyorRouteFinder(ConveyorTransportUpdater updater)
        {
            updater.SetRoute(_transportPlan);
        }

        /// <summary>搬送元と搬送先のペアをすべて返す。</summary>
        public IReadOnlyList<ConveyorFlowEdge> GetFlowEdges()
        {
            return _flowEdges;
        }

        public ConveyorTransportPlan GetTransportPlan()
        {
            return _transportPlan;
        }

        /// <summary>アイテムの搬送ルートを作る</summary>
        public void CreateRoutes(
            Dictionary<Vector2Int, ConveyorRouteCell> conveyorRouteCells,
            Dictionary<Vector2Int, MapObject> otherObjects)
        {
            // Each rebuild starts from empty lists; nothing from the previous layout is reused.
            _cells.Clear();
            _connections.Clear();
            _terminalConnections.Clear();
            _pendingFlowEdges.Clear();
            _flowEdges.Clear();
            _flowEdgeKeys.Clear();

            // This first pass clears every cell's links before any are set. Clearing inside the
            // second pass would wipe pull sources that earlier cells had already set on their
            // neighbours.
            foreach (var (_, cell) in conveyorRouteCells)
            {
                _cells.Add(cell);
                cell.ClearPullSource();
                if (cell is SplitterRouteCell splitterCell)
                {
                    splitterCell.ResetOutputConnections();
                }
            }

            foreach (var (_, cell) in conveyorRouteCells)
            {
                // slot[0]が終端なので、ベルトコンベアの終端同士をつなぐと終端で吸い出ししてしまう
                // そのため、自分の終端側が近くのベルトコンベアの終端側になっていないか確認しないといけない
                ConnectExternalInputs(cell, otherObjects);

                // Splitters try all three outputs; ordinary cells output only forward.
                if (cell is SplitterRouteCell splitterCell)
                {
                    ConnectOutput(splitterCell, RelativeDirection.Forward, conveyorRouteCells, otherObjects);
                    ConnectOutput(splitterCell, RelativeDirection.Left, conveyorRouteCells, otherObjects);
                    ConnectOutput(splitterCell, RelativeDirection.Right, conveyorRouteCells, otherObjects);
                    continue;
                }

                ConnectOutput(cell, RelativeDirection.Forward, conveyorRouteCells, otherObjects);
            }

            // The plan must be rebuilt before BuildFlowEdges, which asks it about cyclic
            // connections.
            _transportPlan.Rebuild(_cells, _connections, _terminalConnections);
            BuildFlowEdges();
        }

        /// <summary>
        /// Links non-conveyor neighbours that push items into this cell. The front side is skipped,
        /// splitters accept only their back side, and the neighbour must be a pusher and a
        /// ConnectableObject allowing the connection in that direction.
        /// </summary>
        private void ConnectExternalInputs(
            ConveyorRouteCell destination,
            Dictionary<Vector2Int, MapObject> otherObjects)
        {
            foreach (var (mapDirection, directionVector) in DirectionCalc.DIRECTION4_VECTOR2_INT)
            {
                if (mapDirection == destination.GoingDirection) continue;

                var relative = DirectionCalc.GetRelativeDirection(destination.GoingDirection, mapDirection);
                if (relative == RelativeDirection.Invalid) continue;
                
                // 途中でそれることはできない
                if (destination is SplitterRouteCell && relative != RelativeDirection.Back) continue;

                // mapDirection points from the destination toward the neighbour, so the recorded
                // flow direction is its opposite.
                var source = destination.GlobalAddress + directionVector;
                if (!otherObjects.TryGetValue(source, out var sourceObject)) continue;
                if (sourceObject is not IConveyorSlotPusher sourcePusher) continue;
                if (sourceObject is not ConnectableObject { } connectableObject
                    || !connectableObject.CanConnect(mapDirection, IOPort.IOType.Input)) continue;

                destination.SetPullSource(sourcePusher, relative);
                _pendingFlowEdges.Add(new PendingFlowEdge(
                    CreateOtherEndpoint(
                        sourceObject,
                        source,
                        ConveyorFlowEndpointType.IOPortOut),
                    CreateConveyorEndpoint(destination),
                    DirectionCalc.GetOpposite(mapDirection),
                    destinationCell: destination));
            }
        }

        /// <summary>
        /// Connects one output side of source to its neighbour on that side. A conveyor cell there
        /// takes precedence; otherwise it must be a connectable object whose port facing the source
        /// is an input.
        /// </summary>
        private void ConnectOutput(
            ConveyorRouteCell source,
            RelativeDirection relativeOutput,
            Dictionary<Vector2Int, ConveyorRouteCell> conveyorRouteCells,
            Dictionary<Vector2Int, MapObject> otherObjects)
        {
            // Turns the relative output into a map direction from the cell's heading, then steps
            // one grid address that way.
            var direction = DirectionCalc.GetDirection4FromRelative(source.GoingDirection, relativeOutput);
            var destination = source.GlobalAddress + DirectionCalc.DIRECTION4_VECTOR2_INT[direction];
            // A splitter supplies a separate pusher per output side; a null pusher means nothing
            // is linked on that side.
            IConveyorSlotPusher sourcePusher = source is SplitterRouteCell splitterSource
                ? splitterSource.GetOutputPusher(relativeOutput)
                : source;
            if (sourcePusher == null) return;

            if (conveyorRouteCells.TryGetValue(destination, out var destinationConveyor))
            {
                var mapDirection = DirectionCalc.GetOpposite(direction);
                // needDirection is the side the source occupies, relative to the destination's
                // heading. Invalid and Forward are refused, so nothing is linked into a cell's
                // forward side.
                var needDirection = DirectionCalc.GetRelativeDirection(destinationConveyor.GoingDirection, mapDirection);
                if (needDirection == RelativeDirection.Invalid || needDirection == RelativeDirection.Forward)
                {
                    return;
                }

                // 横からくっついた場合はつなげない
                if (destinationConveyor is SplitterRouteCell && needDirection != RelativeDirection.Back)
                {
                    return;
                }
                
                // The link is stored on the destination, which pulls from the source; the
                // connection list gives the plan its cell-to-cell graph.
                destinationConveyor.SetPullSource(sourcePusher, needDirection);
                _connections.Add(new ConveyorTransportConnection(source, destinationConveyor));
                if (source is SplitterRouteCell outputTrackedSource)
                {
                    outputTrackedSource.NotifyOutputConnected(relativeOutput);
                }
                // Both cells are kept on the pending edge so loop detection can run later;
                // non-forward splitter outputs are flagged as branches.
                _pendingFlowEdges.Add(new PendingFlowEdge(
                    CreateConveyorEndpoint(source),
                    CreateConveyorEndpoint(destinationConveyor),
                    direction,
                    source,
                    destinationConveyor,
                    source is SplitterRouteCell && relativeOutput != RelativeDirection.Forward));
                return;
            }

            // With no conveyor there, the object must accept pulls and expose an input port facing
            // back toward the source.
            if (!otherObjects.TryGetValue(destination, out var otherObject)) return;
            if (otherObject is not IConveyorSlotPullerIOConnection pullerConnection) return;
            if (otherObject is not ConnectableObject { } connectableObject) return;
            if (connectableObject.GetIOByDirection(DirectionCalc.GetOpposite(direction)) != IOPort.IOType.Input) return;

            // Splitter side outputs into an object are wired onto the splitter through SetDirectIO
            // instead of becoming plan terminal connections; forward outputs and ordinary cells go
            // through the plan.
            if (source is SplitterRouteCell terminalSplitter)
            {
                terminalSplitter.NotifyOutputConnected(relativeOutput);
                if (relativeOutput == RelativeDirection.Left || relativeOutput == RelativeDirection.Right)
                {
                    terminalSplitter.SetDirectIO(relativeOutput, pullerConnection);
                }
                else
                {
                    _terminalConnections.Add(new ConveyorTerminalConnection(source, sourcePusher, pullerConnection));
                }
            }
            else
            {
                _terminalConnections.Add(new ConveyorTerminalConnection(source, sourcePusher, pullerConnection));
            }
            // The destination cell is null here, so this edge is never marked as a loop.
            _pendingFlowEdges.Add(new PendingFlowEdge(
                CreateConveyorEndpoint(source),
                CreateOtherEndpoint(
                    otherObject,
                    destination,
                    ConveyorFlowEndpointType.IOPortIn),
                direction,
                source,
                null,
                source is SplitterRouteCell && relativeOutput != RelativeDirection.Forward));
        }

        /// <summary>
        /// Converts pending edges in insertion order. An edge counts as a loop only when both ends
        /// are cells and the plan reports the connection as cyclic.
        /// </summary>
        private void BuildFlowEdges()
        {
            for (var i = 0; i < _pendingFlowEdges.Count; i++)
            {
                var edge = _pendingFlowEdges[i];
                var isLoop = edge.SourceCell != null
                    && edge.DestinationCell != null
                    && _transportPlan.IsCyclicConnection(edge.SourceCell, edge.DestinationCell);

                RecordFlowEdge(edge.From, edge.To, edge.FlowDirection, isLoop, edge.IsSplitterBranch);
            }
        }

        private static ConveyorFlowEndpoint CreateConveyorEndpoint(ConveyorRouteCell cell)
        {
            return new ConveyorFlowEndpoint(
                ConveyorFlowEndpointType.Conveyor,
                cell.GlobalAddress,
                cell.WorldPosition);
        }

        /// <summary>
        /// Uses the object's grid world position when it has a grid, else its transform position.
        /// </summary>
        private static ConveyorFlowEndpoint CreateOtherEndpoint(
            MapObject objectMap,
            Vector2Int address,
            ConveyorFlowEndpointType endpointType)
        {
            var worldPosition = objectMap.GetAddressGrid()?.WorldPosition
                ?? objectMap.Transform.position;
            return new ConveyorFlowEndpoint(
                endpointType,
                address,
                worldPosition);
        }

        /// <summary>
        /// Drops edges without a real direction (Invalid or Num) and any later edge between the
        /// same endpoints; the first one recorded keeps its direction and flags.
        /// </summary>
        private void RecordFlowEdge(
            ConveyorFlowEndpoint from,
            ConveyorFlowEndpoint to,
            Direction4 flowDirection,
            bool isLoop,
            bool isSplitterBranch)
        {
            if (flowDirection == Direction4.Invalid || flowDirection == Direction4.Num)
            {
                return;
            }

            var key = new ConveyorFlowEdgeKey(from, to);
            if (!_flowEdgeKeys.Add(key))
            {
                return;
            }

            _flowEdges.Add(new ConveyorFlowEdge(from, to, flowDirection, isLoop, isSplitterBranch));
        }

        private readonly struct PendingFlowEdge
        {
            public PendingFlowEdge(
                ConveyorFlowEndpoint from,
                ConveyorFlowEndpoint to,
                Direction4 flowDirection,
                ConveyorRouteCell sourceCell = null,
                ConveyorRouteCell destinationCell = null,
                bool isSplitterBranch = false)
            {
                From = from;
                To = to;
                FlowDirection = flowDirection;
                SourceCell = sourceCell;
                DestinationCell = destinationCell;
                IsSplitterBranch = isSplitterBranch;
            }

            public ConveyorFlowEndpoint From { get; }
            public ConveyorFlowEndpoint To { get; }
            public Direction4 FlowDirection { get; }
            public ConveyorRouteCell SourceCell { get; }
            public ConveyorRouteCell DestinationCell { get; }
            public bool IsSplitterBranch { get; }
        }

        /// <summary>
        /// Identity for deduplication: endpoint types and addresses only, so world positions,
        /// direction and flags never make two edges distinct.
        /// </summary>
        private readonly struct ConveyorFlowEdgeKey : IEquatable<ConveyorFlowEdgeKey>
        {
            private readonly ConveyorFlowEndpointType _fromType;
            private readonly ConveyorFlowEndpointType _toType;
            private readonly Vector2Int _fromAddress;
            private readonly Vector2Int _toAddress;

            public ConveyorFlowEdgeKey(ConveyorFlowEndpoint from, ConveyorFlowEndpoint to)
            {
                _fromType = from.Type;
                _toType = to.Type;
                _fromAddress = from.Address;
                _toAddress = to.Address;
            }

            public bool Equals(ConveyorFlowEdgeKey other)
            {
                return _fromType == other._fromType
                    && _toType == other._toType
                    && _fromAddress == other._fromAddress
                    && _toAddress == other._toAddress;
            }

            public override bool Equals(object obj)
            {
                return obj is ConveyorFlowEdgeKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(
                    _fromType,
                    _toType,
                    _fromAddress,
                    _toAddress);
            }
        }
    }

    /// <summary>
    /// フィールド上のベルトコンベアの配置情報と、それらをつなげたベルトコンベアの経路情報
    /// </summary>
    public class ConveyorRouteMap
    {
        private readonly ConveyorRouteFinder _routeFinder;
        private readonly Func<Vector2Int, Vector3> _getWorldPosition;

        public event Action RoutesChanged;

        /// <summary>
        /// Non-conveyor objects by grid address; one address can hold both a conveyor cell and
        /// another object.
        /// </summary>
        private readonly Dictionary<Vector2Int, MapObject> _dictOtherObject = new Dictionary<Vector2Int, MapObject>();

        private readonly Dictionary<Vector2Int, ConveyorRouteCell> _dictConveyorRouteCell =
            new Dictionary<Vector2Int, ConveyorRouteCell>();

        public ConveyorRouteMap(
            ConveyorTransportUpdater updater,
            Func<Vector2Int, Vector3> getWorldPosition)
        {
            _routeFinder = new ConveyorRouteFinder(updater);
            _getWorldPosition = getWorldPosition;
        }

        /// <summary>
        /// Every change rebuilds all routes from scratch and then notifies RoutesChanged listeners.
        /// </summary>
        private void CreateConveyorRoute()
        {
            _routeFinder.CreateRoutes(_dictConveyorRouteCell, _dictOtherObject);
            RoutesChanged?.Invoke();
        }

        public IReadOnlyList<ConveyorFlowEdge> GetFlowEdges()
        {
            return _routeFinder.GetFlowEdges();
        }

        /// <summary>
        /// If the kind changes between splitter and ordinary conveyor, the cell is replaced and its
        /// items move to the new one. Otherwise the existing cell is updated in place, so its items
        /// survive. Routes are rebuilt once either way.
        /// </summary>
        public void RegisterConveyorState(Vector2Int globalGridAddress, Direction4 newGoingDirection, FamObject conveyorFamObject)
        {
            var familyType = conveyorFamObject.GetFamType();
            var isSplitter = IsSplitterRouteType(familyType);
            if (_dictConveyorRouteCell.TryGetValue(globalGridAddress, out var oldLink))
            {
                if ((oldLink is SplitterRouteCell) != isSplitter)
                {
                    var replacement = CreateRouteCell(globalGridAddress, newGoingDirection, conveyorFamObject);
                    // Moving before Dispose matters: the old cell then holds only empty slots, so
                    // disposing it releases no view now owned by the replacement.
                    oldLink.MoveTransportStateTo(replacement);
                    oldLink.Dispose();
                    _dictConveyorRouteCell[globalGridAddress] = replacement;
                    CreateConveyorRoute();
                    return;
                }

                oldLink.SetDirection(newGoingDirection);
                oldLink.SetConveyorType(familyType);
                oldLink.SetConveyorFamObject(conveyorFamObject);
            }
            else
            {
                _dictConveyorRouteCell.Add(globalGridAddress, CreateRouteCell(globalGridAddress, newGoingDirection, conveyorFamObject));
            }
            
            CreateConveyorRoute();
        }

        private ConveyorRouteCell CreateRouteCell(
            Vector2Int globalGridAddress,
            Direction4 newGoingDirection,
            FamObject conveyorFamObject)
        {
            var familyType = conveyorFamObject.GetFamType();
            if (!IsSplitterRouteType(familyType))
            {
                return new ConveyorRouteCell(
                    globalGridAddress,
                    newGoingDirection,
                    familyType,
                    _getWorldPosition(globalGridAddress),
                    conveyorFamObject);
            }

            return new SplitterRouteCell(
                globalGridAddress,
                newGoingDirection,
                familyType,
                _getWorldPosition(globalGridAddress),
                conveyorFamObject);
        }

        /// <summary>
        /// Both splitter family types use SplitterRouteCell; every other type gets a plain
        /// ConveyorRouteCell.
        /// </summary>
        private static bool IsSplitterRouteType(FamType conveyorFamType)
        {
            return conveyorFamType is FamType.Splitter or FamType.Splitter2;
        }

        /// <summary>
        /// Returns false when no conveyor is at the address. With preserveConveyorRouteCell the fam
        /// object is reported, but the cell stays registered and routes are not rebuilt. Otherwise
        /// the cell is removed, its views released and routes rebuilt.
        /// </summary>
        public bool TryRemoveConveyor(
            Vector2Int globalGridAddress,
            bool preserveConveyorRouteCell,
            out FamObject conveyorFamObject)
        {
            conveyorFamObject = null;
            if (!_dictConveyorRouteCell.TryGetValue(globalGridAddress, out var oldLink)) return false;

            conveyorFamObject = oldLink.GetConveyorFamObject();
            if (preserveConveyorRouteCell) return true;

            _dictConveyorRouteCell.Remove(globalGridAddress);
            oldLink.Dispose();
            
            CreateConveyorRoute();
            return true;
        }
        
        /// <summary>
        /// Replaces any object already registered at that address.
        /// </summary>
        public void RegisterOtherMap(Vector2Int globalGridAddress, MapObject obj)
        {
            _dictOtherObject[globalGridAddress] = obj;
            CreateConveyorRoute();
        }

        public bool TryRemoveOtherMap(Vector2Int globalGridAddress, out MapObject mapObject)
        {
            var removed = _dictOtherObject.Remove(globalGridAddress, out mapObject);
            if (removed)
            {
                CreateConveyorRoute();
            }

            return removed;
        }

        /// <summary>
        /// Removes the conveyor cell, the other object, or both at the address, but only when the
        /// registered one is this same object. A null object removes nothing, and routes are
        /// rebuilt once if anything was removed.
        /// </summary>
        public bool TryRemoveRegisteredObject(Vector2Int globalGridAddress, MapObject mapObject)
        {
            if (mapObject == null) return false;

            var removed = false;
            if (_dictConveyorRouteCell.TryGetValue(globalGridAddress, out var conveyorRouteCell)
                && conveyorRouteCell.GetConveyorFamObject() == mapObject)
            {
                _dictConveyorRouteCell.Remove(globalGridAddress);
                conveyorRouteCell.Dispose();
                removed = true;
            }

            if (_dictOtherObject.TryGetValue(globalGridAddress, out var otherObject)
                && otherObject == mapObject)
            {
                _dictOtherObject.Remove(globalGridAddress);
                removed = true;
            }

            if (removed)
            {
                CreateConveyorRoute();
            }

            return removed;
        }
    }

    /// <summary>
    /// Entry point used when placing and removing map objects, forwarding to ConveyorRouteMap.
    /// </summary>
    public class ConveyorRouteMapRegistrator
    {
        private readonly ConveyorRouteMap _conveyorRouteMap;
        private readonly Func<Vector2Int, Vector3> _getWorldPosition;

        public ConveyorRouteMapRegistrator(ConveyorRouteMap conveyorRouteMap, Func<Vector2Int, Vector3> getWorldPosition)
        {
            _conveyorRouteMap = conveyorRouteMap;
            _getWorldPosition = getWorldPosition;
        }

        public void RegisterConveyorState(Vector2Int globalGridAddress, Direction4 mapObjectDirection, FamObject conveyorFamObject)
        {
            // Every conveyor cell's GoingDirection is therefore the reverse of the map object's
            // own direction.
            var routeDirection = DirectionCalc.GetOpposite(mapObjectDirection);
            _conveyorRouteMap.RegisterConveyorState(globalGridAddress, routeDirection, conveyorFamObject);
        }

        public void RegisterOtherFamState(Vector2Int globalGridAddress, MapObject mapObject)
        {
            _conveyorRouteMap.RegisterOtherMap(globalGridAddress, mapObject);
        }

        /// <summary>
        /// The conveyor dictionary is tried first, then other objects; returns null when neither
        /// holds the address. preservedConveyorRouteCell is true only when a conveyor was found and
        /// preservation was requested.
        /// </summary>
        public MapObject RemoveObject(
            Vector2Int globalGridAddress,
            bool preserveConveyorRouteCell,
            out bool preservedConveyorRouteCell)
        {
            preservedConveyorRouteCell = false;
            if (_conveyorRouteMap.TryRemoveConveyor(globalGridAddress, preserveConveyorRouteCell, out var conveyorFamObject))
            {
                preservedConveyorRouteCell = preserveConveyorRouteCell;
                return conveyorFamObject;
            }
            
            _conveyorRouteMap.TryRemoveOtherMap(globalGridAddress, out var otherMap);
            return otherMap;
        }

        public bool RemoveObjectIfRegistered(Vector2Int globalGridAddress, MapObject mapObject)
        {
            return _conveyorRouteMap.TryRemoveRegisteredObject(globalGridAddress, mapObject);
        }
    }
}
