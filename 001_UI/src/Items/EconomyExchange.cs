/*
 * Plans and then commits a demand-for-reward exchange across value-count recorders. TryPlan checks
 * every demand and sums tribute costs per recorder and ID. It stages inventory withdrawals and the
 * item reward in per-inventory InventoryExchangePlan objects, and returns the first failure
 * without changing anything; Preview exposes only that check. TryExecute reruns the plan and then,
 * inside an EconomyNotificationScope, consumes tag costs, applies the staged inventory changes,
 * calls markCommitted, grants any tag reward and runs follow-up effects. Notifications queued
 * during the commit run only when the scope is disposed, after the result has been built.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Items.IDemands;
using Items.IRewards;
using Items.Inventory;
using Items.Delivery;
using Items.ValueCountSettings;
namespace Items
{
    /// <summary>
    /// Outcome of TryExecute. Failed carries a failure code and a default reward; Committed,
    /// reachable only inside the assembly, carries EconomyFailure.None and the granted reward.
    /// </summary>
    public readonly struct EconomyExecutionResult
    {
        private EconomyExecutionResult(bool succeeded, EconomyFailure failure, RewardGrantResult reward)
        { Succeeded = succeeded; Failure = failure; Reward = reward; }
        public bool Succeeded { get; }
        public EconomyFailure Failure { get; }
        public RewardGrantResult Reward { get; }
        public static EconomyExecutionResult Failed(EconomyFailure failure) => new EconomyExecutionResult(false, failure, default);
        internal static EconomyExecutionResult Committed(RewardGrantResult reward) => new EconomyExecutionResult(true, EconomyFailure.None, reward);
    }

    internal static class EconomyExchange
    {
        /// <summary>
        /// Runs the same checks as TryExecute but with no prepared effect, so a null reward gives
        /// InvalidConfiguration here even where TryExecute with a prepared effect would pass; the
        /// built plan is thrown away.
        /// </summary>
        public static EconomyFailure Preview(IReadOnlyList<IDemand> demands, AddValueCountReward reward) => TryPlan(demands, reward, false, out _);

        public static EconomyExecutionResult TryExecute(IReadOnlyList<IDemand> demands, AddValueCountReward reward, Action markCommitted, Action preparedEffect = null, StatsCashReason expenseReason = StatsCashReason.OrderExpense, StatsCashReason incomeReason = StatsCashReason.OrderIncome)
        {
            // Refuses to start while another commit's scope is open, since constructing a second
            // EconomyNotificationScope would throw.
            if (markCommitted == null || EconomyNotificationScope.IsDeferring)
                return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);

            var failure = TryPlan(demands, reward, preparedEffect != null, out var plan);
            if (failure != EconomyFailure.None)
                return EconomyExecutionResult.Failed(failure);
            using (new EconomyNotificationScope())
            {
                // Cross-recorder tag balances have no atomic transaction. Taking them after local rewards would
                // clone/destroy inputs on failure; only unsupported reward combinations are rejected in this phase.
                foreach (var cost in plan.Costs)
                {
                    // Inventory costs are skipped here because their withdrawals are already
                    // staged in the plan and are applied together below.
                    if (cost.Key.Item1 is InventoryDB) continue;
                    // The narrowing cast holds because TryPlan rejected any summed cost above
                    // int.MaxValue.
                    var tag = new ValueCountSettings.TagCount(cost.Key.Item2, (int)cost.Value);
                    bool consumed = cost.Key.Item1 is ResourceTagsRecorder resourceTags
                        ? resourceTags.TryConsume(tag, expenseReason)
                        : cost.Key.Item1.TryConsume(tag);
                    // Reaching this means a recorder changed between planning and commit; the
                    // exception leaves the using block, so the scope still disposes and flushes
                    // queued notifications.
                    if (!consumed)
                        throw new InvalidOperationException("Validated economy cost could not commit.");
                }

                foreach (var inventory in plan.Inventories.Values) inventory.Apply();
                // Everything after markCommitted counts as done: exceptions from reward granting,
                // the prepared effect or OnComplete are logged, and the result is still Committed.
                markCommitted();
                // For an inventory reward this is the converted ID and deposited count fixed at
                // planning time.
                var result = plan.ItemResult;
                try
                {
                    if (reward?.RewardValueCount is TagCount rewardTag)
                    {
                        // A tag reward reports the observed change, not the requested count: 5
                        // before and 8 after returns 3, and a drop returns 0 through Math.Max.
                        int before = reward.TargetRecorder.GetCount(rewardTag.TagID);
                        if (reward.TargetRecorder is ResourceTagsRecorder resourceTags)
                            resourceTags.AddRecord(rewardTag, 1, incomeReason);
                        else
                            reward.TargetRecorder.AddRecord(rewardTag);
                        int after = reward.TargetRecorder.GetCount(rewardTag.TagID);
                        result = new RewardGrantResult(new ValueCountSettings.TagCount(rewardTag.TagID, Math.Max(0, after - before)));
                    }
                    preparedEffect?.Invoke();
                    // Only RecipeRemoveDemand instances get OnComplete; other demand types are not
                    // notified.
                    foreach (var demand in demands) if (demand is RecipeRemoveDemand) demand.OnComplete();
                }
                catch (Exception ex) { Debug.LogException(ex); }
                return EconomyExecutionResult.Committed(result);
            }
        }

        /// <summary>
        /// Validates without side effects and fills plan. It returns InvalidConfiguration for null
        /// demands, for neither reward nor prepared effect, for an unsupported recorder and value
        /// pairing, or for an unknown demand type. It returns DemandNotSatisfied for unmet checks
        /// or costs, and InventoryFull when none of the reward fits. Demands are walked in list
        /// order, and the first failure wins.
        /// </summary>
        private static EconomyFailure TryPlan(IReadOnlyList<IDemand> demands, AddValueCountReward reward, bool hasPreparedEffect, out Plan plan)
        {
            plan = new Plan();
            if (demands == null || (reward == null && !hasPreparedEffect)) return EconomyFailure.InvalidConfiguration;

            // A recipe is a disjoint cost/output conversion.  Reject aliases and
            // incompatible recorders now, before consuming anything, instead of
            // creating an unrecoverable commit-time side effect.
            foreach (var demand in demands)
            {
                switch (demand)
                {
                    case TributeDemand tribute:
                    {
                        var value = tribute.DemandValueCount;
                        if (!Supports(tribute.TargetRecorder, value)) return EconomyFailure.InvalidConfiguration;
                        if (value.Count > 0)
                        {
                            // Costs are summed per recorder and ID as long, so two 3-unit tributes
                            // of one item from the same inventory become a single cost of 6; a
                            // tribute count of zero or less adds nothing.
                            var key = (tribute.TargetRecorder, value.Key.GetID());
                            plan.Costs.TryGetValue(key, out var cost);
                            plan.Costs[key] = cost + value.Count;
                        }
                        break;
                    }
                    case StockCheckDemand _:
                    case FamStockDemand _:
                    case DeliveryCountDemand _:
                    case CraftTimesDemand _:
                    case RecipeRemoveDemand _:
                        // These demand types cost nothing; they only have to be satisfied at
                        // planning time.
                        if (!demand.IsSatisfied()) return EconomyFailure.DemandNotSatisfied;
                        break;
                    default:
                        return EconomyFailure.InvalidConfiguration;
                }
            }

            foreach (var cost in plan.Costs)
            {
                // Each summed cost must fit in int and be covered by the recorder's current count.
                if (cost.Value > int.MaxValue || cost.Key.Item1.GetCount(cost.Key.Item2) < cost.Value) return EconomyFailure.DemandNotSatisfied;
                // Withdrawals go into the inventory's shared exchange plan, so later withdrawals
                // and the reward deposit work against the same staged state.
                if (cost.Key.Item1 is InventoryDB inventory && !plan.For(inventory).Withdraw(cost.Key.Item2, (int)cost.Value)) return EconomyFailure.DemandNotSatisfied;
            }
            // With no reward, only a prepared effect follows, so planning ends here.
            if (reward == null) return EconomyFailure.None;
            if (!Supports(reward.TargetRecorder, reward.RewardValueCount) || reward.RewardValueCount.Count <= 0) return EconomyFailure.InvalidConfiguration;
            // Tag rewards need no staging; they are granted at commit time.
            if (!(reward.TargetRecorder is InventoryDB rewardInventory)) return EconomyFailure.None;

            // The cast is sound because Supports pairs InventoryDB only with ItemCount.
            var requested = (ValueCountSettings.ItemCount)reward.RewardValueCount;
            var exchange = plan.For(rewardInventory);
            var depositor = rewardInventory.GetDepositor();
            // The inventory's depositor may turn the requested ID and count into another ID and
            // count; an empty ID, None or a non-positive count is a configuration error.
            string converted = depositor.ConvertItemExecutor.ExecuteConvertID(requested.ItemID, out bool consume);
            int convertedCount = depositor.ConvertItemExecutor.ExecuteConvertCount(converted, requested.Count);
            if (string.IsNullOrEmpty(converted) || converted == ItemIDs.None || convertedCount <= 0) return EconomyFailure.InvalidConfiguration;
            int deposited = exchange.Deposit(converted, convertedCount);
            // A partial deposit still succeeds, and only zero deposited is InventoryFull. The
            // reported reward is the deposited amount, so 10 converted with 4 deposited reports 4.
            if (deposited == 0) return EconomyFailure.InventoryFull;

            exchange.SetReceipt(new InventoryDepositResult(converted, convertedCount, deposited), consume);
            plan.ItemResult = new RewardGrantResult(new ValueCountSettings.ItemCount(converted, deposited));
            return EconomyFailure.None;
        }

        /// <summary>
        /// Accepts exactly three pairings: an inventory with a real item ID, or a resource-tag or
        /// buff-tag recorder with a tag that the recorder allows to be exchanged.
        /// </summary>
        private static bool Supports(IValueCountRecorder recorder, ValueCountSettings.ValueCount value) =>
            recorder is InventoryDB && value is ValueCountSettings.ItemCount item && !string.IsNullOrEmpty(item.ItemID) && item.ItemID != ItemIDs.None
            || recorder is ResourceTagsRecorder resourceTags && value is ValueCountSettings.TagCount resourceTag && resourceTags.CanExchange(resourceTag.TagID)
            || recorder is Buff.BuffManagerHelpers.BuffTagsRecorder buffTags && value is ValueCountSettings.TagCount buffTag && buffTags.CanExchange(buffTag.TagID);
        /// <summary>
        /// Working state for one planning pass, discarded if planning fails.
        /// </summary>
        private sealed class Plan
        {
            public readonly Dictionary<(IValueCountRecorder, string), long> Costs = new Dictionary<(IValueCountRecorder, string), long>();
            public readonly Dictionary<InventoryDB, InventoryExchangePlan> Inventories = new Dictionary<InventoryDB, InventoryExchangePlan>();
            public RewardGrantResult ItemResult;
            /// <summary>
            /// Returns the single exchange plan for an inventory and creates it on first use, so
            /// all costs and the deposit for that inventory share it.
            /// </summary>
            public InventoryExchangePlan For(InventoryDB inventory)
            {
                if (!Inventories.TryGetValue(inventory, out var value)) Inventories.Add(inventory, value = new InventoryExchangePlan(inventory));
                return value;
            }
        }
    }

    /// <summary>
    /// Process-wide single scope that defers economy notifications during a commit; only one can be
    /// open at a time, and opening another throws.
    /// </summary>
    internal sealed class EconomyNotificationScope : IDisposable
    {
        private static EconomyNotificationScope _current;
        public static bool IsDeferring => _current != null;
        private readonly List<Action> _notifications = new List<Action>();
        public EconomyNotificationScope()
        {
            if (_current != null) throw new InvalidOperationException("Nested economy commit.");
            _current = this;
        }
        /// <summary>
        /// Valid only while a scope is open, since it reads _current directly.
        /// </summary>
        public static void Enqueue(Action notification) => _current._notifications.Add(notification);
        public void Dispose()
        {
            // A scope that is not current does nothing.
            if (!ReferenceEquals(_current, this)) return;
            _current = null;
            // Notifications run in enqueue order after _current is cleared, and each exception is
            // logged so the remaining ones still run.
            foreach (var notification in _notifications)
                try { notification(); } catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
