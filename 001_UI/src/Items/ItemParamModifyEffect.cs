/*
 * Pairs a search operation, which picks tag slots on an item, with an operation that changes each
 * picked slot; callers collect targets first and then apply.
 */
using System.Collections.Generic;
using Pact;
using Pact.Pacts.ItemParamPacts;

namespace Items
{
    /// <summary>
    /// 指定したアイテムパラメーターを変更するバフエフェクト
    /// </summary>
    public class ItemParamModifyEffect
    {
        private readonly ISearchOperation _searchOperation;
        private readonly IItemParamOperation _itemParamOperation;


        public ItemParamModifyEffect(ISearchOperation searchOperation, IItemParamOperation itemParamOperation)
        {
            _searchOperation = searchOperation;
            _itemParamOperation = itemParamOperation;
        }

        /// <summary>
        /// Reports the add amount or multiplier of the wrapped operation, or 0 for any other
        /// operation type.
        /// </summary>
        public float GetApplyCount()
        {
            return _itemParamOperation switch
            {
                AddCountItemParamOperation addOp => addOp.AddValue,
                MultiplyItemParamOperation multiplyOp => multiplyOp.MultiplyValue,
                _ => 0
            };
        }

        /// <summary>
        /// 適用対象の探索のみを行う（副作用なし）。
        /// </summary>
        public bool TryCollectTargets(Item item, out List<int> targetSlots)
        {
            targetSlots = _searchOperation.SearchSlots(item);
            // True only when the search found at least one slot.
            return targetSlots.Count > 0;
        }

        /// <summary>
        /// 副作用を伴う書き込みのみ（事前に <see cref="TryCollectTargets"/> 済みの前提）。
        /// </summary>
        public void Apply(Item item, IReadOnlyList<int> targetSlots)
        {
            // Slots are applied in the order given, and a repeated slot is changed again.
            foreach (var slot in targetSlots)
            {
                _itemParamOperation.Apply(slot, item);
            }
        }
    }
}
