using System;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Map.FieldItem;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;

namespace Map.PlacerHelpers
{
    /// <summary>
    /// Places the unique objects of a stage. LoadObjectsAsync must finish before
    /// InitializeWithGameMode, because placement needs the delivery box pivot it loads.
    /// </summary>
    public class UniqueObjectPlacerOnInit
    {
        private const string DeliveryBoxPivotAddress = "Assets/Prefab/MapObjects/DeliveryBoxPivot.prefab";
        private DeliveryBox _deliveryBoxClass;
        private GameObject _deliveryBoxPivot;
        private bool _isLoadedDeliveryBox = false;
        private readonly DeliveryDepositorExecutors _executors;
        
        private ConveyorTransportManager _conveyorTransportManager;
        
        public UniqueObjectPlacerOnInit(DeliveryDepositorExecutors executors)
        {
            _executors = executors;
        }
        
        /// <summary>
        /// Stageload直後に同期呼出で使用
        /// </summary>
        public void InitializeWithGameMode(GameState.GameMode mode, 
            ParentGrid initialGrid, GridManager gridManager, MapObjectPlacer placer)
        {
            // Stored before any placement so a delivery box created later is handed the same
            // transport manager as the grid.
            _conveyorTransportManager = gridManager.ConveyorTransportManager;
            if (_isLoadedDeliveryBox && _deliveryBoxClass == null)
            {
                _deliveryBoxClass = new DeliveryBox(
                    "DeliveryBox", 
                    _deliveryBoxPivot, 
                    _executors,
                    _conveyorTransportManager
                );
            }
            
            switch (mode)
            {
                case GameState.GameMode.NormalGame:
                case GameState.GameMode.Reckoning:
                case GameState.GameMode.SpecialMission:
                    PlaceNormalGame(initialGrid, gridManager, placer);
                    break;
                case GameState.GameMode.TutorialGame:
                    PlaceTutorialGame(initialGrid, gridManager, placer);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// 通常プレイ用の配置
        /// </summary>
        private void PlaceNormalGame(ParentGrid initialGrid, GridManager gridManager, 
            MapObjectPlacer placer)
        {
            // Guards against placing before LoadObjectsAsync has created the box; without it a
            // null target would reach the placer.
            if (!_isLoadedDeliveryBox)
            {
                throw new NullReferenceException("Load Delivery Box before NormalGame");
            }
            
            UniqueObjectPlacers.PlacePortalOnCenter(initialGrid, gridManager, placer, _deliveryBoxClass);
        }
        
        /// <summary>
        /// チュートリアル用の配置
        /// </summary>
        private void PlaceTutorialGame(ParentGrid initialGrid, GridManager gridManager, 
            MapObjectPlacer placer)
        {
            // The tutorial currently uses the same layout as normal play, so it has the same
            // loading precondition.
            PlaceNormalGame(initialGrid, gridManager, placer);
        }
        
        private async UniTask<(GameObject, DeliveryBox)> CreateDeliveryBoxAsync()
        {
            // The handle is released as soon as the instance exists; the instantiated copy is what
            // the delivery box keeps.
            var pivot = UnityEngine.Object.Instantiate(await AddressablesLoader.LoadAssetAsync<GameObject>(DeliveryBoxPivotAddress));
            AddressablesLoader.Release(DeliveryBoxPivotAddress);
            // Set only after the pivot exists, so a cancelled or failed load leaves placement
            // blocked.
            _isLoadedDeliveryBox = true;
            // The box itself is built in InitializeWithGameMode, once the transport manager is known.
            return (pivot, null);
        }

        public async UniTask LoadObjectsAsync(GameState.GameMode mode, CancellationToken ct)
        {
            // Cancellation is checked only before loading starts; once the load has begun it runs
            // to completion.
            ct.ThrowIfCancellationRequested();
            (_deliveryBoxPivot, _deliveryBoxClass) = await CreateDeliveryBoxAsync();

            // The mode only selects which extra objects to load; every known mode needs just the
            // delivery box, and an unknown mode throws after its pivot is already loaded.
            switch (mode)
            {
                case GameState.GameMode.NormalGame:
                case GameState.GameMode.Reckoning:
                case GameState.GameMode.SpecialMission:
                case GameState.GameMode.TutorialGame:
                    return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
        
    }
}
