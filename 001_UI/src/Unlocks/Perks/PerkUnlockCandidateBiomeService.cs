/*
 * Decides which still-locked perks pin a fixed starting biome, and reports that biome with the
 * perk's ID and price. GetActiveRequests sends every currency-visible perk through
 * TryGetEffectStatus. That method checks, in order, the lock state, visibility within the perk's
 * own patron, a valid definition and build inclusion. TryResolveDefinition does the validation:
 * the perk needs exactly one EffectUnlockPatron whose target patron maps to a biome, and exactly
 * one PerkInitialBiomeClearedUnlockCondition for that same biome, found by
 * CollectInitialBiomeConditions. GetDefinitionValidationError runs the same resolution, so its
 * message matches what the status check rejects.
 */
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using Map.Biome;
using Utility.SaveData;

namespace Unlocks.Perks
{
    /// <summary>
    /// Provides the fixed starting biomes for unlockable Office perks.
    /// </summary>
    public static class PerkUnlockCandidateBiomeService
    {
        /// <summary>
        /// Returns one request for each visible, unlockable, currently present perk that owns a slot.
        /// </summary>
        public static IReadOnlyList<FixedInitialBiomeRequest> GetActiveRequests()
        {
            // A perk becomes null and is filtered out if TryGetEffectStatus fails or its status
            // does not set OccupiesSlot. The cast to the nullable request gives both branches of
            // the conditional a common type. TryGetEffectStatus re-reads the visible list for the
            // perk's patron on every call, so the work grows with the number of visible perks.
            return PerkVisibilityService.GetAllCurrencyVisiblePerks()
                .Select(perk =>
                    TryGetEffectStatus(perk, out PerkUnlockCandidateBiomeEffectStatus status)
                    && status.OccupiesSlot
                        ? (FixedInitialBiomeRequest?)new FixedInitialBiomeRequest(
                            status.PerkID,
                            status.Biome,
                            status.RequiredCurrencyAmount)
                        : null)
                .Where(request => request.HasValue)
                .Select(request => request!.Value)
                .ToArray();
        }

        /// <summary>
        /// Resolves the declared Biome and current Office visibility state for one perk.
        /// </summary>
        public static bool TryGetEffectStatus(
            PerkProperty perk,
            out PerkUnlockCandidateBiomeEffectStatus status)
        {
            // Status stays default on every false return, so callers must check the result before
            // reading it.
            status = default;
            if (perk == null || perk.IsUnlocked)
            {
                return false;
            }

            // A perk counts as present only if it is in its own patron's currency-visible list,
            // meaning affordable now or at the next price step. A perk two price steps away yields
            // no status, even with a valid definition.
            bool isPresent = PerkVisibilityService.GetCurrencyVisiblePerks(perk.Patron)
                .Any(candidate => candidate.PerkID == perk.PerkID);
            if (!isPresent)
            {
                return false;
            }

            // Perks with no EffectUnlockPatron, or with a malformed definition, stop here. The
            // validation message is discarded here; GetDefinitionValidationError exposes it.
            if (!TryResolveDefinition(perk, out UnlockCandidateBiomeDefinition definition, out _))
            {
                return false;
            }

            // The build policy is checked against the definition's target patron, not the perk's
            // own Patron. A perk can therefore drop out because the patron it leads to is
            // excluded.
            if (!BaseSystem.BuildContentPolicy.IsPatronIncluded(definition.TargetPatron))
            {
                return false;
            }

            // Released or Active depends only on the single biome-clear condition, not on the
            // other children of the compound.
            bool isReleased = definition.ReleaseCondition.IsUnlocked();
            PerkUnlockCandidateBiomeEffectState state = isReleased
                ? PerkUnlockCandidateBiomeEffectState.Released
                : PerkUnlockCandidateBiomeEffectState.Active;
            // The price comes from the perk itself, not from any currency condition inside its
            // unlock tree.
            status = new PerkUnlockCandidateBiomeEffectStatus(
                perk.PerkID,
                definition.Biome,
                perk.RequiredCurrencyAmount,
                state);
            return true;
        }

        /// <summary>
        /// Returns the Biome of a perk whose effect occupies a slot.
        /// </summary>
        public static bool TryGetActiveBiome(PerkProperty perk, out BiomeType biome)
        {
            biome = BiomeType.Undefined;
            // The biome stays Undefined when there is no status or the status does not occupy a
            // slot.
            if (!TryGetEffectStatus(perk, out PerkUnlockCandidateBiomeEffectStatus status)
                || !status.OccupiesSlot)
            {
                return false;
            }

            biome = status.Biome;
            return true;
        }

        /// <summary>
        /// Returns the implementation validation error for an Office-visible perk.
        /// </summary>
        public static string GetDefinitionValidationError(PerkProperty perk)
        {
            // Returns an empty string both for a valid definition and for a perk with no
            // EffectUnlockPatron, because that case returns false without setting a message. Only
            // a null perk or a malformed definition yields text.
            TryResolveDefinition(perk, out _, out string validationError);
            return validationError;
        }

