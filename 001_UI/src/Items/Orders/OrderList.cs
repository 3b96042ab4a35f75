/*
 * Picks orders at random, weighted by each order's ChosenRate. The constructor checks the list
 * once and caches the total rate: the list must not be null or empty, must hold no null entry and
 * no negative rate, and the total must be positive and fit in an int. The random source can be
 * injected and defaults to Unity's Random.Range with an exclusive upper bound. Selection rolls a
 * ticket below the total, then walks the list subtracting rates until the ticket falls inside one
 * order's span.
 */
using Items.Orders.OrderPoolHelpers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Items.Orders
{
    public class OrderList
    {
        public OrderList(List<IOrder> orders)
            : this(orders, static maxExclusive => UnityEngine.Random.Range(0, maxExclusive))
        {
        }

        /// <summary>
        /// rollTicket receives the exclusive upper bound and must return a value in [0, bound). Any
        /// other value throws when an order is selected.
        /// </summary>
        internal OrderList(List<IOrder> orders, Func<int, int> rollTicket)
        {
            if (orders == null)
            {
                throw new ArgumentNullException(nameof(orders));
            }

            if (orders.Count == 0)
            {
                throw new ArgumentException("Order list must not be empty.", nameof(orders));
            }

            _rollTicket = rollTicket ?? throw new ArgumentNullException(nameof(rollTicket));
            // Summed as a long so overflow is caught after each addition instead of wrapping. For
            // example, two orders at int.MaxValue pass the first add and throw on the second.
            long totalChosenRate = 0;
            foreach (var order in orders)
            {
                if (order == null)
                {
                    throw new ArgumentException("Order list must not contain null.", nameof(orders));
                }

                if (order.ChosenRate < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(orders),
                        $"ChosenRate must not be negative: {order.Orderer} / Level {order.Level?.level} / {order.ChosenRate}");
                }

                totalChosenRate += order.ChosenRate;
                if (totalChosenRate > int.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(orders),
                        $"Total ChosenRate must not exceed {int.MaxValue}.");
                }
            }

            // Zero-rate orders are allowed, but a list in which every rate is zero is rejected.
            if (totalChosenRate <= 0)
            {
                throw new ArgumentException("Order list must contain a positive ChosenRate.", nameof(orders));
            }

            // The list is stored by reference, and the total is computed only here.
            _orders = orders;
            _totalChosenRate = (int)totalChosenRate;
        }

        public IOrder GetRandomOrder()
        {
            return GetRandomOrderInternal(_totalChosenRate, null);
        }

        /// <summary>
        /// Rates of the orders that pass the predicate are summed again on each call, and null is
        /// returned when none pass or every passing order has rate zero. The predicate runs again
        /// during the walk, so it must give the same answers both times.
        /// </summary>
        public IOrder GetRandomOrder(Predicate<IOrder> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            var totalChosenRate = 0;
            foreach (var order in _orders)
            {
                if (predicate(order))
                {
                    totalChosenRate += order.ChosenRate;
                }
            }

            if (totalChosenRate <= 0)
            {
                return null;
            }

            return GetRandomOrderInternal(totalChosenRate, predicate);
        }

        /// <summary>
        /// Example with rates 5, 0 and 3 and a total of 8: tickets 0 to 4 pick the first order.
        /// Subtracting 5 turns tickets 5 to 7 into 0 to 2, the zero-rate order is skipped because
        /// no ticket is below 0, and the third order is picked.
        /// </summary>
        private IOrder GetRandomOrderInternal(int totalChosenRate, Predicate<IOrder> predicate)
        {
            var ticket = _rollTicket(totalChosenRate);
            if (ticket < 0 || ticket >= totalChosenRate)
            {
                throw new InvalidOperationException(
                    $"Order roll ticket must be in [0, {totalChosenRate}): {ticket}");
            }

            foreach (var order in _orders)
            {
                if (predicate != null && !predicate(order))
                {
                    continue;
                }

                if (ticket < order.ChosenRate)
                {
                    return order;
                }

                ticket -= order.ChosenRate;
            }

            // Reached only when the rates seen during the walk sum to no more than the ticket, for
            // example if orders or rates changed after the total was computed.
            throw new InvalidOperationException("Failed to select an Order from the weighted list.");
        }

        private readonly List<IOrder> _orders;
        private readonly int _totalChosenRate;
        private readonly Func<int, int> _rollTicket;
    }
}
