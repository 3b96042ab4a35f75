/*
 * Fills the choice slots with a fixed list of Pacts chosen by the caller. Names beyond the current
 * choice count are dropped from the end of the list. Each remaining name is then resolved through
 * the extractor and passed to the slot setter at its index.
 */
using System;
using System.Collections.Generic;

namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// 指定されたPactを選択肢スロットへ順に設定するクラス。
    /// </summary>
    public class FixedHandCreator
    {
        /// <summary>
        /// Invoked on every loop check, so the slot count is read when CreateFixedHands runs rather
        /// than fixed at construction.
        /// </summary>
        private readonly Func<int> _getChoiceCount;
        private readonly PactExtractor _pactExtractor;
        private readonly Action<int, PactBase> _setChosenPact;

        public FixedHandCreator(
            Func<int> getChoiceCount,
            Action<int, PactBase> setChosenPact,
            PactExtractor pactExtractor)
        {
            _getChoiceCount = getChoiceCount;
            _setChosenPact = setChosenPact;
            _pactExtractor = pactExtractor;
        }

        /// <summary>
        /// 選択肢数を超える分を末尾から除き、残りのPactを先頭のスロットから順に設定する
        /// </summary>
        /// <param name="pactNames">Pact Names</param>
        public void CreateFixedHands(List<string> pactNames)
        {
            // Mutates the caller's list in place. For example, 5 names with 3 slots removes the
            // last two and keeps indices 0 to 2. A list shorter than the slot count leaves the
            // higher slots without a setter call.
            while (pactNames.Count > _getChoiceCount.Invoke())
            {
                pactNames.RemoveAt(pactNames.Count - 1);
            }

            for (int i = 0; i < pactNames.Count; i++)
            {
                // The second argument is true for every fixed hand.
                PactBase pact = _pactExtractor.ExtractPactByName(pactNames[i], true);
                _setChosenPact.Invoke(i, pact);
            }
        }
    }
}