        private static bool TryResolveDefinition(
            PerkProperty perk,
            out UnlockCandidateBiomeDefinition definition,
            out string validationError)
        {
            definition = default;
            validationError = string.Empty;
            if (perk == null)
            {
                validationError = "Perk is null.";
                return false;
            }

            EffectUnlockPatron[] patronEffects = perk.Effects?.OfType<EffectUnlockPatron>()
                .ToArray() ?? System.Array.Empty<EffectUnlockPatron>();
            // Without a patron effect the perk is simply not a biome candidate, so no error is
            // reported.
            if (patronEffects.Length == 0)
            {
                return false;
            }

            if (patronEffects.Length != 1)
            {
                validationError = string.Format(
                    "Expected exactly one EffectUnlockPatron, but found {0}.",
                    patronEffects.Length);
                return false;
            }

            Patron targetPatron = patronEffects[0].TargetPatron;
            // Example: an effect targeting patron P succeeds only if Patrons.BIOME has an entry
            // for P. That entry's biome is what the release condition must then name.
            if (!Patrons.BIOME.TryGetValue(targetPatron, out BiomeType expectedBiome))
            {
                validationError = string.Format(
                    "Target Patron {0} has no Biome mapping.",
                    targetPatron);
                return false;
            }

            var initialBiomeConditions = new List<PerkInitialBiomeClearedUnlockCondition>();
            // Zero matches and several matches both fail, so the release state is always tied to a
            // single biome-clear condition.
            CollectInitialBiomeConditions(perk.UnlockCondition, initialBiomeConditions);
            if (initialBiomeConditions.Count != 1)
            {
                validationError = string.Format(
                    "Expected exactly one PerkInitialBiomeClearedUnlockCondition, but found {0}.",
                    initialBiomeConditions.Count);
                return false;
            }

            PerkInitialBiomeClearedUnlockCondition releaseCondition = initialBiomeConditions[0];
            // A tree whose only biome condition names a different biome than the target patron's
            // mapping is rejected, so placement and release refer to the same biome.
            if (releaseCondition.BiomeType != expectedBiome)
            {
                validationError = string.Format(
                    "Unlock target Biome {0} does not match release condition Biome {1}.",
                    expectedBiome,
                    releaseCondition.BiomeType);
                return false;
            }

            definition = new UnlockCandidateBiomeDefinition(
                targetPatron,
                expectedBiome,
                releaseCondition);
            return true;
        }

        /// <summary>
        /// Walks the tree depth first, descending only into PerkAllUnlockCondition children; biome
        /// conditions under any other condition type are not counted. Example: All(Currency,
        /// All(InitialBiome(B), Adv)) yields one match, InitialBiome(B).
        /// </summary>
        private static void CollectInitialBiomeConditions(
            IPerkUnlockCondition condition,
            ICollection<PerkInitialBiomeClearedUnlockCondition> results)
        {
            if (condition == null)
            {
                return;
            }

            if (condition is PerkInitialBiomeClearedUnlockCondition initialBiomeCondition)
            {
                results.Add(initialBiomeCondition);
                return;
            }

            if (!(condition is PerkAllUnlockCondition compoundCondition))
            {
                return;
            }

            foreach (IPerkUnlockCondition nestedCondition in compoundCondition.Conditions)
            {
                CollectInitialBiomeConditions(nestedCondition, results);
            }
        }

        /// <summary>
        /// Holds the validated result of TryResolveDefinition: the patron named by the single
        /// EffectUnlockPatron, its mapped biome, and the one matching biome-clear condition.
        /// </summary>
        private readonly struct UnlockCandidateBiomeDefinition
        {
            public UnlockCandidateBiomeDefinition(
                Patron targetPatron,
                BiomeType biome,
                PerkInitialBiomeClearedUnlockCondition releaseCondition)
            {
                TargetPatron = targetPatron;
                Biome = biome;
                ReleaseCondition = releaseCondition;
            }

            /// <summary>
            /// Gets the patron whose Biome the perk declaratively leads to.
            /// </summary>
            public Patron TargetPatron { get; }

            /// <summary>
            /// Gets the Biome promised by EffectUnlockPatron and used for fixed placement.
            /// </summary>
            public BiomeType Biome { get; }

            /// <summary>
            /// Gets the condition that controls release availability; it is never inferred from TargetPatron.
            /// </summary>
            public PerkInitialBiomeClearedUnlockCondition ReleaseCondition { get; }
        }
    }

    /// <summary>
    /// Provides evaluation helpers for unlock conditions.
    /// </summary>
    public static class PerkUnlockConditionExtensions
    {
        /// <summary>
        /// Recursively reports whether a condition depends on future data.
        /// </summary>
        public static bool ContainsUpdateCondition(this IPerkUnlockCondition? condition)
        {
            // A null condition matches neither pattern and returns false.
            // PerkAllUnlockCondition.ContainsUpdateCondition calls back into this method for each
            // child, so nested trees are searched to any depth.
            return condition is PerkUpdateUnlockCondition
                || (condition is PerkAllUnlockCondition allCondition
                    && allCondition.ContainsUpdateCondition);
        }
    }
}
