/*
 * Completes one order at a time, counts successes in a static total and announces each completed
 * order through an R3 subject.
 */
using BaseSystem;
using Cysharp.Threading.Tasks;
using R3;

namespace Items.Orders.OrderManagerHelpers
{
    public class OrderCompleter
    {
        public static int TotalCompletedOrders { get; private set; }

        public Observable<IOrder> OnCompleteOrder => _onCompleteOrder;

        readonly Subject<IOrder> _onCompleteOrder = new();

        public OrderCompleter()
        {
            TotalCompletedOrders = 0;
        }

        /// <summary>
        /// Null or unfulfilled orders return false; an unfulfilled order shows "InventoryFull" for
        /// that failure and "OrderNotFullfilled" otherwise. The count rises before OnNext, so
        /// subscribers read the new total.
        /// </summary>
        public bool CompleteOrder(IOrder currentOrder)
        {
            if(currentOrder == null) return false;
            var result = currentOrder.TryComplete();
            if (!result.Succeeded)
            {
                MessageSpawner.Instance?.SpawnFailed(
                    result.Failure == EconomyFailure.InventoryFull
                        ? "InventoryFull"
                        : "OrderNotFullfilled").Forget();
                return false; // Not fulfilled yet.
            }

            TotalCompletedOrders++;
            _onCompleteOrder.OnNext(currentOrder);
            return true;
        }
        
        
        
    }
}
