/*
 * Models a conveyor splitter cell. Items come in from the back neighbour, pass through a chain of
 * internal slots and leave through up to three arms, which are picked in round-robin order. Each
 * slot pairs a ConveyorSlotLogic entry with a progress value in _slotTransportProgress. An item
 * moves on once its progress reaches or passes 1, and it carries the overshoot into the next slot.
 * Pull routes the centre item before the entrance slots move up, so the slots it frees can be
 * refilled in the same call. ResetOutputConnections, NotifyOutputConnected and SetDirectIO must be
 * called again whenever the connections change.
 */
using UnityEngine;
using Map.MapObjects.PureClass;
using Map.Directions;
using Fams.EditIfFamAdd;

namespace Map.FieldItem
{
    using SlotId = ConveyorSlotParams.SlotId;

    /// <summary>
    /// Pushで受け渡されるアイテム、個数、残り移動量、ビューの結果
    /// </summary>
    public readonly struct PushResult
    {
        public readonly string ItemId;
        public readonly int Count;
        /// <summary>
        /// Progress the receiving slot starts from, which is the distance travelled past the end of
        /// the source slot; it is -1 in None.
        /// </summary>
        public readonly float NewMovementAmount;
        public readonly ConveyorSlotView View;

        public PushResult(string itemId, int count, float newMovementAmount, ConveyorSlotView view)
        {
            ItemId = itemId;
            Count = count;
            NewMovementAmount = newMovementAmount;
            View = view;
        }

        /// <summary>
        /// Returned when nothing leaves the slot, with a null ItemId and a Count of 0;
        /// PullExternalBack tests only Count &gt; 0.
        /// </summary>
        public static readonly PushResult None = new PushResult(null, 0, -1f, null);
    }

    /// <summary>
    /// 搬送アイテムを各出口へ振り分けるコンベアセルのスプリッター
    /// </summary>
    public class SplitterRouteCell : ConveyorRouteCell
    {
        /// <summary>
        /// Position in _connectedArmMidSlots where the search for a free arm starts; it moves past
        /// an arm only after an item actually transfers into it.
        /// </summary>
        private int _roundRobinIndex;

        private readonly SplitterSlotPusher _leftSlotPusher;
        private readonly SplitterSlotPusher _rightSlotPusher;
        /// <summary>
        /// Neighbours that pull straight from the side pushers during Pull; when one is null, that
        /// side is not drained by this cell's Pull.
        /// </summary>
        private IConveyorSlotPullerIOConnection _leftDirectIO;
        private IConveyorSlotPullerIOConnection _rightDirectIO;

        // 最新の接続状態から、ラウンドロビンの受取先とビューの押出先を計算するためのキャッシュ
        private readonly System.Collections.Generic.List<int> _connectedArmMidSlots = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Arm mid slot that the centre item's view is drawn heading toward, or -1 for the plain
        /// path through Center; it is only kept while Center holds an item.
        /// </summary>
        private int _centerViewTargetMidSlot = -1;

        /// <summary>
        /// コンベアルートセルのコンストラクタ
        /// </summary>
        public SplitterRouteCell(Vector2Int globalAddress, Direction4 goingDirection, FamType conveyorType, Vector3 worldPosition, FamObject conveyorFamObject) : base(globalAddress, goingDirection, conveyorType, worldPosition, conveyorFamObject)
        {
            // Each side pusher is bound to LeftStart or RightStart, so pulling from it drains that
            // slot through PushFromSlot.
            _leftSlotPusher = new SplitterSlotPusher(this, (int)SlotId.LeftStart);
            _rightSlotPusher = new SplitterSlotPusher(this, (int)SlotId.RightStart);
        }

        /// <summary>
        /// 接続の再計算で出力を再登録できるよう、出力先の状態とキャッシュを消す
        /// </summary>
        public void ResetOutputConnections()
        {
            // With an empty arm list, Pull sends the centre item to Next until
            // NotifyOutputConnected registers arms again.
            _connectedArmMidSlots.Clear();
            _roundRobinIndex = 0;
            SetCenterViewTarget(-1);
            _leftDirectIO = null;
            _rightDirectIO = null;
        }

