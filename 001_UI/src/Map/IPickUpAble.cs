/*
 * Marks map objects that can be picked up into a depositor, returning the collected item ID. The
 * conveyor manager is passed in for route-cell handling. The file also names the kinds of pickup
 * target.
 */
using Items;
using Items.ValueCountSettings;
using JetBrains.Annotations;
using Map.FieldItem;
using Utility;
using Action = System.Action;

namespace Map
{
    /// <summary>
    /// pick up できるオブジェクトであることを示す
    /// </summary>
    public interface IPickUpAble
    {
        /// <summary>回収してアイテムIDを返す</summary>
        /// <param name="preserveConveyorRouteCell">ルーターなど、回収後にルート情報を削除しない移動用途で使う。</param>
        public string PickUpAndGetItemID(IDepositor depositor, ConveyorTransportManager conveyorTransportManager, bool preserveConveyorRouteCell = false);

    }

    /// <summary>回収対象の種類</summary>
    public enum PickupType
    {
        None,
        Conveyor,
        Fam
    }
}
