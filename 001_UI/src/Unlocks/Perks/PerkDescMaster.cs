/*
 * Builds the localized player-facing text for perks: names, descriptions and unlock-condition
 * lines. Each string starts as a template fetched through PerkText, and its angle-bracket
 * placeholders are replaced with names, counts or percentages. GetDescription is the main path: it
 * builds an optional candidate-biome line, returns early for update-only perks, picks a per-ID
 * builder in a switch, then joins the pieces and may prepend an exclusive-patron header. The class
 * keeps no state of its own, but MaxOutGehenna reads the saved stake on every call, so that text
 * can change between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utility.Localization;
using Utility.StringFormatter;
using BaseSystem;
using GameRule.SpecialMission;
using Items.Tag;
using Map.Biome;
using Pact;
using Utility.ZALRALIAApp;
using Utility.SaveData;

namespace Unlocks.Perks
{
    public static class PerkDescMaster
    {
        /// <summary>
        /// A null perk gives an empty string. ProceedRepayment perks get a progress counter filled
        /// in, and the common MaxOut perks get their patron's name. Every other perk returns its
        /// name template as it is.
        /// </summary>
        public static string GetName(PerkProperty perk)
        {
            if (perk == null)
            {
                return string.Empty;
            }

            string result = PerkText(perk.NameKey);
            if (IsProceedRepayment(perk.PerkID))
            {
                // The counter is the numeric suffix plus one, so "ProceedRepayment3" shows 4. A
                // suffix that does not parse gives index -1, which shows as 0.
                int currentCount = GetProceedRepaymentIndex(perk.PerkID) + 1;
                // The maximum is the literal 8 unless any ProceedRepayment perk is update-only, in
                // which case "?" is shown. This scans all perks from PerkMaster on each call.
                string maxCount = PerkMaster.GetAll().Any(candidate => IsProceedRepayment(candidate.PerkID) && candidate.IsUpdateOnly)
                    ? "?"
                    : 8.ToString();
                return result
                    .Replace("<count_current>", currentCount.ToString())
                    .Replace("<count_max>", maxCount);
            }

            // Must list the same IDs as the MaxOutCommon arm of the switch in GetDescription.
            if (IsCommonMaxOut(perk.PerkID))
            {
                return result.Replace("<name_patron>", LocalizedTextGetter.GetPatronName(perk.Patron));
            }

            return result;
        }

        public static string GetDescription(PerkProperty perk)
        {
            return GetDescription(perk, out BiomeType? _);
        }

        /// <summary>
        /// displayedCandidateBiome receives the biome named by the candidate-biome line. It is null
        /// when there is no such line, and also for a null perk.
        /// </summary>
        internal static string GetDescription(PerkProperty perk, out BiomeType? displayedCandidateBiome)
        {
            displayedCandidateBiome = null;
            if (perk == null)
            {
                return string.Empty;
            }

            // This runs before the update-only check so that the out parameter is filled for
            // update-only perks as well.
            string unlockCandidateBiomeEffectText = UnlockCandidateBiomeEffect(perk, out displayedCandidateBiome);
            if (perk.IsUpdateOnly)
            {
                // Update-only perks show just the generic update condition plus the
                // candidate-biome line. They get neither their own description nor the exclusive
                // header.
                return JoinLines(PerkText("ConditionOnUpdate"), unlockCandidateBiomeEffectText);
            }

            // The numbers here are display values, and several match the effect classes. Examples
            // are 2 Summon-Worker, 3 Summon-Transporter, 10 Summon-Splitter, 0.2 rock crit and 1
            // transporter speed, so changing an effect amount needs the same change here. IDs not
            // listed fall back to the perk's own DescriptionKey template.
            string description = perk.PerkID switch
            {
                "ProceedRepayment0" => InitialBiomeAndPoint(PerkEffectParameters.PROCEED_REPAYMENT0_INITIAL_BIOMES, 2),
                "UnlockPatron4" => NewPatron(Patron.Mammon),
                "UnlockPatron7" => NewPatron(Patron.Belphegor),
                "ProceedRepayment1" => PerkText("NewFeatureSpecialMission").Replace("<difficulty_name>", LocalizedTextGetter.GetDifficultyName(GameState.Difficulty.Hell1)),
                "ProceedRepayment2" => InitialBiomeAndPoint(PerkEffectParameters.PROCEED_REPAYMENT2_INITIAL_BIOMES, 0),
                "UnlockPatron3" => NewPatron(Patron.Beelzebub),
                "UnlockPatron5" => NewPatron(Patron.Asmodeus),
                "ProceedRepayment3" => PerkText("NewFeatureInferno1"),
                "PerkInferno1" => NewPactOffer("WingPenPact"),
                "PerkSpecialMissionInferno" => NewPactOffer("MonitoringPact"),
                "PerkSpecialMission10" => NewPactOffer("HDAStampPact"),
                "ProceedRepayment4" => PerkText("NewFeatureInferno2"),
                "ProceedRepayment5" => PerkText("NewFeatureInferno3"),
                "ProceedRepayment6" => PerkText("NewFeatureReckoning").Replace("<difficulty_name>", LocalizedTextGetter.GetDifficultyName(GameState.Difficulty.Inferno3)),
                "ProceedRepayment7" => PerkText("AddInitialPoint").Replace("<count_add>", 4.ToString()),
                "UnlockLease" => PerkText("NewFeatureLease"),
                "AddInitialConveyorSupply" => InitialTag("InitialTagRelic", "Conveyor2Supplies", 3),
                "MaxOutGehenna" => MaxOutGehenna(),
                "AddInitialWorker" => InitialItem("InitialItemFamCatalyst", "Summon-Worker", 2),
                "AddInitialIntervalWorker" => InitialTag("InitialTagRelic", "IntervalWorker", 1),
                "UnlockPactBonusWorker" => BonusIgnoredPact(0.2f, LocalizedTextGetter.GetItemData("Summon-Worker")),
                "UnlockIsCritRateRock" => PerkText(perk.DescriptionKey).Replace("<effect_value_percent>", FormatPercent(0.2f)),
                "UnlockTradePact" => UniqueObject("UnlockTradePact"),
                "AddInitialTransporter" => InitialItem("InitialItemFamCatalyst", "Summon-Transporter", 3),
                "AddInitialLandSupplies" => InitialTag("InitialTagRelic", "FreeLandSupplies", 1),
                "UnlockPactBonusFreeLand" => BonusIgnoredPact(0.08f, LocalizedTextGetter.GetTagData("FreeLand")),
                "UnlockTransporterModifierSpeed" => PerkText(perk.DescriptionKey).Replace("<speed_increase>", FormatPercent(1f)),
                "UnlockTelephone" => UniqueObject("UnlockTelephone"),
                "AddInitialResourcesAll" => InitialCommonResources(20),
                "AddInitialIntervalChemical" => InitialTag("InitialTagRelic", "IntervalChemical", 1),
                "UnlockPactBonusResource" => BonusIgnoredPact(0.2f, PerkText("BonusTag")),
                "UnlockSmelterModifierInitialRecipe" => PerkText(perk.DescriptionKey)
                    .Replace("<multiplier_consume>", 2.ToString())
                    .Replace("<multiplier_result>", 2.ToString()),
                "UnlockTradeTag" => UniqueObject("UnlockTradeTag"),
                "UnlockTargetLandCanPurchase" => PerkText(perk.DescriptionKey),
                "AddInitialIntervalMagic" => InitialTag("InitialTagRelic", "IntervalMagic", 1),
                "UnlockPactBonusFam" => BonusIgnoredPact(0.2f, PerkText("BonusFam")),
                "AddInitialReduceSkillCost" => InitialTag("InitialTagBuff", "ReduceSkillCost", 2),
                "UnlockTradeFam" => UniqueObject("UnlockTradeFam"),
                "AddInitialSplitter" => InitialItem("InitialItemFactoryFamCatalyst", "Summon-Splitter", 10),
                "AddInitialIntervalFuel" => InitialTag("InitialTagRelic", "IntervalFuel", 1),
                "UnlockPactBonusConveyor" => BonusIgnoredPact(0.2f, LocalizedTextGetter.GetItemData("Summon-Conveyor")),
                "UnlockCrafterModifierInitialRecipe" => PerkText(perk.DescriptionKey)
                    .Replace("<multiplier_consume>", 2.ToString())
                    .Replace("<multiplier_result>", 3.ToString()),
                "UnlockTradeRecipe" => UniqueObject("UnlockTradeRecipe"),
                "MaxOut2" or "MaxOut4" or "MaxOut6" or "MaxOut7" or "MaxOut8" => MaxOutCommon(perk.Patron),
                _ => PerkText(perk.DescriptionKey),
            };

            // JoinLines drops the candidate-biome line when it is empty, so most descriptions end
            // without a trailing newline.
            return AddExclusiveHeader(perk, JoinLines(description, unlockCandidateBiomeEffectText));
        }

        /// <summary>
        /// Each optional argument is read only by the keys whose template has a placeholder for it.
        /// A null difficulty falls back to the enum's default value, and a null biome to
        /// BiomeType.Undefined. The mission name is looked up by the enum member's name, and
        /// unknown keys return the bare template.
        /// </summary>
        public static string GetConditionText(
            string key,
            GameState.Difficulty? difficulty = null,
            Patron patron = Patron.Undefined,
            int count = 0,
            MissionType missionType = MissionType.Undefined,
            BiomeType? biomeType = null)
        {
            return key switch
            {
                "ConditionDifficulty" => PerkText(key).Replace("<name_difficulty>", LocalizedTextGetter.GetDifficultyName(difficulty ?? default)),
                "ConditionADV" => PerkText(key).Replace("<name_patron>", LocalizedTextGetter.GetPatronName(patron)).Replace("<count_read>", count.ToString()),
                "ConditionClearBiome" => PerkText(key).Replace("<biome_target_name>", LandNames.GetBiomeName(biomeType ?? BiomeType.Undefined)),
                "ConditionClearSpecialMissionMultiple" => PerkText(key).Replace("<count_value>", count.ToString()),
                "ConditionClearSpecialMissionSingle" => PerkText(key).Replace("<name_mission>", LocalizedTextGetter.GetSpecialMissionData(missionType.ToString())),
                "ConditionClearSpecialMissionDifficulty" => PerkText(key).Replace("<name_difficulty>", LocalizedTextGetter.GetDifficultyName(difficulty ?? default)),
                _ => PerkText(key),
            };
        }

        /// <summary>
        /// Returns the required perk's display name, or an empty string when no perk has that ID.
        /// </summary>
        public static string GetRequiredPerkConditionText(string requiredPerkID)
        {
            return PerkEffectService.TryGetPerk(requiredPerkID, out PerkProperty requiredPerk)
                ? requiredPerk.GetName()
                : string.Empty;
        }

        /// <summary>
        /// Biome names are joined with " / ", skipping any that come back empty. With
        /// additionalPointCount 0, as for ProceedRepayment2, the point line is empty and JoinLines
        /// leaves it out, so only the new-biome line remains.
        /// </summary>
        private static string InitialBiomeAndPoint(IEnumerable<BiomeType> biomes, int additionalPointCount)
        {
            string landNames = JoinSlash(biomes.Select(LandNames.GetBiomeName));
            string addPoint = additionalPointCount > 0
                ? PerkText("AddInitialPoint").Replace("<count_add>", additionalPointCount.ToString())
                : string.Empty;
            return JoinLines(
                PerkText("NewInitialBiome").Replace("<land_name>", landNames),
                addPoint);
        }

        /// <summary>
        /// Returns an empty string and a null biome when the service reports no status for the
        /// perk. A Released status keeps the line but wraps it in &lt;s&gt;…&lt;/s&gt; rich-text
        /// tags.
        /// </summary>
        private static string UnlockCandidateBiomeEffect(PerkProperty perk, out BiomeType? displayedBiome)
        {
            displayedBiome = null;
            if (!PerkUnlockCandidateBiomeService.TryGetEffectStatus(perk, out PerkUnlockCandidateBiomeEffectStatus status))
            {
                return string.Empty;
            }

            displayedBiome = status.Biome;
            string text = PerkText("FixBiomeUntilPerk")
                .Replace("<land_name>", LandNames.GetBiomeName(status.Biome));
            return status.State == PerkUnlockCandidateBiomeEffectState.Released
                ? "<s>" + text + "</s>"
                : text;
        }

        /// <summary>
        /// The company description comes from the message table, under "CorpDesc" followed by the
        /// patron's numeric enum value.
        /// </summary>
        private static string NewPatron(Patron patron)
        {
            string corpDescription = LocalizedTextGetter.GetMessageData(string.Format("CorpDesc{0}", (int)patron));
            return PerkText("NewPatron")
                .Replace("<patron_corp_name>", LocalizedTextGetter.GetPatronCorp(patron))
                .Replace("<patron_title_name>", LocalizedTextGetter.GetPatronTitle(patron))
                .Replace("<patron_name>", LocalizedTextGetter.GetPatronName(patron))
                .Replace("<corp_desc>", corpDescription);
        }

        /// <summary>
        /// Looks the ID up in the item table. InitialTag below has the same shape but uses the tag
        /// table.
        /// </summary>
        private static string InitialItem(string templateKey, string itemID, int count)
        {
            return PerkText(templateKey)
                .Replace("<bonus_name>", LocalizedTextGetter.GetItemData(itemID))
                .Replace("<bonus_count>", count.ToString());
        }

        /// <summary>
        /// The pact ID is used both to look up the display name and as the link target.
        /// </summary>
        private static string NewPactOffer(string pactID)
        {
            string name = PactNameFormatter.GetDisplayName(pactID, pactID);
            name = RichTextTagAdder.AddUnderLine(name);
            name = RichTextTagAdder.AddColor(name, ZALRALIAColors.ORANGE_COLOR);
            name = RichTextTagAdder.AddLink(name, pactID);
            return PerkText("NewPactOffer").Replace("<name_pact>", name);
        }

        private static string InitialTag(string templateKey, string tagID, int count)
        {
            return PerkText(templateKey)
                .Replace("<bonus_name>", LocalizedTextGetter.GetTagData(tagID))
                .Replace("<bonus_count>", count.ToString());
        }

        /// <summary>
        /// Uses one generic name for all common resources instead of listing each tag.
        /// </summary>
        private static string InitialCommonResources(int count)
        {
            return PerkText("InitialTagResource")
                .Replace("<bonus_name>", PerkText("InitialTagAllName"))
                .Replace("<bonus_count>", count.ToString());
        }

        /// <summary>
        /// FormatPercent renders the rate, so 0.08 becomes "8%".
        /// </summary>
        private static string BonusIgnoredPact(float rate, string bonusName)
        {
            return PerkText("BonusIgnoredPact")
                .Replace("<percent_rate>", FormatPercent(rate))
                .Replace("<bonus_name>", bonusName);
        }

        /// <summary>
        /// Reads two entries keyed from the perk ID: "&lt;id&gt;_name" for the object name and
        /// "&lt;id&gt;" itself for the body text. They are placed on separate lines.
        /// </summary>
        private static string UniqueObject(string perkID)
        {
            string objectName = PerkText(perkID + "_name");
            return JoinLines(
                PerkText("UnlockNewUniqueObject").Replace("<name_object>", objectName),
                PerkText(perkID));
        }

        /// <summary>
        /// Both currency names come from GetCurrencyName and are empty when a patron has no
        /// currency tag.
        /// </summary>
        private static string MaxOutCommon(Patron patron)
        {
            return PerkText("MaxOutCommon")
                .Replace("<patron_currency_name>", GetCurrencyName(patron))
                .Replace("<currency_name_gehenna>", GetCurrencyName(Patron.Gehenna));
        }

        /// <summary>
        /// The saved stake is turned into a reward count, which is rendered as a nested
        /// initial-item sentence and dropped into a single placeholder. The 2000, 10 and 100 are
        /// fixed display values and are not computed here.
        /// </summary>
        private static string MaxOutGehenna()
        {
            int maxOutStake = ZalraliaSaveDataAccessor.GetMaxOutGehennaStake();
            int rewardCount = PerkGameSessionService.CalculateMaxOutGehennaRewardCount(maxOutStake);
            string bonusCurrentCount = InitialItem("InitialItemFactoryFamCatalyst", "Summon-Conveyor", rewardCount);
            return PerkText("MaxOutGehenna")
                .Replace("<currency_gehenna>", GetCurrencyName(Patron.Gehenna))
                .Replace("<current_count>", NumberFormatter.Format(maxOutStake))
                .Replace("<bonus_current_count>", bonusCurrentCount)
                .Replace("<count_currency>", NumberFormatter.Format(2000))
                .Replace("<add_count>", 10.ToString())
                .Replace("<max_count>", 100.ToString());
        }

        /// <summary>
        /// Returns an empty string when CurrencyRecord has no tag for the patron.
        /// </summary>
        private static string GetCurrencyName(Patron patron)
        {
            return CurrencyRecord.TryGetTagID(patron, out string tagID)
                ? LocalizedTextGetter.GetTagData(tagID)
                : string.Empty;
        }

        /// <summary>
        /// Non-exclusive perks return the body unchanged. Exclusive ones get a header line naming
        /// ExclusivePatron above the body.
        /// </summary>
        private static string AddExclusiveHeader(PerkProperty perk, string body)
        {
            if (perk == null || !perk.IsExclusive)
            {
                return body;
            }

            string header = PerkText("IsExclusive")
                .Replace("<patron_name>", LocalizedTextGetter.GetPatronName(perk.ExclusivePatron));
            return JoinLines(header, body);
        }

        private static bool IsProceedRepayment(string perkID)
        {
            // This is a prefix match, so a bare "ProceedRepayment" with no suffix also counts.
            return perkID != null && perkID.StartsWith("ProceedRepayment");
        }

        private static int GetProceedRepaymentIndex(string perkID)
        {
            if (!IsProceedRepayment(perkID))
            {
                return -1;
            }

            // The text after the prefix must parse as an integer, so "ProceedRepayment12" gives
            // 12. Anything else gives -1.
            return int.TryParse(perkID.Substring("ProceedRepayment".Length), out int index)
                ? index
                : -1;
        }

        private static bool IsCommonMaxOut(string perkID)
        {
            return perkID == "MaxOut2"
                || perkID == "MaxOut4"
                || perkID == "MaxOut6"
                || perkID == "MaxOut7"
                || perkID == "MaxOut8";
        }

        private static string FormatPercent(float rate)
        {
            // Multiplies by 100 and keeps at most two decimals, with trailing zeros dropped. For
            // example, 0.2 gives "20%", 1 gives "100%" and 0.125 gives "12.5%".
            return $"{rate * 100f:0.##}%";
        }

        private static string JoinLines(params string[] lines)
        {
            // Null and empty entries are skipped, so optional pieces add no blank lines. If every
            // input is empty, the result is an empty string.
            return string.Join("\n", lines.Where(line => !string.IsNullOrEmpty(line)));
        }

        private static string JoinSlash(IEnumerable<string> values)
        {
            return string.Join(" / ", values.Where(value => !string.IsNullOrEmpty(value)));
        }

        private static string PerkText(string key)
        {
            return LocalizedTextGetter.GetPerkData(key);
        }
    }
}
