/*
 * Lets a placed familiar be picked up: it removes the familiar from the map and from conveyor
 * transport and returns the catalyst item paid at summon. SetReturnToPool supplies the MapObject
 * and an optional pool callback; without the callback the removed pivot is destroyed.
 * PickUpAndGetItemID also requires the familiar to sit in an owned parent grid, while
 * ForceRemoveAndGetItemID skips that check and refunds nothing. Every refusal returns "None";
 * success returns the paid item ID.
 */
using UnityEngine;
using Items.Inventory;
using Map.FieldItem;
using Map.MapObjects.PureClass;
using Items;

namespace Fams.Summon.UnSummon
{
    /// <summary>
    /// ファミリアを消去するクラス
    /// </summary>
    public class FamDestroyer : MonoBehaviour, Map.IPickUpAble
    {
        public FamSummonPropertyKeeper famSummonPropertyKeeper;
        System.Action<GameObject> _returnToPool;
        MapObject _mapObject;
        const float Size = 0.1f;

        public void SetReturnToPool(MapObject mapObject, System.Action<GameObject> returnToPool)
        {
            _mapObject = mapObject;
            _returnToPool = returnToPool;
        }

        void Awake()
        {
            // A trigger box of 0.1 units per side is added on wake so the object has a collider.
            var boxCollider = gameObject.AddComponent<BoxCollider>();
            boxCollider.isTrigger = true;
            boxCollider.size = new Vector3(Size, Size, Size);
        }

        public string PickUpAndGetItemID(
            IDepositor depositor,
            ConveyorTransportManager conveyorTransportManager,
            bool preserveConveyorRouteCell = false
        )
        {
            if (famSummonPropertyKeeper == null)
            {
                return "None";
            }

            // 自グリッドに収まるもものみ破壊可能
            if (!famSummonPropertyKeeper._isOwnParentGrid())
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("HitGridNotOwn");
                return "None"; //nullを返しても処理が通るのでnullは返さないほうが吉
            }

            return PickUpAndGetItemIDCore(depositor, conveyorTransportManager, preserveConveyorRouteCell);
        }

        public string ForceRemoveAndGetItemID(ConveyorTransportManager conveyorTransportManager)
        {
            if (famSummonPropertyKeeper == null)
            {
                return "None";
            }

            // Passing false for returnCatalyst keeps the null depositor from ever being used.
            return PickUpAndGetItemIDCore(null, conveyorTransportManager, false, false);
        }

        string PickUpAndGetItemIDCore(
            IDepositor depositor,
            ConveyorTransportManager conveyorTransportManager,
            bool preserveConveyorRouteCell,
            bool returnCatalyst = true
        )
        {
            MapObject mapObject = _mapObject;
            if (mapObject != null && !mapObject.CanRemovePivot)
            {
                return "None";
            }

            var keeper = famSummonPropertyKeeper;
            var paidItemCount = keeper.paidItemCount;
            // Items listed in FamTypes.CANNOT_COLLECT_CATALYST are never refunded.
            bool shouldReturnCatalyst = returnCatalyst
                                        && !FamTypes.CANNOT_COLLECT_CATALYST.Contains(paidItemCount.ItemID);

            // Capacity is checked before anything is removed, so a full inventory or a depositor
            // that is not an InventoryDepositor leaves the familiar in place.
            if (shouldReturnCatalyst
                && (depositor is not InventoryDepositor inventoryDepositor
                    || !inventoryDepositor.CanDepositWithoutConvert(paidItemCount)))
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("InventoryFull");
                return "None";
            }

            if (mapObject == null)
            {
                return "None";
            }

            // The callback runs inside TryRemovePivot; the second argument disposes of the pivot,
            // pooling it when a return callback was set.
            if (!mapObject.TryRemovePivot(() =>
            {
                conveyorTransportManager.RemoveObject(
                    keeper.globalAddress,
                    preserveConveyorRouteCell
                );

                if (shouldReturnCatalyst)
                {
                    var depositResult = depositor.DepositWithoutConvert(paidItemCount);
                    // Item1 false, or a leftover count above zero despite the earlier capacity
                    // check, throws.
                    if (!depositResult.Item1 || depositResult.Item2 > 0)
                    {
                        throw new System.InvalidOperationException(
                            "Catalyst deposit failed after capacity validation.");
                    }
                }

                // Cleared so a second pickup on this component returns "None" at the first check;
                // keeper was copied to a local for this reason.
                famSummonPropertyKeeper = null;
            }, _returnToPool ?? DestroyRemovedPivot))
            {
                return "None";
            }

            // The paid ID is returned even when no catalyst was refunded, as in a forced removal.
            return paidItemCount.ItemID;
        }

        static void DestroyRemovedPivot(GameObject instance)
        {
            Object.DestroyImmediate(instance);
        }
    }
}
