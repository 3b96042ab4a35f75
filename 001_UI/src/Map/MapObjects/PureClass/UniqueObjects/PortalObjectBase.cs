/*
 * Makes an all-input map object that hands incoming items to a DeliveryDepositor component it adds
 * to its own pivot. Items arrive by two paths. First, a loop started in the constructor asks every
 * connected output-port neighbour, once per frame while the game isn't paused, to output into this
 * object. Second, Pull takes an item pushed from a conveyor slot and deposits it. The constructor
 * and the loop share _cts, and OnPivotDestruction cancels it, which ends the loop at its next
 * yield.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.FieldItem;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.Mono;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public abstract class PortalObjectBase : ConnectableObject, IIoPortIn, IConveyorSlotPullerIOConnection
    {
        protected readonly DeliveryDepositor depositor;

        private CancellationTokenSource _cts;

        protected PortalObjectBase(string name, GameObject pivot, DeliveryDepositorExecutors executors,
            ConveyorTransportManager conveyorTransportManager, bool isMainDepositor) : base(
            new MapObjectParameters(name, pivot), new ConnectableObjParams(IOPattern.AllIn, Directions.Direction4.North,
                conveyorTransportManager))
        {
            depositor = pivot.AddComponent<DeliveryDepositor>();
            depositor.Initialize(executors, isMainDepositor);

            _cts = new CancellationTokenSource();
            // A disabled spawner is found too, and a missing one is skipped. The lambdas are
            // evaluated later, so they give the grid address at that time, or Vector2Int.zero when
            // there is no grid.
            pivot.GetComponentInChildren<DeliveryEffectSpawner>(true)?.Initialize(
                () => GetAddressGrid()?.GlobalAddress ?? Vector2Int.zero,
                () => (int)GetCurrentDirection());
            // Forget starts the loop without awaiting it; the loop reads _cts.Token before its
            // first yield.
            RepeatTakeByDirections().Forget();
        }

        public override void OnPivotDestruction()
        {
            _cts.Cancel();
            _cts.Dispose();
            base.OnPivotDestruction();
        }

        public override async UniTask Connect(Directions.Direction4 myDir, ConnectableObject neighbourObj,
            IOType neighbourIo)
        {
            await base.Connect(myDir, neighbourObj, neighbourIo);
            // Only the field is replaced; a running loop keeps the token it read when it started.
            if (_cts.IsCancellationRequested)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }
        }

        public ResourceTagsRecorder GetRecorder() => depositor.GetRecorder();
        public bool TryReceive(ItemCount itemCount) => depositor.Deposit(itemCount).Item1;

        private bool TakeOnce(IIoPortOut ioPortOut) => ioPortOut.TryOutputAny(this);

        private async UniTask RepeatTakeByDirections()
        {
            var token = _cts.Token;
            try
            {
                while (true)
                {
                    if (GameState.ZALRALIATimeScale.IsPausing())
                    {
                        await UniTask.Yield(token);
                        continue;
                    }

                    // Each output neighbour gets one TryOutputAny attempt per frame, and its
                    // result is ignored.
                    foreach (var (neighbourOb, _) in connections)
                    {
                        if (neighbourOb is not IIoPortOut ioPortOut) continue;
                        TakeOnce(ioPortOut);
                    }

                    await UniTask.Yield(token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Pull(IConveyorSlotPusher pullSource, float pullDistance = 1)
        {
            var result = pullSource.Push(true, pullDistance);
            if (result.Count <= 0) return;
            // The inherited pulledItem is refilled on each pull rather than created per item.
            pulledItem.SetItemID(result.ItemId);
            pulledItem.SetCount(result.Count);
            ConveyorSlotViewPool.Instance.Release(result.View);
            depositor.Deposit(pulledItem);
        }
    }
}
