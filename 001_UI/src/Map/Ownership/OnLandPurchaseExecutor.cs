/*
 * Keeps two lists of land purchase buffs, one for paid purchases and one for free ones, and runs
 * them in registration order when LandPurchaseManager reports a purchase. The free list also
 * answers whether any free-land buff is currently active. Buffs that are also IBuff run inside a
 * stats reason scope, so their effects are recorded as buff income under their tag ID.
 */
using System;
using System.Collections.Generic;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Biome;
using R3;

namespace Map.Ownership
{
    public class OnLandPurchaseExecutor
    {
        private readonly IDisposable _gameEndDisposable;
        
        private readonly List<IOnLandPurchase> _buffs = new();
        private readonly List<IOnLandPurchaseFree> _buffsFree = new();

        public OnLandPurchaseExecutor()
        {
            // When the game state manager reports its destruction, only the paid-purchase list is
            // cleared. The subscription is tied to that manager's lifetime through AddTo.
            GameState.GameStateManager.Instance.OnDestroyed
                .Subscribe(_ =>
                {
                    _buffs.Clear();
                })
                .AddTo(GameState.GameStateManager.Instance);
        }

        public void RegisterBuff(IOnLandPurchase buff)
        {
            // Nothing prevents registering the same buff twice, in which case it runs twice per
            // purchase.
            _buffs.Add(buff);
        }

        public void RegisterBuffFree(IOnLandPurchaseFree buff)
        {
            _buffsFree.Add(buff);
        }

        public bool IsActiveSetLandPriceFree()
        {
            // Any active ISetLandPriceFree found makes the result true.
            foreach (var buff in _buffsFree)
            {
                if (buff is ISetLandPriceFree setLandPriceFree && setLandPriceFree.IsActive())
                {
                    return true;
                }
            }
            
            return false;
        }

        public void Execute(TagCount price, BiomeType biome)
        {
            foreach (var b in _buffs)
            {
                if (b is not IBuff buff)
                {
                    b.Execute(price, biome);
                    continue;
                }

                // The using block closes the reason scope after the buff runs, even if Execute
                // throws.
                using (ResourceTagsRecorder.BeginStatsReason(
                           StatsCashReason.BuffRelicIncome, buff.GetTagID()))
                {
                    b.Execute(price, biome);
                }
            }
        }

        public void ExecuteFree()
        {
            foreach (var b in _buffsFree)
            {
                if (b is not IBuff buff)
                {
                    b.Execute();
                    continue;
                }

                using (ResourceTagsRecorder.BeginStatsReason(
                           StatsCashReason.BuffRelicIncome, buff.GetTagID()))
                {
                    b.Execute();
                }
            }
        }
    }
}
