/*
 * Maps each difficulty to the single perk whose effects unlock it, using a lookup built once from
 * PerkMaster when the class initializes. A difficulty targeted more than once gets no entry, so
 * TryGet returns false for it.
 */
using System.Collections.Generic;
using GameState;
using UnityEngine;

namespace Unlocks.Perks
{
    public static class DifficultyUnlockPerkResolver
    {
        private static readonly IReadOnlyDictionary<Difficulty, PerkProperty> PERKS_BY_DIFFICULTY =
            CreateLookup(PerkMaster.GetAll());

        public static bool TryGet(Difficulty difficulty, out PerkProperty perk)
        {
            return PERKS_BY_DIFFICULTY.TryGetValue(difficulty, out perk);
        }

        internal static IReadOnlyDictionary<Difficulty, PerkProperty> CreateLookup(
            IEnumerable<PerkProperty> perks)
        {
            var lookup = new Dictionary<Difficulty, PerkProperty>();
            var ambiguous = new HashSet<Difficulty>();
            foreach (var perk in perks)
            {
                if (perk?.Effects == null)
                {
                    continue;
                }

                foreach (var effect in perk.Effects)
                {
                    if (!(effect is EffectUnlockDifficulty unlockEffect))
                    {
                        continue;
                    }

                    var difficulty = unlockEffect.TargetDifficulty;
                    if (ambiguous.Contains(difficulty))
                    {
                        continue;
                    }

                    // A failed add means a second unlock effect for this difficulty, even one
                    // within the same perk. For example, if perks A, B and C all target X, A is
                    // added, B removes it and marks X ambiguous, and C is skipped at the check
                    // above, so X ends with no entry.
                    if (!lookup.TryAdd(difficulty, perk))
                    {
                        lookup.Remove(difficulty);
                        ambiguous.Add(difficulty);
                        Debug.LogError(
                            $"Multiple difficulty unlock effects target {difficulty}; unlock hint suppressed.");
                    }
                }
            }

            return lookup;
        }
    }
}
