/*
 * Shows short-lived line hints of conveyor flow when the transport manager reports a connection
 * flash or asks for a temporary hint over a set of global addresses. Requests collect in pending
 * sets, and one render is scheduled for PreLateUpdate. That render snapshots the requests, matches
 * them against the manager's flow edges, drops duplicate segments and hands the rest to the line
 * renderer for two seconds plus a half-second fade. Two version counters let StopHint cancel both
 * a scheduled render and the delayed clear of the active addresses. Holding the show-flow input
 * stops any hint, both every frame and at each request.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Input;
using Map.FieldItem;
using Map.MapObjects.PureClass;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Map.Effect
{
    /// <summary>
    /// 在真实连接事件发生后推进输送带流向提示。
    /// </summary>
    public sealed class ConveyorFlowHintController : MonoBehaviour
    {
        /// <summary>
        /// How long a hint stays visible; the delayed clear of active addresses waits this plus the
        /// fade, 2 + 0.5 = 2.5 seconds.
        /// </summary>
        private const float HintVisibleSeconds = 2f;
        private const float HintFadeSeconds = 0.5f;
        private const float HintLineYOffset = 0.04f;
        /// <summary>
        /// Segments whose ends are at most 0.01 world units apart (0.01 squared is 0.0001) are
        /// dropped as zero-length.
        /// </summary>
        private const float MinSegmentSqrMagnitude = 0.0001f;

        private readonly LineRenderSystem _lineRenderSystem = new();
        /// <summary>
        /// A set, so an address requested several times before the render produces one entry.
        /// </summary>
        private readonly HashSet<Vector2Int> _pendingAddresses = new();
        private readonly List<DirectConnectionHint> _pendingDirectConnections = new();
        /// <summary>
        /// Addresses covered by the hint now on screen, so that StopHintIfContains can still stop
        /// it until the 2.5-second clear runs.
        /// </summary>
        private readonly HashSet<Vector2Int> _activeHintAddresses = new();
        /// <summary>
        /// Reused buffers that the pending requests are copied into, so the pending collections are
        /// emptied before segments are built.
        /// </summary>
        private readonly List<Vector2Int> _addressSnapshot = new();
        private readonly List<DirectConnectionHint> _directConnectionSnapshot = new();
        private readonly List<LineRenderSystem.LineSegment> _segmentBuffer = new();
        /// <summary>
        /// Address pairs already added in the current build, so a flow edge and a direct connection
        /// between the same two cells draw a single segment.
        /// </summary>
        private readonly HashSet<SegmentKey> _segmentKeys = new();
        private ConveyorTransportManager _transportManager;
        private InputAction _showConveyorFlowAction;
        private bool _isDestroyed;
        /// <summary>
        /// True from scheduling a render until that render starts; requests in between only add to
        /// the pending collections.
        /// </summary>
        private bool _isRenderScheduled;
        /// <summary>
        /// Bumped by StopHint; a scheduled render compares its captured copy and quits if a stop
        /// happened while it waited.
        /// </summary>
        private int _renderVersion;
        /// <summary>
        /// Bumped by each new display and by each stop, so only the latest display's delayed clear
        /// empties _activeHintAddresses.
        /// </summary>
        private int _activeHintVersion;

        /// <summary>
        /// 由 ConveyorTransportManager 创建时初始化。
        /// </summary>
        public void Initialize(ConveyorTransportManager transportManager)
        {
            _transportManager = transportManager;
            _showConveyorFlowAction = PlayerAction.PlayerActionMap.Instance.GetShowConveyorFlowAction();

            // With no manager nothing is subscribed, so this controller never receives a request.
            if (_transportManager == null)
            {
                return;
            }

            _transportManager.ConnectionFootingFlashed += OnConnectionFootingFlashed;
            _transportManager.TemporaryFlowHintRequested += OnTemporaryFlowHintRequested;
            _transportManager.TemporaryFlowHintStopRequested += StopHint;
            _transportManager.TemporaryFlowHintStopIfContainsRequested += StopHintIfContains;
        }

        /// <summary>
        /// 长按显示流向键时立即清掉临时提示。
        /// </summary>
        private void Update()
        {
            // Checked every frame, so pressing the key mid-display removes the hint at once.
            if (IsShowConveyorFlowPressed())
            {
                StopHint();
            }
        }

        private void OnConnectionFootingFlashed(ConnectableObject currentObj, ConnectableObject neighborObj)
        {
            if (_isDestroyed || currentObj == null || neighborObj == null)
            {
                return;
            }

            // Objects without an address grid yield no hint and schedule nothing.
            if (!TryCreateDirectConnectionHint(currentObj, neighborObj, out DirectConnectionHint hint))
            {
                return;
            }

            _pendingDirectConnections.Add(hint);
            RequestRender();
        }

        private void OnTemporaryFlowHintRequested(IReadOnlyList<Vector2Int> globalAddresses)
        {
            // A null or empty list schedules no render.
            if (_isDestroyed || globalAddresses == null || globalAddresses.Count <= 0)
            {
                return;
            }

            for (int i = 0; i < globalAddresses.Count; i++)
            {
                _pendingAddresses.Add(globalAddresses[i]);
            }

            RequestRender();
        }

        private void RequestRender()
        {
            if (_isDestroyed)
            {
                return;
            }

            // While the key is held the request is discarded along with everything pending, so a
            // hint never appears on top of the held overlay.
            if (IsShowConveyorFlowPressed())
            {
                StopHint();
                return;
            }

            // Only one render is in flight; for example, three flashes in one frame add three
            // entries and schedule a single render.
            if (_isRenderScheduled)
            {
                return;
            }

            _isRenderScheduled = true;
            // Captures the current render version; a StopHint before the yield completes makes
            // this render stale.
            RenderPendingAfterRouteUpdateAsync(_renderVersion).Forget();
        }

        // 等真实连接和路线缓存先完成，再把本帧请求翻成可显示的几何线段。
        private async UniTaskVoid RenderPendingAfterRouteUpdateAsync(int version)
        {
            await UniTask.Yield(PlayerLoopTiming.PreLateUpdate);
            // A stop during the wait has already cleared the pending data and reset the scheduled
            // flag, so a stale render just exits.
            if (_isDestroyed || version != _renderVersion)
            {
                return;
            }

            // Cleared before building, so requests arriving from here on schedule a fresh render.
            _isRenderScheduled = false;
            if (IsShowConveyorFlowPressed())
            {
                StopHint();
                return;
            }

            SnapshotPendingRequests();
            if (_addressSnapshot.Count <= 0 && _directConnectionSnapshot.Count <= 0)
            {
                StopHint();
                return;
            }

            // Flow edges touching a requested address are added first, then every direct
            // connection.
            BuildSegments(_addressSnapshot, _directConnectionSnapshot);
            // When every candidate was too short or none matched, the previous hint is removed
            // rather than left on screen.
            if (_segmentBuffer.Count <= 0)
            {
                StopHint();
                return;
            }

            // Records the covered addresses and bumps _activeHintVersion; the captured version
            // ties the delayed clear to this display only.
            SetActiveAddresses(_addressSnapshot, _directConnectionSnapshot);
            int activeVersion = _activeHintVersion;
            _lineRenderSystem.RenderSegments(
                    _segmentBuffer,
                    HintVisibleSeconds,
                    HintFadeSeconds,
                    HintLineYOffset)
                .Forget();
            ClearActiveAddressesAfterDisplayAsync(activeVersion).Forget();
        }

        private void SnapshotPendingRequests()
        {
            _addressSnapshot.Clear();
            _directConnectionSnapshot.Clear();

            foreach (Vector2Int address in _pendingAddresses)
            {
                _addressSnapshot.Add(address);
            }

            _directConnectionSnapshot.AddRange(_pendingDirectConnections);
            _pendingAddresses.Clear();
            _pendingDirectConnections.Clear();
        }

        private void BuildSegments(
            IReadOnlyList<Vector2Int> addresses,
            IReadOnlyList<DirectConnectionHint> directConnections)
        {
            _segmentBuffer.Clear();
            _segmentKeys.Clear();

            // A missing manager or a null edge list leaves only the direct connections to draw.
            IReadOnlyList<ConveyorFlowEdge> flowEdges = _transportManager?.GetFlowEdges();
            if (flowEdges != null)
            {
                for (int i = 0; i < flowEdges.Count; i++)
                {
                    ConveyorFlowEdge edge = flowEdges[i];
                    // An edge is kept if either end was requested; for example, a request for
                    // (3,4) draws both (2,4)->(3,4) and (3,4)->(4,4).
                    if (!TouchesAnyAddress(edge, addresses))
                    {
                        continue;
                    }

                    AddSegment(
                        edge.From.Address,
                        edge.To.Address,
                        edge.From.WorldPosition,
                        edge.To.WorldPosition);
                }
            }

            // Direct connections come after the edges, so when both cover the same address pair
            // the flow edge's positions are the ones drawn.
            for (int i = 0; i < directConnections.Count; i++)
            {
                DirectConnectionHint hint = directConnections[i];
                AddSegment(
                    hint.FromAddress,
                    hint.ToAddress,
                    hint.FromPosition,
                    hint.ToPosition);
            }
        }

        private void AddSegment(
            Vector2Int fromAddress,
            Vector2Int toAddress,
            Vector3 fromPosition,
            Vector3 toPosition)
        {
            if (Vector3.SqrMagnitude(fromPosition - toPosition) <= MinSegmentSqrMagnitude)
            {
                return;
            }

            // The key ignores direction: (1,0)->(0,0) after (0,0)->(1,0) is treated as a
            // duplicate, and only the first is drawn.
            var key = new SegmentKey(fromAddress, toAddress);
            if (!_segmentKeys.Add(key))
            {
                return;
            }

            _segmentBuffer.Add(new LineRenderSystem.LineSegment(fromPosition, toPosition));
        }

        private static bool TouchesAnyAddress(
            ConveyorFlowEdge edge,
            IReadOnlyList<Vector2Int> addresses)
        {
            return ContainsAddress(addresses, edge.From.Address) ||
                   ContainsAddress(addresses, edge.To.Address);
        }

        private static bool ContainsAddress(
            IReadOnlyList<Vector2Int> addresses,
            Vector2Int address)
        {
            // Linear scan, so a build costs edges times requested addresses comparisons.
            for (int i = 0; i < addresses.Count; i++)
            {
                if (addresses[i] == address)
                {
                    return true;
                }
            }

            return false;
        }

        // 记录当前提示覆盖的地址，两秒显示加半秒淡出后清除。
        private void SetActiveAddresses(
            IReadOnlyList<Vector2Int> addresses,
            IReadOnlyList<DirectConnectionHint> directConnections)
        {
            // Bumping here makes the previous display's delayed clear stale, so it cannot wipe
            // these addresses early.
            _activeHintVersion++;
            _activeHintAddresses.Clear();

            for (int i = 0; i < addresses.Count; i++)
            {
                _activeHintAddresses.Add(addresses[i]);
            }

            for (int i = 0; i < directConnections.Count; i++)
            {
                // Both ends of a direct connection count as covered.
                _activeHintAddresses.Add(directConnections[i].FromAddress);
                _activeHintAddresses.Add(directConnections[i].ToAddress);
            }
        }

        private async UniTaskVoid ClearActiveAddressesAfterDisplayAsync(int version)
        {
            // Passing false keeps the delay on scaled game time, so the clear follows
            // Time.timeScale.
            await UniTask.Delay(
                System.TimeSpan.FromSeconds(HintVisibleSeconds + HintFadeSeconds),
                false);
            // A newer display or a stop has bumped the version since this delay began, and its
            // state is left alone.
            if (_isDestroyed || version != _activeHintVersion)
            {
                return;
            }

            _activeHintAddresses.Clear();
        }

        private void StopHintIfContains(Vector2Int globalAddress)
        {
            // The hint stops if the address is on screen now or waiting in either pending
            // collection; otherwise it keeps running.
            if (!_activeHintAddresses.Contains(globalAddress) &&
                !_pendingAddresses.Contains(globalAddress) &&
                !ContainsDirectConnectionAddress(_pendingDirectConnections, globalAddress))
            {
                return;
            }

            StopHint();
        }

        private static bool ContainsDirectConnectionAddress(
            IReadOnlyList<DirectConnectionHint> directConnections,
            Vector2Int globalAddress)
        {
            for (int i = 0; i < directConnections.Count; i++)
            {
                DirectConnectionHint hint = directConnections[i];
                if (hint.FromAddress == globalAddress || hint.ToAddress == globalAddress)
                {
                    return true;
                }
            }

            return false;
        }

        private void StopHint()
        {
            // Bumping both versions cancels any scheduled render and the delayed clear; resetting
            // the flag lets the next request schedule again.
            _renderVersion++;
            _activeHintVersion++;
            _isRenderScheduled = false;
            _pendingAddresses.Clear();
            _pendingDirectConnections.Clear();
            _activeHintAddresses.Clear();
            _lineRenderSystem.DisposeLines();
        }

        private bool IsShowConveyorFlowPressed()
        {
            // Any held value above zero counts as pressed.
            return PlayerAction.PlayerMapInteractionInputRouter.Instance
                       .GetHeldValue(GameActions.ShowConveyorFlowAction) > 0f;
        }

        // 只取两端地格几何。
        private static bool TryCreateDirectConnectionHint(
            ConnectableObject from,
            ConnectableObject to,
            out DirectConnectionHint hint)
        {
            // The out value stays default whenever false is returned.
            hint = default;
            ChildGrid fromGrid = from.GetAddressGrid();
            ChildGrid toGrid = to.GetAddressGrid();
            if (fromGrid == null || toGrid == null)
            {
                return false;
            }

            // The addresses key the segment for de-duplication, and the grid world positions give
            // its geometry.
            hint = new DirectConnectionHint(
                fromGrid.GlobalAddress,
                toGrid.GlobalAddress,
                fromGrid.WorldPosition,
                toGrid.WorldPosition);
            return true;
        }

        private void OnDestroy()
        {
            // Set first, so async continuations that resume after destruction exit early.
            _isDestroyed = true;
            if (_transportManager != null)
            {
                _transportManager.ConnectionFootingFlashed -= OnConnectionFootingFlashed;
                _transportManager.TemporaryFlowHintRequested -= OnTemporaryFlowHintRequested;
                _transportManager.TemporaryFlowHintStopRequested -= StopHint;
                _transportManager.TemporaryFlowHintStopIfContainsRequested -= StopHintIfContains;
            }

            // Cancels pending work and disposes any lines still shown.
            StopHint();
        }

        private readonly struct DirectConnectionHint
        {
            public readonly Vector2Int FromAddress;
            public readonly Vector2Int ToAddress;
            public readonly Vector3 FromPosition;
            public readonly Vector3 ToPosition;

            public DirectConnectionHint(
                Vector2Int fromAddress,
                Vector2Int toAddress,
                Vector3 fromPosition,
                Vector3 toPosition)
            {
                FromAddress = fromAddress;
                ToAddress = toAddress;
                FromPosition = fromPosition;
                ToPosition = toPosition;
            }
        }

        /// <summary>
        /// Unordered pair of addresses: the constructor sorts the ends by x and then y, so equality
        /// and hash ignore direction. For example, (2,5) and (1,9) store _a=(1,9) and _b=(2,5).
        /// </summary>
        private readonly struct SegmentKey : System.IEquatable<SegmentKey>
        {
            private readonly Vector2Int _a;
            private readonly Vector2Int _b;

            public SegmentKey(Vector2Int from, Vector2Int to)
            {
                if (Compare(from, to) <= 0)
                {
                    _a = from;
                    _b = to;
                    return;
                }

                _a = to;
                _b = from;
            }

            public bool Equals(SegmentKey other)
            {
                return _a == other._a && _b == other._b;
            }

            public override bool Equals(object obj)
            {
                return obj is SegmentKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return System.HashCode.Combine(_a, _b);
            }

            private static int Compare(Vector2Int left, Vector2Int right)
            {
                if (left.x != right.x)
                {
                    return left.x.CompareTo(right.x);
                }

                return left.y.CompareTo(right.y);
            }
        }
    }
}
