/*
 * Wraps summoning for one FamType. The constructor picks the check mode (ByHarvestable for Worker,
 * OnEmptyGrid otherwise), always uses SummonOnEmptyGridStrategy, and copies the placer's
 * PutDirection and the type's summon item ID and IO pattern from FamMaster.
 * CallStrategyWithCheckAsync runs the check, reads the direction, fires the optional callback and
 * awaits the strategy. TryReplaceConveyorLikeBeforeSummon is a separate step: when
 * ConveyorReplacementPolicy allows, it picks up the object already under the cursor into the
 * player inventory.
 */
using System;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Map;
using Map.Directions;
using Map.MapObjects.IOPort;
using Map.MapObjects.PureClass;
using UI.Cursor;
using UI.Cursor.Preview;
using UI.SelectableWindow.Managers;

namespace Fams.Summon.Strategy
{
    /// <summary>
    /// 召喚した物に応じて、ストラテジを切り替え、生成を担当するクラス
    /// </summary>
    public class SummonStrategyDistributor
    {
        readonly FamType _famType;
        readonly string _useItemID;
        readonly SummonEnableChecker.SummonType _summonType;
        readonly ISummonStrategy _summonStrategy;
        readonly PutDirection _putDirection;
        /// <summary>
        /// Optional; while unset, CallStrategyWithCheckAsync skips the notification.
        /// </summary>
        Action<FamType> _onSummonEnabled;
        public readonly IOPattern ioPattern;
        readonly Map.FieldItem.ConveyorTransportManager _conveyorTransportManager;
        public ISummonStrategy SummonStrategy => _summonStrategy;

        public SummonStrategyDistributor(
            FamType famType,
            GridManager gridManager,
            InventoryUIManager uiManager)
        {
            _famType = famType;
            var mapObjectPlacer = gridManager.MapObjectPlacer;
            _conveyorTransportManager = gridManager.ConveyorTransportManager;
            // Worker needs a harvestable in front, every other type only an empty owned grid.
            _summonType = famType == FamType.Worker
                ? SummonEnableChecker.SummonType.ByHarvestable
                : SummonEnableChecker.SummonType.OnEmptyGrid;

            _summonStrategy = new SummonOnEmptyGridStrategy(mapObjectPlacer, uiManager);
            _putDirection = mapObjectPlacer.PutDirection;
            _useItemID = FamMaster.Instance.ParamsOnBoot[_famType].SummonItemID;
            ioPattern = FamMaster.Instance.ParamsOnBoot[_famType].IOPattern;
        }

        public void SetSummonEnabledCallback(Action<FamType> onSummonEnabled)
        {
            _onSummonEnabled = onSummonEnabled;
        }

        public async UniTask<FamObject> CallStrategyWithCheckAsync(
            CursorHitChecker cursorHitChecker,
            int summonCount,
            bool isSpawnFailedMessage)
        {
            // 召喚可能かの判定
            if (!SummonEnableChecker.CheckEnable(_summonType, _famType, cursorHitChecker, _putDirection,
                    isSpawnFailedMessage))
            {
                // Returns null before the callback or the strategy run, so nothing is placed or
                // notified.
                return null;
            }

            // 向きを決定
            Direction4 placementDirection = _putDirection.GetDirection();

            // 召喚可能となった時のイベント処理
            _onSummonEnabled?.Invoke(_famType);

            // ストラテジを用いて召喚
            var obj = await _summonStrategy.ExecuteSummonAsync(cursorHitChecker, _famType, placementDirection);

            return obj;
        }

        public bool CheckEnable(
            CursorHitChecker cursorHitChecker,
            int summonCount,
            bool isSpawnFailedMessage)
        {
            return SummonEnableChecker.CheckEnable(_summonType, _famType, cursorHitChecker, _putDirection,
                isSpawnFailedMessage);
        }


        /// <summary>
        /// 召喚前に、ベルトコンベア上に召喚しようとしていた場合、既存のコンベアを回収する
        /// </summary>
        public bool TryReplaceConveyorLikeBeforeSummon(CursorHitChecker cursorHitChecker)
        {
            if (cursorHitChecker == null)
            {
                return false;
            }

            // One snapshot feeds both the mode decision and the pickup, so both see the same hit.
            CursorHitSnapshot hitSnapshot = cursorHitChecker.CreateSnapshot();
            var conveyorReplacementMode = GetConveyorReplacementMode(hitSnapshot);
            if (conveyorReplacementMode == ConveyorReplacementMode.Denied)
            {
                return false;
            }

            // Only ReplaceAndPreserveTransport sets this; any other allowed mode passes false to
            // the pickup.
            bool preserveConveyorRouteCell =
                conveyorReplacementMode == ConveyorReplacementMode.ReplaceAndPreserveTransport;

            // コンベア・パイプを削除する
            return CollectCursorHitMapObject(hitSnapshot, preserveConveyorRouteCell);
        }

        ConveyorReplacementMode GetConveyorReplacementMode(CursorHitSnapshot hitSnapshot)
        {
            // With an adjusted global address the object at that address is used instead of the
            // raw hit, matching the grid the summon strategy places onto.
            var mapObject = hitSnapshot.IsUseAdjustedGlobalAddress
                ? hitSnapshot.GetAdjustedMapObject()
                : hitSnapshot.HitMapObjectClass;

            return ConveyorReplacementPolicy.GetPlacementMode(
                _famType,
                mapObject,
                Input.PlayerAction.PlacementModifierInput.IsSameTypeConveyorOverwriteAllowed()
            );
        }

        bool CollectCursorHitMapObject(CursorHitSnapshot hitSnapshot, bool preserveConveyorRouteCell)
        {
            var mapObject = hitSnapshot.IsUseAdjustedGlobalAddress
                ? hitSnapshot.GetAdjustedMapObject()
                : hitSnapshot.HitMapObjectClass;

            if (mapObject == null)
            {
                return false;
            }

            // The player inventory's depositor receives whatever the picked-up object refunds.
            var depositor = Items.Inventory.InventoryManager.playerInventory.GetDepositor();
            // UnSummon
            if (mapObject.pivot.TryGetComponent(out Map.IPickUpAble converyor))
            {
                string collectedItemID = converyor.PickUpAndGetItemID(
                    depositor,
                    _conveyorTransportManager,
                    preserveConveyorRouteCell
                );
                // "None" is what a pickup returns when it did nothing, as FamDestroyer does, so
                // any other ID counts as success.
                return collectedItemID != "None";
            }
            else
            {
                return false;
            }
        }
    }
}
