/*
 * Tracks the cash price of one telephone, which starts at the initial cost and is multiplied by
 * the multiplier after each successful use. Callers check affordability with HasEnoughCost or
 * Preview, then pay through TryExecuteReward. That method builds a single cash tribute demand
 * against the game state's tags recorder and passes it, with the reward, to EconomyExchange. The
 * commit callback advances the use count and the price at once, while the observable price is only
 * pushed later through EconomyNotificationScope. After Dispose, Preview and TryExecuteReward
 * report Unavailable instead of touching the exchange.
 */
using System;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Items;
using Items.Delivery;
using Items.IDemands;
using Items.IRewards;
using R3;
using ValueCountSettings = Items.ValueCountSettings;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public sealed class TelephoneCostManager : IDisposable
    {
        private readonly int _initialCost;
        private readonly int _costMultiplier;
        /// <summary>
        /// Reactive mirror of _currentCost for subscribers; after a use it lags _currentCost until
        /// the queued notification runs.
        /// </summary>
        private readonly ReactiveProperty<int> _currentCostCount;
        /// <summary>
        /// Price actually used when building demands; it is updated synchronously inside the commit
        /// callback, so the next Preview already sees the new price.
        /// </summary>
        private int _currentCost;
        private bool _isDisposed;

        public TelephoneCostManager(int initialCost, int costMultiplier)
        {
            _initialCost = initialCost;
            _costMultiplier = costMultiplier;
            // Zero uses gives just the initial cost, because the multiplication loop does not run.
            _currentCost = CalculateCost(0);
            _currentCostCount = new ReactiveProperty<int>(_currentCost);
        }

        public int UsedCount { get; private set; }
        public int CurrentCostCount => _currentCost;
        public Observable<int> OnCurrentCostChanged => _currentCostCount;

        public bool HasEnoughCost(bool showFailureMessage)
        {
            var recorder = GameStateManager.Instance?.GetTagsRecorder();
            // A missing game state or tags recorder counts as not enough cash, so this returns
            // false and may show the failure message.
            if (recorder != null && recorder.IsEnoughCount(CreateCurrentCost()))
            {
                return true;
            }

            if (showFailureMessage)
            {
                MessageSpawner.Instance?.SpawnFailed("LackExecuteCost").Forget();
            }
            return false;
        }

        internal EconomyFailure Preview(AddValueCountReward reward)
        {
            if (_isDisposed)
            {
                // Once disposed the reactive property is gone, so no exchange is attempted.
                return EconomyFailure.Unavailable;
            }

            ResourceTagsRecorder recorder = GameStateManager.Instance?.GetTagsRecorder();
            return EconomyExchange.Preview(
                new IDemand[] { new TributeDemand(recorder, CreateCurrentCost(), "DemandCountTribute") },
                reward);
        }

        internal EconomyExecutionResult TryExecuteReward(AddValueCountReward reward, Action markCommitted)
        {
            // The commit callback is required because the exchange commit invokes it without a
            // null check.
            if (_isDisposed || markCommitted == null)
            {
                return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);
            }

            ResourceTagsRecorder recorder = GameStateManager.Instance?.GetTagsRecorder();
            return EconomyExchange.TryExecute(
                new IDemand[] { new TributeDemand(recorder, CreateCurrentCost(), "DemandCountTribute") },
                reward,
                () =>
                {
                    UsedCount++;
                    // Price for the next use, e.g. initial 100 and multiplier 3 give 300 after the
                    // first use and 900 after the second.
                    _currentCost = CalculateCost(UsedCount);
                    markCommitted();
                    // Captured now so the deferred notification publishes this use's price rather
                    // than whatever _currentCost holds when the queue runs.
                    int nextCost = _currentCost;
                    EconomyNotificationScope.Enqueue(() =>
                    {
                        // The object may be disposed before the queued action runs, and setting a
                        // disposed reactive property must be avoided.
                        if (!_isDisposed)
                        {
                            _currentCostCount.Value = nextCost;
                        }
                    });
                },
                null,
                StatsCashReason.TelephoneExpense,
                StatsCashReason.OrderIncome);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _currentCostCount.Dispose();
        }

        private ValueCountSettings.TagCount CreateCurrentCost()
        {
            return new ValueCountSettings.TagCount("Cash", CurrentCostCount);
        }

        private int CalculateCost(int usedCount)
        {
            // Accumulating in long lets one multiplication of two values below int.MaxValue
            // complete without overflow before the clamp check.
            long cost = _initialCost;
            for (int i = 0; i < usedCount; i++)
            {
                cost *= _costMultiplier;
                // Clamps and stops early, e.g. initial 1,000,000,000 with multiplier 3 reaches
                // 3,000,000,000 on the first step and returns int.MaxValue.
                if (cost >= int.MaxValue)
                {
                    return int.MaxValue;
                }
            }
            return (int)cost;
        }
    }
}