        /// <summary>
        /// 接続確定時に、その方向の出口を振り分け先として登録する
        /// </summary>
        public void NotifyOutputConnected(RelativeDirection relDir)
        {
            // Back and any other direction map to -1 and are ignored.
            int midSlotId = relDir switch
            {
                RelativeDirection.Forward => (int)SlotId.Next,
                RelativeDirection.Left => (int)SlotId.LeftMid,
                RelativeDirection.Right => (int)SlotId.RightMid,
                _ => -1
            };

            // Duplicates are skipped, so the list keeps the order of first notification, and that
            // order fixes the round-robin sequence.
            if (midSlotId >= 0 && !_connectedArmMidSlots.Contains(midSlotId))
            {
                _connectedArmMidSlots.Add(midSlotId);
            }
        }

        /// <summary>
        /// 左右出口スロットを直接引き取る接続先を設定する
        /// </summary>
        public void SetDirectIO(RelativeDirection relDir, IConveyorSlotPullerIOConnection io)
        {
            if (relDir == RelativeDirection.Left) _leftDirectIO = io;
            else if (relDir == RelativeDirection.Right) _rightDirectIO = io;
        }

        // スロット上のアイテムを確認する
        public string GetSlotItemID(int slotID)
        {
            return _slots[slotID].ItemID;
        }

        // 指定スロットのアイテムを移動量に応じて押し出す
        public PushResult PushFromSlot(int slotID, bool isPullerEmpty, float movementAmount)
        {
            // The stored progress plus movementAmount decides the result: past 1 the whole stack
            // leaves with the overshoot, otherwise only the progress grows and None is returned.
            ConveyorSlotLogic sourceSlot = _slots[slotID];
            float moveDistance = _slotTransportProgress[slotID];
            if (sourceSlot.Count <= 0)
            {
                return PushResult.None;
            }

            // An occupied receiver cuts the step so that progress stops at 0.99, or cuts it to
            // zero if progress is already beyond that. For example, progress 0.8 with movement 0.5
            // gets 0.19, leaving the item at 0.99 and still in the slot.
            if (!isPullerEmpty && moveDistance + movementAmount > 1f)
            {
                movementAmount = moveDistance > 0.99f ? 0f : System.Math.Clamp(movementAmount, 0f, 0.99f - moveDistance);
            }

            // With an empty receiver the same numbers give 1.3, so the item leaves and the
            // receiving slot gets 0.3.
            if (moveDistance + movementAmount > 1f)
            {
                float extraDistance = moveDistance + movementAmount - 1f;
                string pushedItemID = sourceSlot.ItemID;
                int pushedCount = sourceSlot.Count;
                ConveyorSlotView pushedView = sourceSlot.View;
                // Item, count and view are saved before Clear because the result is built from
                // them.
                sourceSlot.Clear();
                return new PushResult(pushedItemID, pushedCount, extraDistance, pushedView);
            }

            ConveyorSlotMathUtil.AddProgress(_slotTransportProgress, slotID, movementAmount);
            return PushResult.None;
        }

        /// <summary>
        /// 指定された方向のスロットプッシャーを返す
        /// </summary>
        public IConveyorSlotPusher GetOutputPusher(RelativeDirection relDir)
        {
            return relDir switch
            {
                RelativeDirection.Forward => this,
                RelativeDirection.Left => _leftSlotPusher,
                RelativeDirection.Right => _rightSlotPusher,
                _ => null
            };
        }

