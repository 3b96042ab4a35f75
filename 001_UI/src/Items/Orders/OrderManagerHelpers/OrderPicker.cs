/*
 * Chooses the new order for one slot, for a normal game or for the tutorial, by asking that slot
 * to produce it.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using Tax;
using UnityEngine;

namespace Items.Orders.OrderManagerHelpers
{
    public static class OrderPicker
    {
        /// <summary>
        /// A slot gets a fixed unique orderer when one maps to its index; otherwise the slot rolls
        /// a random order.
        /// </summary>
        public static IOrder PickOnNormalGame(OrderPickerArgs args)
        {
            var index = args.index;
            var orderSlots = args.orderSlots;
            // チュートリアル以外は通常通りランダム生成
            if (TryGetAvailableUniqueOrderer(args.ordererSelector.UniqueOrdererList, index, out var uniqueOrderer))
            {
                return orderSlots[index].SetNewOrder(uniqueOrderer);
            }

            return orderSlots[index].SetNewOrder();
        }

        /// <summary>
        /// Maps slot indexes onto the orderers that TaxPatronLockService allows, skipping blocked
        /// ones. For example, with patrons A, B and C where B is blocked, slot 0 gets A, slot 1
        /// gets C, and slot 2 finds none and returns false.
        /// </summary>
        static bool TryGetAvailableUniqueOrderer(List<Patron> patrons, int fixedSlotIndex, out Patron orderer)
        {
            orderer = Patron.Undefined;
            if (patrons == null || fixedSlotIndex < 0)
            {
                return false;
            }

            var currentSlot = 0;
            for (var i = 0; i < patrons.Count; i++)
            {
                var candidate = patrons[i];
                if (!TaxPatronLockService.CanChooseOrderer(candidate))
                {
                    continue;
                }

                if (currentSlot == fixedSlotIndex)
                {
                    orderer = candidate;
                    return true;
                }
                currentSlot++;
            }
            return false;
        }

        /// <summary>
        /// チュートリアル用オーダー生成。対象はルシファー。
        /// </summary>
        public static IOrder PickOnTutorial(OrderPickerArgs args)
        {
            var index = args.index;
            var orderSlots = args.orderSlots;
            if (args.tutorialRewardLayout == null)
            {
                throw new InvalidOperationException("Tutorial reward layout is not initialized.");
            }
            // A slot with a layout reward ID must get a level 1 Lucifer order whose reward ID
            // matches exactly; with no match it throws, so the pool must hold such an order.
            if (args.tutorialRewardLayout.TryGetRewardID(index, out var rewardID))
            {
                var fixedOrder = orderSlots[index].SetNewOrderMatching(
                    Patron.Lucifer,
                    1,
                    candidate => string.Equals(candidate.Reward.GetRewardID(), rewardID, StringComparison.Ordinal));
                if (fixedOrder == null)
                {
                    throw new InvalidOperationException(
                        $"Tutorial order reward is missing from the Lucifer level 1 pool: {rewardID}");
                }

                return fixedOrder;
            }
            // Other slots take a random level from 1 to 3, since integer Range excludes 4.
            int chosenLevel = UnityEngine.Random.Range(1, 4);
            var order = orderSlots[index].SetNewOrder(Patron.Lucifer, chosenLevel);
            // Rerolls at most 1000 times while the demand or the reward is Cash; after that the
            // last roll is returned even if it still involves Cash.
            int safeguard = 0;
            // Cash以外が出るまでループ
            while (safeguard < 1000)
            {
                if (order.Reward.GetRewardID() == "Cash" || order.Demand.GetDemandedID() == "Cash")
                {
                    safeguard++;
                    order = orderSlots[index].SetNewOrder(Patron.Lucifer, chosenLevel);
                }
                else
                {
                    return order;
                }
            }
            return order;
        }


    }
}
