/*
 * Builds the deposit executors and hands the same set to both the initial and the in-game unique
 * object placers. Static helpers put a portal, harvestable, trade object or telephone on a parent
 * grid's center child cell. Each helper returns false without placing anything when the cell
 * cannot be found, belongs to another parent grid or is already occupied; otherwise it reports
 * whether the placer succeeded.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Items.Delivery;
using Items.IDemands;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using Unity.VisualScripting;
using UnityEngine;

namespace Map.PlacerHelpers
{
    public class UniqueObjectPlacers
    {
        public UniqueObjectPlacerOnInit Init { get; private set; }
        public UniqueObjectPlacerOnGame OnGame { get; }
        
        public UniqueObjectPlacers(GridManager gridManager, MapObjectPlacer mapObjectPlacer)
        {
            // Each construction adds a fresh set of the three executor components to the grid
            // manager's GameObject.
            var onDepositConvertTagExecutor = gridManager.gameObject.AddComponent<OnDepositConvertTagExecutor>();
            var onDepositRecordExecutor = gridManager.gameObject.AddComponent<OnDepositRecordExecutor>();
            var onDepositLotteryExecutor = gridManager.gameObject.AddComponent<OnDepositLotteryExecutor>();
            var executors = new DeliveryDepositorExecutors(
                onDepositConvertTagExecutor, 
                onDepositRecordExecutor,
                onDepositLotteryExecutor
                );

            Init = new UniqueObjectPlacerOnInit(executors);
            OnGame = new UniqueObjectPlacerOnGame(mapObjectPlacer, gridManager, 
                mapObjectPlacer.GetCreatedObject, executors);
        }
        
        public static bool PlacePortalOnCenter(ParentGrid parentGrid, GridManager gridManager,
            MapObjectPlacer placer, MapObject placeTarget)
        {
            // The center cell may be null; PlacePortalOnChildGrid rejects that case.
            var childGrid = CalcGridCenter(gridManager, parentGrid);
            return PlacePortalOnChildGrid(parentGrid, gridManager, placer, placeTarget, childGrid);
        }

        /// <summary>
        /// 配置用メソッド
        /// </summary>
        public static bool PlacePortalOnChildGrid(ParentGrid parentGrid, GridManager gridManager,
            MapObjectPlacer placer, MapObject placeTarget, ChildGrid targetGrid)
        {
            // A cell from a different parent grid is refused, so a caller cannot place a portal
            // outside the grid it named.
            if (targetGrid == null
                || targetGrid.ParentGrid != parentGrid)
            {
                return false;
            }

            if (targetGrid.IsOccupied)
            {
                return false;
            }
            
            if (!placer.PlacePortal(placeTarget, targetGrid))
            {
                return false;
            }
            
            // These steps run only after the placer succeeded. The cell's cube is set to a hole,
            // and the portal is registered with the conveyor transport manager under the global
            // address of its own address grid.
            targetGrid.cubeMono.SetHoleAndKill();
            gridManager.ConveyorTransportManager.RegisterOtherState(
                placeTarget.GetAddressGrid().GlobalAddress, placeTarget);
            
            return true;
        }
        
        /// <summary>
        /// 配置用メソッド
        /// </summary>
        public static async UniTask<bool> PlaceHarvestableOnCenterAsync(
            ParentGrid parentGrid, GridManager gridManager,
            MapObjectPlacer placer, Harvestable.HarvestableType type)
        {
            var targetGrid = CalcGridCenter(gridManager, parentGrid);
            
            if (targetGrid == null
                || targetGrid.ParentGrid != parentGrid)
            {
                return false;
            }

            if (targetGrid.IsOccupied)
            {
                return false;
            }
            
            // The harvestable is created under the parent grid's object transform, and a null
            // result from the placer becomes false.
            var placed = await placer.PlaceHarvestableAsync(type, parentGrid.GetObject().transform, targetGrid);
            return placed != null;
        }

        /// <summary>
        /// 配置用メソッド
        /// </summary>
        public static async UniTask<bool> PlaceTradeObjectOnCenterAsync(
            ParentGrid parentGrid, GridManager gridManager,
            MapObjectPlacer placer, TradeObjectPropertyDefinition definition,
            DemandProgressLedger progressLedger)
        {
            var targetGrid = CalcGridCenter(gridManager, parentGrid);

            if (targetGrid == null
                || targetGrid.ParentGrid != parentGrid)
            {
                return false;
            }

            if (targetGrid.IsOccupied)
            {
                return false;
            }

            // The progress ledger is passed straight to the placer; as with the other helpers,
            // only a non-null placed object counts as success.
            var placed = await placer.PlaceTradeObjectAsync(definition, parentGrid.GetObject().transform, targetGrid, progressLedger);
            return placed != null;
        }

        /// <summary>
        /// 配置用メソッド
        /// </summary>
        public static async UniTask<bool> PlaceTelephoneObjectOnCenterAsync(
            ParentGrid parentGrid, GridManager gridManager,
            MapObjectPlacer placer, TelephonePropertyDefinition definition)
        {
            var targetGrid = CalcGridCenter(gridManager, parentGrid);

            if (targetGrid == null
                || targetGrid.ParentGrid != parentGrid)
            {
                return false;
            }

            if (targetGrid.IsOccupied)
            {
                return false;
            }

            var placed = await placer.PlaceTelephoneObjectAsync(definition, parentGrid.GetObject().transform, targetGrid);
            return placed != null;
        }
        
        public static ChildGrid CalcGridCenter(GridManager gridManager, ParentGrid parentGrid)
        {
            var center = new Vector2Int(10, 10);
            // The child address (10, 10) is fixed, so every parent grid uses the same local cell.
            // The result comes from the grid manager and may be null.
            return gridManager.GetGridFromAddress(parentGrid.Address, center);
        }
    }
}
