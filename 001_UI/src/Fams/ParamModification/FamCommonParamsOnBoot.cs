/*
 * Holds the per-familiar-type parameters that FamMaster keeps in ParamsOnBoot: prefab and preview
 * addresses, scale, the item ID spent to summon, IO pattern, inventory size and per-cell capacity,
 * and work speed base, add and multiplier. The constructor stores each argument as given except
 * the inventory cell count, which it clamps. Addresses, scale, IO pattern and base speed are
 * init-only, while inventory size, cell capacity and the speed add and multiplier keep public
 * setters and can change after construction.
 */
using Fams.EditIfFamAdd;
using Map.MapObjects.IOPort;
using Newtonsoft.Json;
using Player;
using UnityEngine;

namespace Fams.ParamModification
{
    /// <summary>
    /// ファミリアパラメータクラス。動的に生成される。
    /// </summary>
    public record FamCommonParamsOnBoot

    {
        /// <summary>
        /// 生成の前後で値を使わない画面で参照される値は、あえてプロパティで宣言されている。
        /// これはそれに該当する
        /// </summary>
        public FamCommonParamsOnBoot(
            string pivotPath,
            string previewPath,
            float WorkSpeedBase,
            string verbName,
            int inventoryCells,
            int cellCapacity,
            IOPattern ioPattern,
            bool isAlwaysReceive = false,
            float WorkSpeedMultiple = 1f,
            float workSpeedAdd = 0f,
            float scaleAdjust = 1f,
            bool isAnimateCarryingItem = false)
        {
            PrefabAddress = pivotPath;
            PreviewAddress = previewPath;
            ScaleAdjust = scaleAdjust;
            // The verbName argument is what ends up as SummonItemID, the value
            // SummonStrategyDistributor reads as its use item ID.
            SummonItemID = verbName;
            // Clamped into the range FAM_INVENTORY_CELLS_MIN to FAM_INVENTORY_CELLS_MAX; this
            // happens only here, so later assignments through the setter are stored as given.
            InventoryCells = Player.ZALRALIAParamLimits.ClampInt(inventoryCells, Player.ZALRALIAParamLimits.FAM_INVENTORY_CELLS_MIN, Player.ZALRALIAParamLimits.FAM_INVENTORY_CELLS_MAX);
            CellCapacity = cellCapacity;
            IOPattern = ioPattern;
            IsAnimateCarryingItem = isAnimateCarryingItem;
            this.WorkSpeedBase = WorkSpeedBase;
            WorkSpeedAdd = workSpeedAdd;
            this.WorkSpeedMultiple = WorkSpeedMultiple;
        }

        public string PrefabAddress { get; init; }
        public string PreviewAddress { get; init; }
        public float ScaleAdjust { get; init; }
        public string SummonItemID { get; init; }
        public IOPattern IOPattern { get; init; }
        public bool IsAnimateCarryingItem { get; init; }
        public float WorkSpeedBase { get; init; }
        public int InventoryCells { get; set; }
        public int CellCapacity { get; set; }
        public float WorkSpeedAdd { get; set; }
        public float WorkSpeedMultiple { get; set; }
    }
}
