/*
 * Builds the fixed catalogue of perks as one shared list, created once by the type's static
 * initializer. Each entry pairs a patron, a currency cost, a rarity, an unlock condition and its
 * effects. The private helpers layer the conditions so every perk needs a balance of its own
 * patron's currency plus any extra gates the entry passes, such as the update and product-version
 * conditions, a cleared difficulty, or a previous perk. The Gehenna repayment entries form a chain
 * in which each step after the first requires the one before it.
 */
using System.Collections.Generic;
using BaseSystem;
using Map;

namespace Unlocks.Perks
{
    /// <summary>
    /// Static, so the catalogue has no instances; the one list is shared by every caller, including
    /// every PerkRepository built with its parameterless constructor.
    /// </summary>
    public static class PerkMaster
    {
        const int ExpectedPerkCount = 48;

        /// <summary>
        /// Set by the static field initializer, so CreatePerks runs a single time and every GetAll
        /// call returns this same list; nothing in this class rebuilds or edits it afterwards.
        /// </summary>
        static readonly IReadOnlyList<PerkProperty> PERKS = CreatePerks();

        /// <summary>
        /// Returns the cached list rather than a copy, with elements in the order CreatePerks
        /// declares them.
        /// </summary>
        public static IReadOnlyList<PerkProperty> GetAll() => PERKS;

