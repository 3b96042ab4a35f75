/*
 * Picks one patron uniformly from the current game mode's patron list in two passes: first it
 * counts the candidates, then it draws a position among them and walks the list to it.
 */
using BaseSystem;
using UnityEngine;

namespace Tax
{
    /// <summary>
    /// 房税の柱指定効果で共通に使う、現在の集客柱一覧だけからの均等抽選。
    /// 元になる一覧に含まれる同じ柱の重複も、それぞれを独立候補として扱う。
    /// </summary>
    internal static class TaxRandomPatronSelector
    {
        public static Patron SelectFromCurrentPatrons()
        {
            var patrons = GameState.StaticStateHolders.CurrentPatrons.Get(
                GameState.StaticStateHolders.CurrentGameMode.Get);
            var candidateCount = 0;
            for (var i = 0; i < patrons.Length; i++) if (IsCandidate(patrons[i])) candidateCount++;
            if (candidateCount <= 0) return Patron.Undefined;

            // With int bounds, Random.Range excludes the maximum, so 3 candidates give 0–2. The
            // loop counts down and returns the candidate at that position.
            var selectedNumber = Random.Range(0, candidateCount);
            for (var i = 0; i < patrons.Length; i++)
            {
                var patron = patrons[i];
                if (!IsCandidate(patron)) continue;
                if (selectedNumber-- <= 0) return patron;
            }
            return Patron.Undefined;
        }

        private static bool IsCandidate(Patron patron)
        {
            // Undefined and Gehenna are never candidates, so a list holding only these yields
            // Undefined.
            return patron != Patron.Undefined && patron != Patron.Gehenna;
        }
    }
}
