/*
 * Keeps a deck of unused leases and a fixed number of choice slots drawn from it through an
 * ILeaseSelector. RollAll puts unused slot leases back into the deck and refills every slot.
 * Executed leases are dropped, so each lease can be drawn only until it is used. The deck list
 * passed in is changed in place.
 */
using System;
using System.Collections.Generic;
using Lease.LeaseSelector;

namespace Lease.LeasePoolHelpers
{
    public class LeasePool
    {
        public int ChoiceCount => _chosen.Length;

        private readonly List<LeaseBase> _deck;
        private readonly LeaseBase[] _chosen;
        private readonly ILeaseSelector _selector;
        private readonly Random _random = new Random();

        /// <summary>
        /// 未使用のリースを指定インデックスの選択肢に配置する
        /// </summary>
        private void Roll(int index)
        {
            // With an empty deck the slot stays null, and the selector is never asked to pick from
            // zero candidates.
            if (_deck.Count == 0) return;

            int deckIndex = _selector.SelectIndex(_random, _deck);
            _chosen[index] = _deck[deckIndex];
            // Removing the drawn lease keeps two slots from holding the same lease.
            _deck.RemoveAt(deckIndex);
        }

        /// <summary>
        /// 指定インデックスの選択肢を取得する
        /// </summary>
        public LeaseBase GetChosen(int index) => _chosen[index];

        /// <summary>
        /// Example: a deck of 5 with 3 slots leaves 2 in the deck after construction. Executing one
        /// slot and calling RollAll returns the 2 unused choices (deck 4) and draws 3, leaving 1.
        /// </summary>
        public void RollAll()
        {
            // 全未使用の選択肢をデッキに戻す
            for (int i = 0; i < _chosen.Length; i++)
            {
                if (_chosen[i] != null && !_chosen[i].IsUsed)
                    _deck.Add(_chosen[i]);
                _chosen[i] = null;
            }

            for (int i = 0; i < _chosen.Length; i++)
                Roll(i);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LeasePool(List<LeaseBase> deck, LeasePoolConfig config, ILeaseSelector selector)
        {
            _deck = deck;
            _chosen = new LeaseBase[config.ChoiceCount];
            _selector = selector;

            RollAll();
        }
    }
}
