using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using GameRule.SpecialMission;
using GameState;
using Map;
using Utility.SaveData;

namespace Unlocks.Perks
{
    /// <summary>
    /// Provides query APIs that accumulate aggregate effects for active perks.
    /// </summary>
    public static class PerkEffectService
    {
        private static readonly PerkRepository Repository = new PerkRepository();

        /// <summary>
        /// Builds an aggregate effect result from currently enabled perks.
        /// Excludes perks disabled through in-game settings.
        /// </summary>
        public static PerkEffectContext BuildEnabledEffectContext()
        {
            // Reads the patrons for the current game mode, so the result depends on that mode as
            // well as on the saved perk settings.
            IEnumerable<Patron> activePatrons = StaticStateHolders.CurrentPatrons.Get(StaticStateHolders.CurrentGameMode.Get);
            return BuildEnabledEffectContext(activePatrons);
        }

        /// <summary>
        /// Builds an aggregate effect result from the specified active patrons.
        /// Excludes perks disabled through in-game settings.
        /// </summary>
        public static PerkEffectContext BuildEnabledEffectContext(IEnumerable<Patron> activePatrons)
        {
            // A null patron list is treated as no active patrons, so exclusive perks are left out
            // and all others still apply.
            HashSet<Patron> activePatronSet = activePatrons != null ? new HashSet<Patron>(activePatrons) : new HashSet<Patron>();
            PerkEffectContext context = new PerkEffectContext();
            // Every call walks the whole perk master and builds a fresh context; nothing is cached
            // between calls.
            foreach (PerkProperty perk in PerkMaster.GetAll())
            {
                // Run gating comes before the patron check, so a perk switched off for this mode
                // is skipped whatever patrons are active.
                if (!IsPerkEnabledForCurrentRun(perk))
                    continue;

                if (!IsExclusivePatronMatched(perk, activePatronSet))
                    continue;

                // A perk with no effect list adds nothing but is still valid; null entries inside
                // the list are skipped too.
                if (perk.Effects == null)
                    continue;

                foreach (IPerkEffect effect in perk.Effects)
                {
                    // Effects write into one shared context in the order the master returns them,
                    // so the context must accept repeated or overlapping writes.
                    effect?.Apply(context);
                }
            }
            return context;
        }

        /// <summary>
        /// Gets initial item effect values from currently enabled perks.
        /// </summary>
        public static IReadOnlyDictionary<string, int> GetInitialItems()
        {
            // Each getter below builds a full context for one field; code that needs several
            // values should call BuildEnabledEffectContext once.
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.InitialItems;
        }

        /// <summary>
        /// Gets initial buff effect values from currently enabled perks.
        /// </summary>
        public static IReadOnlyDictionary<string, int> GetInitialBuffs()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.InitialBuffs;
        }

