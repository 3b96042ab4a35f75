/*
 * A tax effect is identified by a string ID and applied into a shared context once per slot index.
 * It is removed as a whole rather than per slot. It reports a value text per slot and turns its
 * current value into a results snapshot under a given game mode. TaxEffectIDs collects the string
 * constants usable as EffectID values.
 */
using GameState;
using UnityEngine;

namespace Tax
{
    public interface ITaxEffect
    {
        /// <summary> 効果ID </summary>
        string EffectID { get; }
        
        /// <summary> Slot毎の適用 </summary>
        void Apply(TaxEffectContext context, int slotIndex);

        /// <summary> 消去 </summary>
        void Remove(TaxEffectContext context);
        
        /// <summary> 値の返却 </summary>
        string GetValueText(int slotIndex);
        

        /// <summary>
        /// 現在の値を結果表示用のスナップショットへ変換する。
        /// </summary>
        TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode);
    }
    
    /// <summary>
    /// Each value spells its constant's name exactly, for example LongerCraft is "LongerCraft";
    /// keep the name and the string in step when adding an entry.
    /// </summary>
    public static class TaxEffectIDs
    {
        public const string LongerCraft = "LongerCraft";
        public const string SampleProvision = "SampleProvision";
        public const string SlowConveyor = "SlowConveyor";
        public const string HarvestRockPenalty = "HarvestRockPenalty";
        public const string HarvestTreePenalty = "HarvestTreePenalty";
        public const string ReduceTagCraftResult = "ReduceTagCraftResult";
        public const string ReduceItemCraftResult = "ReduceItemCraftResult";
        public const string CutLocalTag = "CutLocalTag";
        public const string CutBuffCash = "CutBuffCash";
        public const string Centralization = "Centralization";
        public const string FamCountPenalty = "FamCountPenalty";
        public const string LandCountPenalty = "LandCountPenalty";
        public const string LockRandomPatron = "LockRandomPatron";
        public const string NoTagRandomPatron = "NoTagRandomPatron";
        public const string OrderExecutePenalty = "OrderExecutePenalty";
    }
}