        /// <summary>
        /// 出口側から順にスプリッター内部のスロットを進め、最後に後方から受け取る
        /// </summary>
        public override void Pull(float pullDistance)
        {
            // A zero or negative distance leaves every slot and both direct receivers untouched.
            if (pullDistance <= 0f)
            {
                return;
            }

            // Each side's direct receiver pulls from its pusher right after the internal move
            // listed before it, and all of this happens before the centre item is routed.
            PullInternalSlot(0, 1, pullDistance);
            _leftDirectIO?.Pull(_leftSlotPusher, pullDistance);
            PullInternalSlot(7, 4, pullDistance);
            _rightDirectIO?.Pull(_rightSlotPusher, pullDistance);
            PullInternalSlot(8, 5, pullDistance);

            if (_connectedArmMidSlots.Count == 0)
            {
                SetCenterViewTarget((int)SlotId.Next);
                PullInternalSlot((int)SlotId.Next, (int)SlotId.Center, pullDistance);
            }
            else
            {
                // Starting at _roundRobinIndex, the first arm whose mid slot is empty is chosen,
                // and the search stops there even if the item does not transfer yet. For example,
                // with arms [Next, LeftMid, RightMid], index 1, LeftMid full and RightMid empty,
                // index 2 is picked, and a transfer resets the index to 0.
                int armCount = _connectedArmMidSlots.Count;
                bool hadMovableArm = false;
                for (int i = 0; i < armCount; i++)
                {
                    int candidateIndex = (_roundRobinIndex + i) % armCount;
                    int candidateMidSlotId = _connectedArmMidSlots[candidateIndex];
                    if (_slots[candidateMidSlotId].Count <= 0)
                    {
                        hadMovableArm = true;
                        SetCenterViewTarget(candidateMidSlotId);
                        if (PullInternalSlotWithResult(candidateMidSlotId, (int)SlotId.Center, pullDistance))
                        {
                            // A partial move keeps the index, so the same arm is tried first on
                            // the next call.
                            _roundRobinIndex = (candidateIndex + 1) % armCount;
                        }
                        break;
                    }
                }

                // Every arm is full, so the centre item creeps forward but is held at 0.99 and
                // does not leave.
                if (!hadMovableArm)
                {
                    SetCenterViewTarget(-1);
                    AdvanceCenterProgressUntilStuck(pullDistance);
                }
            }

            // BackMid and then slot 6 move forward, each into the slot emptied just before it, and
            // the back neighbour is asked last for a new item.
            PullInternalSlot((int)SlotId.Center, (int)SlotId.BackMid, pullDistance);
            PullInternalSlot((int)SlotId.BackMid, 6, pullDistance);

            PullExternalBack(pullDistance);
        }

        /// <summary>移動結果を使わずに内部スロット間の移動を行う</summary>
        private void PullInternalSlot(int toSlot, int fromSlot, float pullDistance)
        {
            PullInternalSlotWithResult(toSlot, fromSlot, pullDistance);
        }

        /// <summary>
        /// Moves the centre item forward without transferring it, capping its progress at 0.99; an
        /// empty Center is left alone.
        /// </summary>
        private void AdvanceCenterProgressUntilStuck(float pullDistance)
        {
            if (_slots[(int)SlotId.Center].Count <= 0)
            {
                return;
            }
            float nextProgress = _slotTransportProgress[(int)SlotId.Center] + pullDistance;
            if (nextProgress > 0.99f)
            {
                nextProgress = 0.99f;
            }
            ConveyorSlotMathUtil.SetProgress(_slotTransportProgress, (int)SlotId.Center, nextProgress);
        }

        /// <summary>指定スロット間でアイテムを進め、受取先へ移ったかを返す</summary>
        private bool PullInternalSlotWithResult(int toSlot, int fromSlot, float pullDistance)
        {
            ConveyorSlotLogic toSlotLogic = _slots[toSlot];
            ConveyorSlotLogic fromSlotLogic = _slots[fromSlot];
            if (fromSlotLogic.Count <= 0)
            {
                return false;
            }

            if (toSlotLogic.Count > 0)
            {
                // 受取先が埋まっていれば、終点の手前で止める
                float stoppedProgress = _slotTransportProgress[fromSlot] + pullDistance;
                // For example, progress 0.95 with distance 0.1 is held at 0.99 rather than 1.05,
                // so a blocked item never reaches the transfer point.
                if (stoppedProgress > 0.99f)
                {
                    stoppedProgress = 0.99f;
                }
                ConveyorSlotMathUtil.SetProgress(_slotTransportProgress, fromSlot, stoppedProgress);
                return false;
            }

            // still empty, move total movement amount
            ConveyorSlotMathUtil.AddProgress(_slotTransportProgress, fromSlot, pullDistance);

            // For example, 0.9 plus 0.3 reaches 1.2, so the item moves, the receiving slot starts
            // at 0.2 and the source returns to 0.
            if (_slotTransportProgress[fromSlot] >= 1.0f)
            {
                // pull to toSlot
                string currentItemID = fromSlotLogic.ItemID;
                int currentCount = fromSlotLogic.Count;
                ConveyorSlotView currentView = fromSlotLogic.View;
                if (toSlot == (int)SlotId.Center)
                {
                    // Clearing the target before the edges are computed makes an item arriving in
                    // Center use the plain path rather than the previous item's arm.
                    _centerViewTargetMidSlot = -1;
                }
                (Vector3 , Vector3) edges = CalcInternalViewEdges(toSlot, fromSlot);
                Vector3 startEdge = edges.Item1;
                Vector3 goalEdge = edges.Item2;
                // The view gets edges for this move before the id and count are copied; the
                // receiver's old progress is overwritten below.
                toSlotLogic.SetView(currentView, startEdge, goalEdge);
                toSlotLogic.SetItemID(currentItemID);
                toSlotLogic.SetCount(currentCount);

                // move from fromSlot
                fromSlotLogic.Clear();

                // update transport distance
                float movementAmountToSlot = _slotTransportProgress[fromSlot] - 1.0f;
                ConveyorSlotMathUtil.SetProgress(_slotTransportProgress, toSlot, movementAmountToSlot);
                ConveyorSlotMathUtil.SetProgress(_slotTransportProgress, fromSlot, 0.0f);

                if (fromSlot == (int)SlotId.Center)
                {
                    _centerViewTargetMidSlot = -1;
                }
                return true;
            }
            
            return false; // not pulled
        }