        /// <summary>
        /// Gets initial tag effect values from currently enabled perks.
        /// </summary>
        public static IReadOnlyDictionary<string, int> GetInitialTags()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.InitialTags;
        }

        /// <summary>
        /// Gets initial biome values from currently enabled perks.
        /// </summary>
        public static IReadOnlyCollection<Biome.BiomeType> GetInitialBiomes()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.InitialBiomes;
        }

        /// <summary>
        /// Gets the additional initial dispatch count from currently enabled perks.
        /// </summary>
        public static int GetAdditionalInitialPointCount()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.AdditionalInitialPointCount;
        }

        /// <summary>
        /// Gets unlocked patrons from currently enabled perks.
        /// </summary>
        public static IReadOnlyCollection<Patron> GetUnlockedPatrons()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.UnlockedPatrons;
        }

        /// <summary>
        /// Gets unlocked difficulties from currently enabled perks.
        /// </summary>
        public static IReadOnlyCollection<Difficulty> GetUnlockedDifficulties()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.UnlockedDifficulties;
        }

        /// <summary>
        /// Gets rock critical rate bonus from currently enabled perks.
        /// </summary>
        public static float GetRockCriticalRateBonus()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.RockCriticalRateBonus;
        }

        /// <summary>
        /// Gets transporter work speed increase rate from currently enabled perks.
        /// </summary>
        public static float GetTransporterWorkSpeedIncreaseRate()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.TransporterWorkSpeedIncreaseRate;
        }

        /// <summary>
        /// Checks whether a feature is enabled by currently enabled perks.
        /// </summary>
        public static bool IsFeatureEnabled(string featureKey)
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            // Only an exact key match counts; keys are compared as the set stores them.
            return context.EnabledFeatures.Contains(featureKey);
        }

        /// <summary>
        /// Gets unlocked special missions from currently enabled perks.
        /// </summary>
        public static IReadOnlyCollection<MissionType> GetUnlockedSpecialMissions()
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            return context.UnlockedSpecialMissions;
        }

        /// <summary>
        /// Returns perk ids enabled and with exclusive patron conditions satisfied
        /// for the current runtime session.
        /// </summary>
        public static IReadOnlyList<string> GetActivePerkIDsForCurrentRun()
        {
            // Sorting by ordinal comparison keeps the id list stable across cultures and calls.
            return PerkMaster.GetAll()
                .Where(perk => IsPerkEnabledForCurrentRun(perk) && IsExclusivePatronMatched(perk))
                .Select(perk => perk.PerkID)
                .OrderBy(perkID => perkID, System.StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Try retrieving pact ignored bonus rate from currently enabled perks.
        /// </summary>
        public static bool TryGetPactIgnoredBonusRate(string featureKey, out float lotteryRate)
        {
            PerkEffectContext context = BuildEnabledEffectContext();
            // Returns false with a zero rate when no enabled perk set a rate for this key, so
            // callers can tell absent from zero.
            return context.PactIgnoredBonusRates.TryGetValue(featureKey, out lotteryRate);
        }

        /// <summary>
        /// Check whether the specified perk is unlocked.
        /// </summary>
        public static bool IsPerkUnlocked(string perkID)
        {
            // Unknown ids give false rather than throwing.
            return Repository.TryGet(perkID, out PerkProperty perk) && perk.IsUnlocked;
        }

        /// <summary>
        /// Check whether the specified perk is currently enabled.
        /// </summary>
        public static bool IsPerkEnabled(string perkID)
        {
            // Unknown ids give false; otherwise the unlock and saved-toggle rules of the overload
            // below apply.
            return Repository.TryGet(perkID, out PerkProperty perk) && IsPerkEnabled(perk);
        }

        /// <summary>
        /// Check whether the specified perk is active for the current runtime session.
        /// </summary>
        public static bool IsPerkActiveForCurrentRun(string perkID)
        {
            // Checks the same three conditions as the context build: the perk exists, is enabled
            // for this mode, and its exclusive patron is present.
            return Repository.TryGet(perkID, out PerkProperty perk) &&
                   IsPerkEnabledForCurrentRun(perk) &&
                   IsExclusivePatronMatched(perk);
        }

        /// <summary>
        /// Evaluates whether the specified perk is currently enabled.
        /// A perk that can be disabled must be unlocked and its save flag must not be false
        /// (ON if the flag is missing).
        /// </summary>
        public static bool IsPerkEnabled(PerkProperty perk)
        {
            // A perk that cannot be disabled ignores the saved toggle and is on once unlocked.
            return perk != null &&
                   perk.IsUnlocked &&
                   (!perk.CanDisable || ZalraliaSaveDataAccessor.IsPerkEnabled(perk.PerkID));
        }

        public static bool TryGetPerk(string perkID, out PerkProperty perk)
        {
            return Repository.TryGet(perkID, out perk);
        }

        /// <summary>
        /// Determines whether the current run should apply the specified perk.
        /// </summary>
        public static bool IsPerkEnabledForCurrentRun(PerkProperty perk)
        {
            if (perk == null)
                return false;

            // The game-mode policy sees the enabled result, so a locked or switched-off perk can
            // never be turned on here.
            return PerkGameModePolicy.IsEnabledForRuntime(
                StaticStateHolders.CurrentGameMode.Get,
                perk.CanDisable,
                IsPerkEnabled(perk));
        }

        private static bool IsExclusivePatronMatched(PerkProperty perk)
        {
            // Reads the patron list again on each call; code that loops over many perks should use
            // the set overload instead.
            Patron[] activePatrons = StaticStateHolders.CurrentPatrons.Get(StaticStateHolders.CurrentGameMode.Get);
            HashSet<Patron> activePatronSet = activePatrons != null ? new HashSet<Patron>(activePatrons) : new HashSet<Patron>();
            return IsExclusivePatronMatched(perk, activePatronSet);
        }

        private static bool IsExclusivePatronMatched(PerkProperty perk, HashSet<Patron> activePatrons)
        {
            // A null perk counts as matched here; the other checks reject it. Non-exclusive perks
            // always pass.
            return perk == null ||
                   !perk.IsExclusive ||
                   activePatrons.Contains(perk.ExclusivePatron);
        }
    }
}