        /// <summary>
        /// Builds entries in declaration order, but callers going through PerkRepository see them
        /// re-sorted by patron, cost and then ID. Several entries share a cost, such as the three
        /// Gehenna perks at 700, and the repository breaks those ties by ID.
        /// </summary>
        static IReadOnlyList<PerkProperty> CreatePerks()
        {
            // Arguments passed by position after canDisable fill exclusivePatron, nameKey,
            // descriptionKey and spriteAddress, in that order. So each repayment entry is not
            // disableable, has no exclusive patron, uses the shared name key
            // ProceedRepayment_name, and passes a null description key, which Perk replaces with
            // the ID itself: ProceedRepayment3 is described by key ProceedRepayment3. Entries
            // written as true, Patron.Lucifer are disableable and exclusive to that patron.
            var perks = new List<PerkProperty>
            {
                // =========================================
                // Gehenna Main Repayment Chain
                // =========================================
                Perk("ProceedRepayment0", Patron.Gehenna, 100, Rarity.Legendary,
                    Conditions(false, false, new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.BusinessPartner)),
                    new IPerkEffect[] { new EffectProceedRepayment0() }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockBiomes0"),
                Perk("UnlockPatron4", Patron.Gehenna, 110, Rarity.Common,
                    Conditions(true, false, new PerkInitialBiomeClearedUnlockCondition(Map.Biome.BiomeType.Cliff)),
                    new IPerkEffect[] { new EffectUnlockPatron(Patron.Mammon) }, false,
                    nameKey : "UnlockPatron4",
                    hasUnlockedSpriteVariant : true),
                Perk("UnlockPatron7", Patron.Gehenna, 110, Rarity.Common,
                    Conditions(true, false, new PerkInitialBiomeClearedUnlockCondition(Map.Biome.BiomeType.Taiga)),
                    new IPerkEffect[] { new EffectUnlockPatron(Patron.Belphegor) }, false,
                    nameKey : "UnlockPatron7",
                    hasUnlockedSpriteVariant : true),
                Perk("ProceedRepayment1", Patron.Gehenna, 200, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment0", true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell1)),
                    new IPerkEffect[] { new EffectUnlockSpecialMissionMode() }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockSpecialMission"),
                Perk("ProceedRepayment2", Patron.Gehenna, 300, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment1", true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Invested)),
                    new IPerkEffect[] { new EffectProceedRepayment2() }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockBiomes1"),
                Perk("UnlockPatron3", Patron.Gehenna, 310, Rarity.Common,
                    Conditions(true, true, new PerkInitialBiomeClearedUnlockCondition(Map.Biome.BiomeType.Resort)),
                    new IPerkEffect[] { new EffectUnlockPatron(Patron.Beelzebub) }, false,
                    nameKey : "UnlockPatron3"),
                Perk("UnlockPatron5", Patron.Gehenna, 310, Rarity.Common,
                    Conditions(true, true, new PerkInitialBiomeClearedUnlockCondition(Map.Biome.BiomeType.Grassland)),
                    new IPerkEffect[] { new EffectUnlockPatron(Patron.Asmodeus) }, false,
                    nameKey : "UnlockPatron5"),
                Perk("ProceedRepayment3", Patron.Gehenna, 666, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment2", true, false,
                        new PerkAllUnlockCondition(new PerkSpecialMissionCountUnlockCondition(5),
                            new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3))),
                    new IPerkEffect[] { new EffectUnlockDifficulty(GameState.Difficulty.Inferno1) }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockInferno1"),
                Perk("PerkInferno1", Patron.Gehenna, 700, Rarity.Common,
                    Conditions(true, false, new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Inferno1)),
                    System.Array.Empty<IPerkEffect>(), true, Patron.Undefined, spriteAddress : "WingPen_large"),
                Perk("PerkSpecialMissionInferno", Patron.Gehenna, 700, Rarity.Common,
                    Conditions(true, false, new PerkAnySpecialMissionDifficultyClearedUnlockCondition(GameState.Difficulty.Inferno1)),
                    System.Array.Empty<IPerkEffect>(), true, Patron.Undefined, spriteAddress : "Monitoring_large"),
                Perk("PerkSpecialMission10", Patron.Gehenna, 700, Rarity.Common,
                    Conditions(true, false, new PerkSpecialMissionCountUnlockCondition(10)),
                    System.Array.Empty<IPerkEffect>(), true, Patron.Undefined, spriteAddress : "HDAStamp_large"),
                Perk("ProceedRepayment4", Patron.Gehenna, 2000, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment3", true, true,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Inferno1)),
                    new IPerkEffect[] { new EffectUnlockDifficulty(GameState.Difficulty.Inferno2) }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockInferno2"),
                Perk("ProceedRepayment5", Patron.Gehenna, 5000, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment4", true, true,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Inferno2)),
                    new IPerkEffect[] { new EffectUnlockDifficulty(GameState.Difficulty.Inferno3) }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockInferno3"),
                Perk("ProceedRepayment6", Patron.Gehenna, 66666, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment5", true, true,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Inferno3)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("ProceedRepayment6") }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_UnlockReckoning"),
                Perk("ProceedRepayment7", Patron.Gehenna, 66666, Rarity.Legendary,
                    ProceedConditions("ProceedRepayment6", true, true,
                        PerkReckoningClearedUnlockCondition.Instance),
                    new IPerkEffect[] { new EffectProceedRepayment7() }, false, Patron.Undefined,
                    "ProceedRepayment_name", null, "perk_sprites_AddInitialPoint"),

                // =========================================
                // Standalone Perks
                // =========================================
                Perk("UnlockLease", Patron.Gehenna, 20, Rarity.Common,
                    Conditions(),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockLease") }, canDisable : true),
                Perk("AddInitialConveyorSupply", Patron.Gehenna, 1000, Rarity.Common,
                    Conditions(true, false, new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3)),
                    new IPerkEffect[] { new EffectAddInitialConveyorSupply() }, canDisable : true),
                Perk("MaxOutGehenna", Patron.Gehenna, 66666, Rarity.Common,
                    Conditions(true, true, PerkAllRepaymentUnlockCondition.Instance),
                    new IPerkEffect[] { new EffectUnlockNewFeature("MaxOutGehenna") }, canDisable : true),

                // =========================================
                // Lucifer
                // =========================================
                Perk("AddInitialWorker", Patron.Lucifer, 50, Rarity.Common,
                    Conditions(false, false, new PerkAdvReadUnlockCondition(Patron.Lucifer, 1)),
                    new IPerkEffect[] { new EffectAddInitialWorker() }, canDisable : true),
                Perk("AddInitialIntervalWorker", Patron.Lucifer, 200, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.BusinessPartner)),
                    new IPerkEffect[] { new EffectAddInitialIntervalWorker() }, true, Patron.Lucifer),
                Perk("UnlockPactBonusWorker", Patron.Lucifer, 500, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Takeover)),
                    new IPerkEffect[] { new EffectUnlockPactIgnoredBonus("UnlockPactBonusWorker", 0.2f) }, canDisable : true),
                Perk("UnlockIsCritRateRock", Patron.Lucifer, 1000, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3)),
                    new IPerkEffect[] { new EffectUnlockRockCriticalRate() }, true, Patron.Lucifer),
                Perk("UnlockTradePact", Patron.Lucifer, 600, Rarity.Common,
                    Conditions(true, false,
                        new PerkSpecialMissionClearedUnlockCondition(GameRule.SpecialMission.MissionType.SoManyOrders)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockTradePact") }, canDisable : true),
                CommonMaxOut("MaxOut2", Patron.Lucifer),

                // =========================================
                // Mammon
                // =========================================
                Perk("AddInitialTransporter", Patron.Mammon, 50, Rarity.Common,
                    Conditions(true, false, new PerkAdvReadUnlockCondition(Patron.Mammon, 1)),
                    new IPerkEffect[] { new EffectAddInitialTransporter() }, canDisable : true),
                Perk("AddInitialLandSupplies", Patron.Mammon, 200, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.BusinessPartner)),
                    new IPerkEffect[] { new EffectAddInitialLandSupplies() }, true, Patron.Mammon),
                Perk("UnlockPactBonusFreeLand", Patron.Mammon, 500, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Takeover)),
                    new IPerkEffect[] { new EffectUnlockPactIgnoredBonus("UnlockPactBonusFreeLand", 0.08f) }, canDisable : true),
                Perk("UnlockTransporterModifierSpeed", Patron.Mammon, 1000, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3)),
                    new IPerkEffect[] { new EffectUnlockTransporterModifierSpeed() }, true, Patron.Mammon),
                Perk("UnlockTelephone", Patron.Mammon, 600, Rarity.Common,
                    Conditions(true, false,
                        new PerkSpecialMissionClearedUnlockCondition(GameRule.SpecialMission.MissionType.SoManyCalls)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockTelephone") }, canDisable : true),
                CommonMaxOut("MaxOut4", Patron.Mammon),

                // =========================================
                // Leviathan
                // =========================================
                Perk("AddInitialResourcesAll", Patron.Leviathan, 50, Rarity.Common,
                    Conditions(false, false, new PerkAdvReadUnlockCondition(Patron.Leviathan, 1)),
                    new IPerkEffect[] { new EffectAddInitialResourcesAll() }, canDisable : true),
                Perk("AddInitialIntervalChemical", Patron.Leviathan, 200, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.BusinessPartner)),
                    new IPerkEffect[] { new EffectAddInitialIntervalChemical() }, true, Patron.Leviathan),
                Perk("UnlockPactBonusResource", Patron.Leviathan, 500, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Takeover)),
                    new IPerkEffect[] { new EffectUnlockPactIgnoredBonus("UnlockPactBonusResource", 0.2f) }, canDisable : true),
                Perk("UnlockSmelterModifierInitialRecipe", Patron.Leviathan, 1000, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3)),
                    new IPerkEffect[] { new EffectUnlockSmelterModifierInitialRecipe() }, true, Patron.Leviathan),
                Perk("UnlockTradeTag", Patron.Leviathan, 600, Rarity.Common,
                    Conditions(true, false,
                        new PerkSpecialMissionClearedUnlockCondition(GameRule.SpecialMission.MissionType.SlowTransport)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockTradeTag") }, canDisable : true),
                CommonMaxOut("MaxOut6", Patron.Leviathan),

                // =========================================
                // Belphegor
                // =========================================
                Perk("UnlockTargetLandCanPurchase", Patron.Belphegor, 50, Rarity.Common,
                    Conditions(true, false, new PerkAdvReadUnlockCondition(Patron.Belphegor, 1)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockTargetLandCanPurchase") }, canDisable : true),
                Perk("AddInitialIntervalMagic", Patron.Belphegor, 200, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.BusinessPartner)),
                    new IPerkEffect[] { new EffectAddInitialIntervalMagic() }, true, Patron.Belphegor),
                Perk("UnlockPactBonusFam", Patron.Belphegor, 500, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Takeover)),
                    new IPerkEffect[] { new EffectUnlockPactIgnoredBonus("UnlockPactBonusFam", 0.2f) }, canDisable : true),
                Perk("AddInitialReduceSkillCost", Patron.Belphegor, 1000, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3)),
                    new IPerkEffect[] { new EffectAddInitialReduceSkillCost() }, true, Patron.Belphegor),
                Perk("UnlockTradeFam", Patron.Belphegor, 600, Rarity.Common,
                    Conditions(true, false,
                        new PerkSpecialMissionClearedUnlockCondition(GameRule.SpecialMission.MissionType.SoManyFams)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockTradeFam") }, canDisable : true),
                CommonMaxOut("MaxOut7", Patron.Belphegor),

                // =========================================
                // Satan
                // =========================================
                Perk("AddInitialSplitter", Patron.Satan, 50, Rarity.Common,
                    Conditions(false, false, new PerkAdvReadUnlockCondition(Patron.Satan, 1)),
                    new IPerkEffect[] { new EffectAddInitialSplitter() }, canDisable : true, spriteAddress : "Splitter"),
                Perk("AddInitialIntervalFuel", Patron.Satan, 200, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.BusinessPartner)),
                    new IPerkEffect[] { new EffectAddInitialIntervalFuel() }, true, Patron.Satan),
                Perk("UnlockPactBonusConveyor", Patron.Satan, 500, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Takeover)),
                    new IPerkEffect[] { new EffectUnlockPactIgnoredBonus("UnlockPactBonusConveyor", 0.2f) }, canDisable : true),
                Perk("UnlockCrafterModifierInitialRecipe", Patron.Satan, 1000, Rarity.Common,
                    Conditions(true, false,
                        new PerkNormalGameDifficultyClearedUnlockCondition(GameState.Difficulty.Hell3)),
                    new IPerkEffect[] { new EffectUnlockCrafterModifierInitialRecipe() }, true, Patron.Satan),
                Perk("UnlockTradeRecipe", Patron.Satan, 600, Rarity.Common,
                    Conditions(true, false,
                        new PerkSpecialMissionClearedUnlockCondition(GameRule.SpecialMission.MissionType.LineMaster)),
                    new IPerkEffect[] { new EffectUnlockNewFeature("UnlockTradeRecipe") }, canDisable : true),
                CommonMaxOut("MaxOut8", Patron.Satan),
            };

            Validate(perks);
            // Other services depend on specific entries here. PerkProgressionService reads the
            // UnlockPatron3/4/5/7 IDs, every EffectUnlockDifficulty and ProceedRepayment6.
            // PerkOverflowCurrencyService reads the MaxOut IDs and their RequiredCurrencyAmount.
            // Renaming those IDs or changing those costs therefore changes what those services act
            // on.
            return perks;
        }

        /// <summary>
        /// Builds a per-patron capstone perk. It costs 133332 of that patron's currency, is gated
        /// by both the update and product-version conditions, cannot be disabled, and has one
        /// EffectUnlockNewFeature keyed by the perk ID itself. Every such perk shares the
        /// MaxOutCommon_name and MaxOutCommon text keys instead of ID-derived ones, so MaxOut2 and
        /// MaxOut8 show the same text. The overflow service caps each of these patrons' balances at
        /// this 133332 through RequiredCurrencyAmount.
        /// </summary>
        static PerkProperty CommonMaxOut(string perkId, Patron patron)
            => Perk(perkId, patron, 133332, Rarity.Common,
                Conditions(true, true), new IPerkEffect[] { new EffectUnlockNewFeature(perkId) }, false,
                nameKey : "MaxOutCommon_name",
                descriptionKey : "MaxOutCommon");

        /// <summary>
        /// Gates a chain step on an earlier perk, optionally together with one more condition, then
        /// adds the usual flags through Conditions. For ProceedRepayment4 the result is All(update,
        /// product, All(required ProceedRepayment3, cleared Inferno1)), which Perk then wraps once
        /// more together with the currency check.
        /// </summary>
        static IPerkUnlockCondition ProceedConditions(
            string previousPerkId,
            bool productOnly,
            bool updateOnly = false,
            IPerkUnlockCondition additional = null)
        {
            // The chain is linked only by ID strings: ProceedRepayment1 names ProceedRepayment0,
            // ProceedRepayment2 names ProceedRepayment1, and so on up to ProceedRepayment7.
            // Renaming a step therefore means updating the next step's argument as well.
            IPerkUnlockCondition required = new PerkRequiredPerkUnlockedCondition(previousPerkId);
            // With no extra condition, the required-perk check is passed on by itself rather than
            // wrapped in a one-item All.
            if(additional != null)
            {
                required = new PerkAllUnlockCondition(required, additional);
            }
            return Conditions(productOnly, updateOnly, required);
        }

        /// <summary>
        /// Collects the optional gates into a single condition. The flags add shared singleton
        /// conditions in a fixed order (update first, then product version, then the caller's extra
        /// condition), so Conditions(true, false, x) yields All(product, x).
        /// </summary>
        static IPerkUnlockCondition Conditions(
            bool productOnly = false,
            bool updateOnly = false,
            IPerkUnlockCondition additional = null)
        {
            var conditions = new List<IPerkUnlockCondition>();
            if(updateOnly) conditions.Add(PerkUpdateUnlockCondition.Instance);
            if(productOnly) conditions.Add(PerkProductVersionUnlockCondition.Instance);
            if(additional != null) conditions.Add(additional);
            // With no flags and no extra condition, as for UnlockLease, the always-unlocked
            // singleton is returned instead of an empty All. Once Perk adds the currency check,
            // UnlockLease depends only on the Gehenna balance condition for 20.
            return conditions.Count == 0
                ? PerkAlwaysUnlockedCondition.Instance
                : new PerkAllUnlockCondition(conditions.ToArray());
        }

        /// <summary>
        /// Central factory for every entry. It fills default text keys from the ID and joins the
        /// patron's currency requirement to the entry's own condition, so each perk's stored
        /// condition includes the currency check whatever condition it is given. The sprite address
        /// stays null unless passed, and the unlocked-sprite flag is set only by the UnlockPatron4
        /// and UnlockPatron7 entries.
        /// </summary>
        static PerkProperty Perk(
            string perkId,
            Patron patron,
            int requiredCurrencyAmount,
            Rarity rarity,
            IPerkUnlockCondition unlockCondition,
            IReadOnlyList<IPerkEffect> effects,
            bool canDisable,
            Patron exclusivePatron = Patron.Undefined,
            string nameKey = null,
            string descriptionKey = null,
            string spriteAddress = null,
            bool hasUnlockedSpriteVariant = false)
        {
            // The currency check uses the perk's own patron, so Lucifer perks are priced in
            // Lucifer currency and the Gehenna chain in Gehenna currency. The same amount is
            // stored on the property, which the overflow service later uses as a cap.
            IPerkUnlockCondition currency = new PerkCurrencyBalanceUnlockCondition(patron, requiredCurrencyAmount);
            // Name keys default to the ID plus _name, and description keys to the bare ID, so
            // UnlockTelephone gets UnlockTelephone_name and UnlockTelephone. The currency
            // condition comes first inside the All.
            return new PerkProperty(
                perkId,
                patron,
                requiredCurrencyAmount,
                nameKey ?? $"{perkId}_name",
                descriptionKey ?? perkId,
                new PerkAllUnlockCondition(currency, unlockCondition),
                effects,
                rarity,
                canDisable,
                exclusivePatron,
                spriteAddress,
                hasUnlockedSpriteVariant);
        }

        static void Validate(IReadOnlyList<PerkProperty> perks)
        {
        }
    }
}
