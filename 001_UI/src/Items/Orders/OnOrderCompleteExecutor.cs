/*
 * Collects order-complete effects and runs them when an order is completed. RegisterBuff appends
 * to a list, and the constructor subscribes to the game-state manager's OnDestroyed stream to
 * clear that list, with the subscription's lifetime tied to the manager. Execute gets the main
 * depositor's recorder once and calls each active effect in registration order. Inactive effects
 * stay registered and are only skipped, and an effect registered twice runs twice.
 */
using Buff.Interface;
using GameState;
using Items.Delivery;
using R3;
using System;
using System.Collections.Generic;

namespace Items.Orders
{
    public class OnOrderCompleteExecutor
    {
        private readonly List<IOnOrderComplete> _buffs = new List<IOnOrderComplete>();
        private readonly IDisposable _gameEndDisposable;

        public void RegisterBuff(IOnOrderComplete onOrderComplete)
        {
            _buffs.Add(onOrderComplete);
        }

        public OnOrderCompleteExecutor()
        {
            _gameEndDisposable =
                GameStateManager.Instance.OnDestroyed
                    .Subscribe(_ => { _buffs.Clear(); })
                    .AddTo(GameStateManager.Instance);
        }

        private ResourceTagsRecorder GetMainRecorder()
        {
            return DeliveryDepositor.MainDepositor.GetRecorder();
        }


        public void Execute(IOrder completedOrder)
        {
            var recorder = GetMainRecorder();
            foreach (var onOrderComplete in _buffs)
            {
                if (onOrderComplete.IsActive())
                {
                    // The scope passes the BuffRelicIncome reason and this effect's tag ID while
                    // its Execute runs, and it closes before the next effect starts.
                    using (ResourceTagsRecorder.BeginStatsReason(StatsCashReason.BuffRelicIncome,
                               onOrderComplete.GetTagID()))
                    {
                        onOrderComplete.Execute(recorder, completedOrder);
                    }
                }
            }
        }
    }
}
