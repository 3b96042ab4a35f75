/*
 * Reapplies the save-data effects of enabled perks inside one batched change. It adds patron
 * unlocks from the four UnlockPatron perks, Inferno difficulty unlocks from any
 * EffectUnlockDifficulty, and the Reckoning flag from ProceedRepayment6. Targets excluded by the
 * build's content policy are skipped, and nothing here clears an unlock.
 */
using BaseSystem;
using Utility.SaveData;

namespace Unlocks.Perks
{
    public static class PerkProgressionService
    {
        public static void SynchronizePersistentUnlocks()
        {
            ZalraliaSaveDataAccessor.BatchProgressChanges(() =>
            {
                UnlockPatron("UnlockPatron3", Patron.Beelzebub);
                UnlockPatron("UnlockPatron4", Patron.Mammon);
                UnlockPatron("UnlockPatron5", Patron.Asmodeus);
                UnlockPatron("UnlockPatron7", Patron.Belphegor);

                foreach(var perk in PerkMaster.GetAll())
                {
                    if(perk.Effects == null)
                    {
                        continue;
                    }

                    foreach(var effect in perk.Effects)
                    {
                        // Only difficulty effects are read here; in PerkMaster these sit on
                        // ProceedRepayment3, 4 and 5, targeting Inferno1, 2 and 3.
                        if(effect is EffectUnlockDifficulty difficulty)
                        {
                            UnlockDifficulty(perk.PerkID, difficulty.TargetDifficulty);
                        }
                    }
                }

                if(PerkEffectService.IsPerkEnabled("ProceedRepayment6"))
                {
                    ZalraliaSaveDataAccessor.SetReckoningUnlocked(true);
                }
            });

            // Runs after the batched block and passes whatever unlocked-patron set save data holds
            // at that point.
            BaseSystem.Patrons.SetCanContactPatrons(ZalraliaSaveDataAccessor.GetUnlockedPatrons());
        }

        static void UnlockPatron(string perkId, Patron patron)
        {
            if(!BuildContentPolicy.IsPatronIncluded(patron))
            {
                return;
            }

            if(PerkEffectService.IsPerkEnabled(perkId))
            {
                ZalraliaSaveDataAccessor.AddUnlockedPatron(patron);
            }
        }

        static void UnlockDifficulty(string perkId, GameState.Difficulty difficulty)
        {
            if(!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return;
            }

            if(PerkEffectService.IsPerkEnabled(perkId))
            {
                ZalraliaSaveDataAccessor.SetInfernoDifficultyUnlocked(difficulty, true);
            }
        }

    }
}
