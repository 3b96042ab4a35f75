/*
 * An order pairs a demand with a reward and tracks whether it is Unmet, Achievable or Completed.
 * Every construction takes the next value of a static counter as its ID, so clones get fresh IDs.
 * UpdateStatus works the state out again from the demand unless the order is already Completed.
 * TryComplete hands the demand and reward to EconomyExchange along with a callback that sets
 * Completed.
 */
using Items.IDemands;
using Items.IRewards;
using Items.Orders;
using Items.Orders.OrderPoolHelpers;
using UnityEngine;

namespace Items.Orders
{
    public class Order : IOrder
    {
        public int OrderId { get; private set; }
        public OrderLevel Level { get; private set; }
        public OrderState State { get; private set; } = OrderState.Unmet;

        public void ResetState()
            => State = OrderState.Unmet;

        public IDemand Demand { get; }
        public IReward Reward { get; }

        public string OrderName { get; private set; }

        public BaseSystem.Patron Orderer { get; private set; }

        public int ChosenRate { get; }
        public void SetOrderName(string orderName)
        {
            OrderName = orderName ?? string.Empty;
        }

        /// <summary>
        /// Shared by all orders and never reset, so IDs keep rising: the first order built gets 1
        /// and the second gets 2.
        /// </summary>
        private static int _orderCounter = 0;

        public Order(OrderLevel level, IDemand demand,
            IReward reward, string orderName, BaseSystem.Patron orderer, int chosenRate)
        {
            Level = level;
            OrderId = ++_orderCounter;
            Demand = demand;
            Reward = reward;
            OrderName = orderName;
            State = OrderState.Unmet;
            Orderer = orderer;
            ChosenRate = chosenRate;
        }

        /// <summary>
        /// The copy holds the results of Demand.Clone and Reward.Clone, keeps level, name, orderer
        /// and rate, and gets a new OrderId in the Unmet state.
        /// </summary>
        public IOrder Clone()
        {
            var demand = Demand.Clone();
            var reward = Reward.Clone();
            var newOrder = new Order(Level, demand, reward, OrderName, Orderer, ChosenRate);
            newOrder.ResetState();
            return newOrder;
        }

        public OrderState UpdateStatus()
        {
            if (State == OrderState.Completed)
            {
                return State; // 明示的に完了している場合はそのまま返す
            }

            State = Demand.IsSatisfied() ? OrderState.Achievable : OrderState.Unmet;
            return State;
        }

        public EconomyExecutionResult TryComplete()
        {
            if (State == OrderState.Completed)
            {
                return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);
            }

            // Completion is refused while economy notifications are being deferred, before any
            // exchange is attempted.
            if (EconomyNotificationScope.IsDeferring)
            {
                return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);
            }

            // Only an AddValueCountReward can be exchanged, and any other reward type is reported
            // as InvalidConfiguration.
            if (Reward is not AddValueCountReward reward)
            {
                return EconomyExecutionResult.Failed(EconomyFailure.InvalidConfiguration);
            }

            var result = EconomyExchange.TryExecute(new IDemand[] { Demand }, reward,
                markCommitted: () => { State = OrderState.Completed; },
                expenseReason: Items.Delivery.StatsCashReason.OrderExpense,
                incomeReason: Items.Delivery.StatsCashReason.OrderIncome);
            // After a failed exchange the state is worked out again from the demand, so the order
            // can fall back to Unmet or stay Achievable.
            if (!result.Succeeded)
            {
                UpdateStatus();
            }

            return result;
        }
    }
}