        /// <summary>後方の接続元からアイテムを受け取り、描画パラメータとともに入口スロットへ載せる</summary>
        private void PullExternalBack(float pullDistance)
        {
            // Items from the back neighbour land in slot 6, and whether it is empty is passed to
            // Push as isPullerEmpty.
            ConveyorSlotLogic backMidSlot = _slots[6];
            bool isEmpty = backMidSlot.Count <= 0;
            IConveyorSlotPusher pullSource = _pullSources[(int)RelativeDirection.Back];
            if (pullSource == null)
            {
                return;
            }

            PushResult pullResult = pullSource.Push(isEmpty, pullDistance);

            if (pullResult.Count > 0) //nonempty
            {
                (Vector3, Vector3) edges = ConveyorSlotViewUtil.CalcEdgeOnPullFromOtherCell(6, GoingDirection, RelativeDirection.Back, _edgePositions, _slotPositions);
                Vector3 startEdge = edges.Item1;
                Vector3 goalEdge = edges.Item2;
                backMidSlot.SetItemID(pullResult.ItemId);
                backMidSlot.SetCount(pullResult.Count);
                backMidSlot.SetView(pullResult.View, startEdge, goalEdge);
                // The overshoot from the source becomes slot 6's starting progress, so no distance
                // is lost at the cell boundary.
                ConveyorSlotMathUtil.SetProgress(_slotTransportProgress, 6, pullResult.NewMovementAmount);
            }
        }

        /// <summary>今回の搬送移動後にスロット上の各ビューを新しい進行値へ合わせる</summary>
        protected override void RefreshTransportViews()
        {
            // Each occupied slot with a view gets new edges: slot 6 as an entry from the back, and
            // the others as a move from the slot that feeds them.
            for (int slotID = 0; slotID < _slots.Length; slotID++)
            {
                ConveyorSlotLogic slot = _slots[slotID];
                if (slot.Count <= 0) continue;
                ConveyorSlotView view = slot.View;
                if (!view) continue;

                (Vector3, Vector3) edges;
                if (slotID == 6)
                {
                    edges = ConveyorSlotViewUtil.CalcEdgeOnPullFromOtherCell(slotID, GoingDirection, RelativeDirection.Back, _edgePositions, _slotPositions);
                }
                else
                {
                    edges = CalcInternalViewEdges(slotID, GetInternalPullSourceSlot(slotID));
                }
                view.SetStartEdge(edges.Item1);
                view.SetGoalEdge(edges.Item2);
            }
            UpdateView();
        }

        /// <summary>
        /// Aims the centre view at targetMidSlot. Edges are recomputed only when the target
        /// changes, and an empty Center only resets the target to -1.
        /// </summary>
        private void SetCenterViewTarget(int targetMidSlot)
        {
            if (_slots[(int)SlotId.Center].Count <= 0)
            {
                _centerViewTargetMidSlot = -1;
                return;
            }
            if (_centerViewTargetMidSlot == targetMidSlot)
            {
                return;
            }
            _centerViewTargetMidSlot = targetMidSlot;
            ConveyorSlotView view = _slots[(int)SlotId.Center].View;
            if (!view) return;

            (Vector3 edge1, Vector3 edge2) = CalcInternalViewEdges((int)SlotId.Center, (int)SlotId.BackMid);
            view.SetStartEdge(edge1);
            view.SetGoalEdge(edge2);
        }

