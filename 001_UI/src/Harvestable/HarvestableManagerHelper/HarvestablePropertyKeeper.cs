/*
 * Per-object state for one harvestable. It holds its parameters, its normal and critical harvest
 * counters, the linked pivot object, and a reactive stock flag. TakenDamageCalculator reads
 * toughness from it and adds normal harvest counts. HarvestableResourceProducer reads the
 * parameters for drop rolls and adds critical counts.
 */
using R3;
using UnityEngine;

#nullable enable

namespace Harvestable.HarvestableManagerHelper
{
    /// <summary>
    /// 要素のプロパティ保持クラス
    /// </summary>
    public record HarvestablePropertyKeeper
    {
        /// <summary>
        /// The flag starts true. Outside code only gets it as a read-only Observable, so it cannot
        /// set the value.
        /// </summary>
        private readonly ReactiveProperty<bool> _hasStock = new(true);
        public Observable<bool> HasStock => _hasStock;

        private int _harvestedCount;          // 何回破壊されたか
        private int _critHarvestedCount;      // 何回クリティカル破壊されたか
        private readonly GameObject _pivot;   // 関連するPivotへの参照
        private readonly HarvestableParameters _parameters;

        public HarvestablePropertyKeeper(HarvestableParameters p, GameObject pivot)
        {
            // The keeper stores what Clone returns rather than the object passed in.
            _parameters = p.Clone();    // 複製して保持する
            _harvestedCount = 0;
            _critHarvestedCount = 0;
            _pivot = pivot;            // 関連付けられるPivot
        }

        #region アニメーションを含む処理

        private void StartDestroy()
        {
            _hasStock.Value = false;

            Object.Destroy(_pivot);
        }

        #endregion

        #region レコーダー用メソッド

        /// <summary>
        /// The counters add without bounds checks, so a negative argument lowers them.
        /// </summary>
        public void AddHarvestedCount(int i)
        {
            _harvestedCount += i;
        }

        public void AddCritHarvestedCount(int i)
        {
            _critHarvestedCount += i;
        }

        public int GetHarvestedCount()
        {
            return _harvestedCount;
        }

        public int GetCritHarvestedCount()
        {
            return _critHarvestedCount;
        }


        #endregion


        /// <summary>
        /// 耐久値を返します。
        /// </summary>
        /// <returns></returns>
        public int GetToughness()
        {
            // The value is read again on every call, so it can differ between calls.
            // TakenDamageCalculator rescales its stored damage when that happens.
            return _parameters.GetEffectiveToughness();
        }

        /// <summary>
        /// Returns the held instance itself, not a further copy.
        /// </summary>
        public HarvestableParameters GetParameters()
        {
            return _parameters;
        }
    }
}
