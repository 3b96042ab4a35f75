/*
 * Collects placement commands and runs them later in a fixed order: initial delivery box commands
 * first, then harvestable commands, then the tutorial queue. Enqueue sorts commands by their
 * concrete type, and FlushAsync awaits each command in turn, passing the managers and placers
 * given to the constructor plus the game mode read when the command runs.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UI.SelectableWindow.Managers;

namespace Map.PlacerHelpers
{
    public class ObjectPlacementQueue
    {
        private readonly GridManager _gridManager;
        private readonly UniqueObjectPlacers _uniqueObjectPlacers;
        private readonly MapObjectPlacer _mapObjectPlacer;
        private readonly InventoryUIManager _inventoryUIManager;

        // ── 등록 방식별 전용 큐 ────────────────────────────────────────────────
        // Enqueue 시점에 커맨드 타입으로 분류
        private readonly Queue<IPlacementCommand> _uniqueQueue =
            new Queue<IPlacementCommand>();
        private readonly Queue<IPlacementCommand> _harvestableQueue =
            new Queue<IPlacementCommand>();
        private readonly Queue<IPlacementCommand> _tutorialQueue =
            new Queue<IPlacementCommand>();

        public ObjectPlacementQueue(GridManager gridManager,
                                    UniqueObjectPlacers uniqueObjectPlacers,
                                    MapObjectPlacer mapObjectPlacer,
                                    InventoryUIManager invUIManager)
        {
            _gridManager = gridManager;
            _uniqueObjectPlacers = uniqueObjectPlacers;
            _mapObjectPlacer = mapObjectPlacer;
            _inventoryUIManager = invUIManager;
        }

        public void Enqueue(IPlacementCommand command)
        {
            // Commands of any other type match no case and are not queued.
            switch (command)
            {
                case PlaceInitialDeliveryBoxCommand box:
                    _uniqueQueue.Enqueue(box);
                    break;
                case PlaceHarvestableCommand h:
                    _harvestableQueue.Enqueue(h);
                    break;
            }
        }

        public async UniTask FlushAsync(CancellationToken ct)
        {
            // Cancellation is checked only once, here; commands still run if the token is
            // cancelled during the flush.
            ct.ThrowIfCancellationRequested();

            await FlushOneAsync(_uniqueQueue);
            await FlushOneAsync(_harvestableQueue);
            await FlushOneAsync(_tutorialQueue);
        }

        private async UniTask FlushOneAsync(Queue<IPlacementCommand> q)
        {
            // Commands run one at a time, each awaited before the next is dequeued, and the
            // current game mode is read again for each one.
            while (q.TryDequeue(out var cmd))
                await cmd.ExecuteAsync(
                    _gridManager, _uniqueObjectPlacers,
                    _mapObjectPlacer, _inventoryUIManager,
                    GameState.StaticStateHolders.CurrentGameMode.Get);
        }
    }
    /// <summary>
    /// Places the initial delivery box on its target grid through the unique object placers; the
    /// work is synchronous, so a completed task is returned.
    /// </summary>
    public sealed class PlaceInitialDeliveryBoxCommand : IPlacementCommand
    {
        private readonly ParentGrid _targetGrid;

        public PlaceInitialDeliveryBoxCommand(ParentGrid targetGrid)
        {
            _targetGrid = targetGrid;
        }

        public UniTask ExecuteAsync(GridManager gridManager,
                                    UniqueObjectPlacers uniqueObjectPlacers,
                                    MapObjectPlacer mapObjectPlacer,
                                    UI.SelectableWindow.Managers.InventoryUIManager invUIManager,
                                    GameState.GameMode gameMode)
        {
            uniqueObjectPlacers.Init.InitializeWithGameMode(gameMode, _targetGrid, gridManager, mapObjectPlacer);
            return UniTask.CompletedTask;
        }
    }

    /// <summary>
    /// Places harvestables on its target grid through MapObjectPlacer, using a map from harvestable
    /// type to an integer per type.
    /// </summary>
    public sealed class PlaceHarvestableCommand : IPlacementCommand
    {
        private readonly ParentGrid _targetGrid;
        private readonly Dictionary<Harvestable.HarvestableType, int> _harvestableInfo;
        public PlaceHarvestableCommand(ParentGrid targetGrid, Dictionary<Harvestable.HarvestableType, int> harvestableInfo)
        {
            _targetGrid = targetGrid;
            _harvestableInfo = harvestableInfo;
        }
        public async UniTask ExecuteAsync(GridManager gridManager,
                                    UniqueObjectPlacers uniqueObjectPlacers,
                                    MapObjectPlacer mapObjectPlacer,
                                    UI.SelectableWindow.Managers.InventoryUIManager invUIManager,
                                    GameState.GameMode gameMode)
        {
            // The grid manager's destroy token cancels this placement if that manager is
            // destroyed.
            await mapObjectPlacer.PlaceOnCreateGridAsync(
                _targetGrid, _harvestableInfo, gameMode, gridManager.GetCancellationTokenOnDestroy(), false);
        }
    }
}