        /// <summary>スロット間、または出口のセル端へ向かう描画用の始点と終点を求める</summary>
        private (Vector3, Vector3) CalcInternalViewEdges(int toSlot, int fromSlot)
        {
            SlotId slotId = (SlotId)toSlot;
            // Center bends through the current arm target when one is set, otherwise through
            // Center itself.
            int centerMidSlot = slotId == SlotId.Center && _centerViewTargetMidSlot >= 0
                ? _centerViewTargetMidSlot
                : (int)SlotId.Center;
            // The slots listed here get a path through a fixed third slot; all other slots get a
            // path toward the cell edge.
            int forcedMidSlot = slotId switch
            {
                SlotId.Next => (int)SlotId.Terminal,
                SlotId.Center => centerMidSlot,
                SlotId.BackMid => (int)SlotId.Center,
                SlotId.LeftMid => (int)SlotId.LeftStart,
                SlotId.RightMid => (int)SlotId.RightStart,
                _ => -1
            };
            if (forcedMidSlot >= 0)
            {
                return ConveyorSlotViewUtil.CalcEdgeOnPullBetweenSlots(toSlot, fromSlot, forcedMidSlot, _slotPositions);
            }

            // LeftStart and RightStart head to the cell edge on that side of GoingDirection, and
            // other slots head forward.
            Direction4 pushDir = slotId switch
            {
                SlotId.Terminal => GoingDirection,
                SlotId.LeftStart => DirectionCalc.GetDirection4FromRelative(GoingDirection, RelativeDirection.Left),
                SlotId.RightStart => DirectionCalc.GetDirection4FromRelative(GoingDirection, RelativeDirection.Right),
                _ => GoingDirection
            };
            return ConveyorSlotViewUtil.CalcEdgeOnPullToCellEdge(toSlot, fromSlot, pushDir, _edgePositions, _slotPositions);
        }

        /// <summary>
        /// Returns the slot that feeds slotID so that RefreshTransportViews can rebuild its path;
        /// slot ids that are not listed fall back to Center.
        /// </summary>
        private static int GetInternalPullSourceSlot(int slotID)
        {
            return (SlotId)slotID switch
            {
                SlotId.Terminal => (int)SlotId.Next,
                SlotId.Next => (int)SlotId.Center,
                SlotId.Center => (int)SlotId.BackMid,
                SlotId.BackMid => 6,
                SlotId.LeftMid => (int)SlotId.Center,
                SlotId.RightMid => (int)SlotId.Center,
                SlotId.LeftStart => (int)SlotId.LeftMid,
                SlotId.RightStart => (int)SlotId.RightMid,
                _ => (int)SlotId.Center
            };
        }
    }

    /// <summary>
    /// SplitterRouteCell の左右出力スロットを保持し、直通先に対してプルを提供するプッシャー
    /// </summary>
    public class SplitterSlotPusher : IConveyorSlotPusher, IConveyorTerminalItemProvider
    {
        private readonly SplitterRouteCell _cell;
        private readonly int _slotID;

        public Vector2Int SourceGlobalAddress => _cell.GlobalAddress;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SplitterSlotPusher(SplitterRouteCell cell, int slotID)
        {
            _cell = cell;
            _slotID = slotID;
        }

        /// <summary>
        /// Pusherインターフェースの実装。所属するセルに処理を委譲する
        /// </summary>
        public PushResult Push(bool isPullerEmpty, float movementAmount)
        {
            // Uses PushFromSlot's rules, so the receiver's emptiness decides whether the item can
            // leave.
            return _cell.PushFromSlot(_slotID, isPullerEmpty, movementAmount);
        }

        /// <summary>
        /// 担当スロットが保持するアイテムを返す
        /// </summary>
        public string CheckTerminalItemID()
        {
            return _cell.GetSlotItemID(_slotID);
        }
    }
}
