using System.Collections.Generic;
using BaseSystem;
using Items.Orders.OrderPoolHelpers;

namespace Items.Orders.OrderManagerHelpers
{
    /// <summary>
    /// Generates new orders from a pool of available order configurations.
    /// Filters orders based on available orderers and rolls them according to their odds.
    /// </summary>
    public class NewOrderRoller
    {
        // Dictionary of order configurations filtered by available orderers
        readonly Dictionary<OrderRollConfig, OrderList> _orderDict;

        /// <summary>
        /// Filters the order pool to only include orders from available orderers.
        /// </summary>
        /// <param name="orderers">The list of currently available orderers.</param>
        public NewOrderRoller(List<Patron> orderers, OrderDict orderDict)
        {
            // Filter orders to only include those from available orderers
            _orderDict = orderDict.FilterByOrderer(orderers);
        }

        /// <summary>
        /// Creates a random order clone based on the specified roll configuration.
        /// </summary>
        /// <returns>A cloned order if found, null otherwise.</returns>
        public IOrder CreateRandomOrderClone(OrderRollConfig orderRollConfig)
        {
            // A missing roll config gives null rather than an exception, so callers must handle an
            // absent orderer and level pair.
            return _orderDict.TryGetValue(orderRollConfig, out var orderToClone) ? orderToClone.GetRandomOrder().Clone() : null;
        }

        /// <summary>
        /// Creates a random order clone that matches the specified predicate.
        /// </summary>
        /// <param name="predicate">The condition that the generated order must satisfy.</param>
        /// <returns>A cloned order matching the predicate, or null if not found.</returns>
        public IOrder CreateRandomOrderClone(OrderRollConfig orderRollConfig, System.Predicate<IOrder> predicate)
        {
            // Clones are returned so a slot's order can change without altering the shared
            // template in the pool.
            if (!_orderDict.TryGetValue(orderRollConfig, out var orderList))
            {
                return null;
            }

            // GetRandomOrder with a predicate may find no match, which is passed back as null.
            var match = orderList.GetRandomOrder(predicate);
            return match?.Clone();
        }
        
        
    }
}
