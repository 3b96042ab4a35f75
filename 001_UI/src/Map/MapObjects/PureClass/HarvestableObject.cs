/*
 * A map resource node whose every side is a harvest output. It is fixed facing North and ignores
 * rotation. Its HarvestableManager rolls drops into a queue. A subscription gathers one frame of
 * additions, sums them per side and item, and offers each total to the neighbour on that side.
 * Hits are forwarded to the manager, and the remaining HP and attack count go back to the worker
 * on the struck side. Unsummoning refunds every adjacent worker as items before the node itself is
 * destroyed.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Fams.Summon.UnSummon;
using Harvestable;
using Items;
using Items.Inventory;
using Items.ValueCountSettings;
using Map.Directions;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using ObservableCollections;
using R3.Triggers;
using Stats;
using UnityEngine;
using R3;
using Animator.Harvestable;
using Map.FieldItem;
using Map.MapObjects.Mono;
using Map.MapObjects.PureClass.FamObjects;
using Spine.Unity;

namespace Map.MapObjects.PureClass
{
    public class HarvestableObject : ConnectableObject, IIoPortHarvestOut, IOnCursor
    {
        #region Harvestable
        
        private readonly HarvestableType _type;
        private readonly HarvestableManager _harvestableManager;
        private readonly HarvestPreviewHandler _harvestPreviewHandler;
        private readonly HarvestableEffectExecutorMono _effectExecutor;
        private readonly MainRenderer _mainRenderer;
        
        public HarvestableType GetHarvestableType() => _type;
        public override Sprite GetIcon() => HarvestableDB.Instance?.GetIcon(_type);
        public HarvestableManager GetHarvestableManager() => _harvestableManager;
        public HarvestableEffectExecutorMono GetEffectExecutor() => _effectExecutor;
        public MainRenderer GetMainRenderer() => _mainRenderer;

        


        #endregion Harvestable

        /// <summary>
        /// Every side is a harvest output, so the facing it is built with never changes which
        /// neighbour can receive. Drops rolled during one frame are handed out together and then
        /// leave the producer's queue.
        /// </summary>
        public HarvestableObject(HarvestableObjectArgs args)
            : base(new MapObjectParameters(args.Name, args.Pivot),
                new ConnectableObjParams(IOPattern.AllHarvestOut, Direction4.North, args.conveyorTransportManager))
        {
            _type = args.Type;
            // GetDirections is already valid here, because the base constructor ran SetEffects.
            _harvestableManager = new HarvestableManager(pivot, GetDirections(), args.Parameters);
            _harvestPreviewHandler = new HarvestPreviewHandler(pivot.GetComponentInChildren<ItemPreviewMono>(true));
            _effectExecutor = pivot.GetComponentInChildren<HarvestableEffectExecutorMono>(true);
            _mainRenderer = pivot.GetComponentInChildren<MainRenderer>(true);
            if (pivot.TryGetComponent(out Sounds.HarvestableSEPlayer sePlayer))
            {
                // The sound player reads the address lazily and gets zero while the node is
                // unplaced.
                sePlayer.Initialize(GetGlobalAddressOrZero, 0);
            }

            var dropQueue = _harvestableManager.GetResourceProducer().dropQueue;
            // ChunkFrame(1) groups one frame's additions into a single array. The subscription is
            // disposed with the pivot.
            dropQueue.ObserveAdd()
                .ChunkFrame(1)
                .Subscribe(addEvents =>
                {
                    OnHarvestItemsAdded(addEvents);
                    for (var i = 0; i < addEvents.Length; i++)
                    {
                        // As many entries are dequeued as arrived in this batch, whether or not a
                        // neighbour accepted them.
                        dropQueue.TryDequeue(out _);
                    }
                })
                .AddTo(pivot);
        }

        /// <summary>
        /// Deliberately empty: no disconnect, sound or conveyor notification happens on rotate.
        /// </summary>
        public override void RotateDirection(int clockwiseSteps)
        {
        }

        public virtual bool TryHarvestOut(Direction4 dir, ItemCount itemCount)
        {
            (ConnectableObject obj, IOType io) = connections[(int)dir];
            
            // Only a neighbour recorded as HarvestableInput that implements IIoPortHarvestIn can
            // take the drop. Production is recorded in stats only when it accepts.
            if (io != IOType.HarvestableInput) return false;
            if (obj is not IIoPortHarvestIn ioPortIn) return false;
            
            var received = ioPortIn.TryReceive(itemCount);
            if (received) StatsItemFlowRecorder.RecordProduced(itemCount.ItemID, itemCount.Count);

            return received;
        }

        public void GotAttack(Direction4 hitFrom, float damage)
        {
            // The struck side is opposite the hit direction; a hit from South lands on North.
            // Damage is applied even when no harvester sits on that side.
            var receiveDir = hitFrom.GetOpposite();
            var (remainHp, attackCount) = _harvestableManager.GotAttack(receiveDir, damage);

            if (connections[(int)receiveDir].obj is not IIoPortHarvestIn ioPortHarvestIn) return;
            ioPortHarvestIn.RefreshWorkingProgress(remainHp, attackCount,
                ioPortHarvestIn.GetWorkSpeedPerSec());
        }

        public void DestroyPivotWithUnSummon()
        {
            // Each adjacent WorkerObject counts once. It is either force-removed through its
            // FamDestroyer or destroyed outright. Two workers give a single deposit of 2
            // Summon-Worker, skipping conversion.
            var depositor = InventoryManager.playerInventory.GetDepositor();

            int workerCount = 0;
            foreach (var connection in connections)
            {
                if (connection.obj is not WorkerObject worker) continue;

                if (worker.pivot && worker.pivot.TryGetComponent(out FamDestroyer component)
                    && component.ForceRemoveAndGetItemID(conveyorTransportManager) != "None")
                {
                    workerCount++;
                }
                else
                {
                    worker.DestroyPivot();
                    workerCount++;
                }
            }

            if (workerCount > 0)
            {
                depositor.DepositWithoutConvert(new ItemCount("Summon-Worker", workerCount));
            }
            
            DestroyPivot();
        }
        
        public void OnCursorEnter()
        {
            // The preview appears only once the node is found.
            if (!IsFound()) return;

            _harvestPreviewHandler?.ShowPreview(GetHarvestableManager().GetPropertyKeeper().GetParameters());
        }
        public void OnCursorExit()
        {
            _harvestPreviewHandler?.HidePreview();
        }

        private void OnHarvestItemsAdded(CollectionAddEvent<(Direction4 dir, string itemID, int count)>[] addEvents)
        {
            // Groups by side and item. For example, (N,a,1), (N,a,2) and (E,a,1) become N a 3 and
            // E a 1. Each total's TryHarvestOut result is not checked.
            var totals = addEvents
                .GroupBy(e => new { dir = e.Value.dir, itemID = e.Value.itemID })
                .Select(g => new { Dir = g.Key.dir, ItemID = g.Key.itemID, TotalCount = g.Sum(x => x.Value.count) });

            foreach (var total in totals)
            {
                TryHarvestOut(total.Dir, new ItemCount(total.ItemID, total.TotalCount));
            }
        }

        private Vector2Int GetGlobalAddressOrZero()
        {
            return GetAddressGrid()?.GlobalAddress ?? Vector2Int.zero;
        }
    }
}
