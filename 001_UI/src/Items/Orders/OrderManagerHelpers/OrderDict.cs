using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Buff.BuffManagerHelpers;
using Items.Orders.OrderMasterData;
using Items.Orders.OrderPoolHelpers;
using UnityEngine;

namespace Items.Orders.OrderManagerHelpers
{
    /// <summary>
    /// Dictionary that maps order roll configurations to available orders.
    /// Provides lookup functionality for finding orders based on orderer and level criteria.
    /// </summary>
    public class OrderDict
    {
        // Dictionary mapping order roll configurations to available orders
        Dictionary<OrderRollConfig, OrderList> _allOrders;

        /// <summary>
        /// Builds the whole lookup at once; each template becomes one order under its orderer and
        /// level key.
        /// </summary>
        public OrderDict(
            BuffTagsRecorder buffTagsRecorder,
            IEnumerable<OrderTemplate> templates)
        {
            InitFromTemplates(buffTagsRecorder, templates);
        }

        /// <summary>
        /// Gets all available order configurations and their associated order lists.
        /// </summary>
        /// <returns>The dictionary of all order configurations.</returns>
        Dictionary<OrderRollConfig, OrderList> GetAllOrders()
        {
            // Logs when the lookup is missing but still returns null, which makes FilterByOrderer
            // throw on the foreach.
            if (_allOrders == null)
            {
                Debug.LogWarning("No order master data found");
            }

            return _allOrders;
        }

        void InitFromTemplates(
            BuffTagsRecorder buffTagsRecorder,
            IEnumerable<OrderTemplate> templates)
        {
            var temp = new Dictionary<OrderRollConfig, List<IOrder>>();

            foreach (var tpl in templates)
            {
                var order = OrderBuilder.BuildOrder(tpl, buffTagsRecorder);
                // OrderRollConfig and OrderLevel are records, so keys with the same orderer and
                // level compare equal and share one list.
                var key = new OrderRollConfig(tpl.orderer, new OrderLevel(tpl.level));

                // Templates with the same orderer and level are grouped into one list, keeping the
                // template order.
                if (!temp.TryGetValue(key, out var list))
                {
                    list = new List<IOrder>();
                    temp[key] = list;
                }

                list.Add(order);
            }

            _allOrders = new Dictionary<OrderRollConfig, OrderList>();
            foreach (var kv in temp)
            {
                // Every list handed to OrderList holds at least one order, since a key is only
                // added together with its first order.
                _allOrders[kv.Key] = new OrderList(kv.Value);
            }
        }

        /// <summary>
        /// Filters the available orders to only include those from the specified orderers.
        /// </summary>
        /// <param name="ordererList">The list of orderers to filter by.</param>
        /// <returns>A filtered dictionary containing only orders from the specified orderers.</returns>
        public Dictionary<OrderRollConfig, OrderList> FilterByOrderer(List<Patron> ordererList)
        {
            // Entries keep the same OrderList instances as the full lookup; only the dictionary is
            // new.
            var filteredOrders = new Dictionary<OrderRollConfig, OrderList>();

            foreach (var (orderConfig, orderList) in GetAllOrders())
            {
                var orderer = orderConfig.orderer;
                if (ordererList.Contains(orderer))
                {
                    filteredOrders.Add(orderConfig, orderList);
                }
            }

            return filteredOrders;
        }
    }
}
