/*
 * Resolves, for each patron, the perk whose effects unlock that patron. The lookup is built once
 * from PerkMaster at class initialization, and TryGet only reads it.
 */
using System.Collections.Generic;
using BaseSystem;

namespace Unlocks.Perks
{
    /// <summary>
    /// パトロン解放演出に、副作用のないパトロン解放パークを解決する
    /// </summary>
    public static class PatronUnlockPerkResolver
    {
        private static readonly IReadOnlyDictionary<Patron, PerkProperty> PERKS_BY_PATRON = CreatePerksByPatron();

        public static bool TryGet(Patron patron, out PerkProperty perk)
        {
            return PERKS_BY_PATRON.TryGetValue(patron, out perk);
        }

        private static IReadOnlyDictionary<Patron, PerkProperty> CreatePerksByPatron()
        {
            var result = new Dictionary<Patron, PerkProperty>();
            var perks = PerkMaster.GetAll();

            foreach (var perk in perks)
            {
                if (perk?.Effects == null)
                {
                    continue;
                }

                // パトロン解放効果を持つパークだけを先着優先で登録する。
                foreach (var effect in perk.Effects)
                {
                    if (effect is EffectUnlockPatron unlockEffect)
                    {
                        // TryAdd keeps the first perk in PerkMaster order for a patron and
                        // silently ignores later ones, unlike the difficulty resolver, which drops
                        // duplicated targets.
                        result.TryAdd(unlockEffect.TargetPatron, perk);
                    }
                }
            }

            return result;
        }
    }
}
