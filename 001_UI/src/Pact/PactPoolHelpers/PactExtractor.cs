/*
 * Finds the first pact in a deck supplied by a delegate whose pact ID or name key equals the given
 * key, and can remove it from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pact.MasterData;
using UnityEngine;

namespace Pact.PactPoolHelpers
{
    // 制約集の抽出クラス
    public class PactExtractor
    {
        /// <summary>
        /// Invoked on every access, so each call sees whatever list the delegate returns at that
        /// moment.
        /// </summary>
        private readonly Func<List<PactBase>> _getPactDeck;
    
        public PactExtractor(Func<List<PactBase>> getPactDeck)
        {
            _getPactDeck = getPactDeck;
        }

        // 名前から制約を抽出するメソッド
        public PactBase ExtractPactByName(string pactNameKey, bool deleteAfterExtract)
        {
            // Where is lazy, so IsMatch runs only until the first hit, and the first match in deck
            // order wins.
            foreach (PactBase pactBase in _getPactDeck().Where(pactBase => IsMatch(pactBase, pactNameKey)))
            {
                if (deleteAfterExtract)
                {
                    // The return right after the removal ends the enumeration, so the changed list
                    // is not iterated again.
                    _getPactDeck().Remove(pactBase);
                }

                return pactBase;
            }

            // Returned when no pact matches, including when the deck is empty.
            return null;
        }

        private bool IsMatch(PactBase pactBase, string pactKey)
        {
            return pactBase.GetPactID() == pactKey || pactBase.GetNameKey() == pactKey;
        }
    }
}
