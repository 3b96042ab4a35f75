using System;
using BaseSystem;

namespace Items.Orders.OrderPoolHelpers
{
    /// <summary>
    /// Describes the set of roll conditions to get the order.
    /// </summary>
    [Serializable]
    public record OrderRollConfig
    {
        /// <summary>
        /// Public mutable fields take part in record equality, so changing one while it is used as
        /// a dictionary key breaks lookups.
        /// </summary>
        public Patron orderer;
        public OrderLevel orderLevel;

        public OrderRollConfig(Patron orderer, OrderLevel orderLevel)
        {
            this.orderer = orderer;
            this.orderLevel = orderLevel;
        }
    }
}
