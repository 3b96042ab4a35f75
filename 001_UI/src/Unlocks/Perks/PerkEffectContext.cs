/*
 * Gathers the combined result of perk effects into one PerkEffectContext. Each effect class
 * implements IPerkEffect, and its Apply adds to the context: counts into the item, buff and tag
 * dictionaries, members into the sets, and positive amounts into the three scalar totals. Counts
 * sum and sets ignore duplicates, so the order in which effects are applied does not change the
 * outcome. The one exception is PactIgnoredBonusRates, which keeps the last rate written for each
 * key. Nothing in the context is ever cleared, so each accumulation needs a fresh instance.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using GameRule.SpecialMission;
using Items.Tag;
using Map.Biome;

namespace Unlocks.Perks
{
    /// <summary>
    /// The collections are get-only but mutable. Effects fill them directly or through Add.
    /// </summary>
    public sealed class PerkEffectContext
    {
        public Dictionary<string, int> InitialItems { get; } = new();
        public Dictionary<string, int> InitialBuffs { get; } = new();
        public Dictionary<string, int> InitialTags { get; } = new();
        public HashSet<BiomeType> InitialBiomes { get; } = new();
        public HashSet<Patron> UnlockedPatrons { get; } = new();
        public HashSet<GameState.Difficulty> UnlockedDifficulties { get; } = new();
        public HashSet<string> EnabledFeatures { get; } = new();
        public HashSet<MissionType> UnlockedSpecialMissions { get; } = new();
        public Dictionary<string, float> PactIgnoredBonusRates { get; } = new();

        /// <summary>
        /// These scalars change only through the Add methods below, which ignore zero and negative
        /// amounts.
        /// </summary>
        public int AdditionalInitialPointCount { get; private set; }
        public float RockCriticalRateBonus { get; private set; }
        public float TransporterWorkSpeedIncreaseRate { get; private set; }

        /// <summary>
        /// Does nothing for a null dictionary, a null or empty key, or a zero count. A new key
        /// stores the count, and an existing key adds to it: adding 2 and then 3 for
        /// "Summon-Worker" leaves 5. Negative counts are not filtered, so they lower the total.
        /// </summary>
        public static void Add(Dictionary<string, int> dict, string key, int count)
        {
            if (dict == null || string.IsNullOrEmpty(key) || count == 0)
            {
                return;
            }

            if (!dict.TryAdd(key, count))
            {
                dict[key] += count;
            }
        }

        /// <summary>
        /// A count of 0 or less is ignored, so the AddInitialPoints(0) call in
        /// EffectProceedRepayment2 leaves the total unchanged.
        /// </summary>
        public void AddInitialPoints(int count)
        {
            if (count > 0)
            {
                AdditionalInitialPointCount += count;
            }
        }

        /// <summary>
        /// Bonuses from several effects add up, so applying 0.2 twice gives 0.4.
        /// </summary>
        public void AddRockCriticalRate(float rate)
        {
            if (rate > 0f)
            {
                RockCriticalRateBonus += rate;
            }
        }

        public void AddTransporterWorkSpeedIncreaseRate(float increaseRate)
        {
            if (increaseRate > 0f)
            {
                TransporterWorkSpeedIncreaseRate += increaseRate;
            }
        }
    }

    /// <summary>
    /// A configurable version of the fixed item effects below. A null dictionary applies nothing.
    /// </summary>
    public sealed class EffectAddInitialItems : IPerkEffect
    {
        private readonly IReadOnlyDictionary<string, int> _items;

        public EffectAddInitialItems(IReadOnlyDictionary<string, int> items)
        {
            _items = items;
        }

        public void Apply(PerkEffectContext context)
        {
            if (_items == null)
            {
                return;
            }

            // Each entry goes through Add, so zero counts and empty IDs are skipped and existing
            // counts are increased.
            foreach ((string id, int count) in _items)
            {
                PerkEffectContext.Add(context.InitialItems, id, count);
            }
        }
    }

    /// <summary>
    /// Works like EffectAddInitialItems but adds to InitialBuffs.
    /// </summary>
    public sealed class EffectAddInitialBuffs : IPerkEffect
    {
        private readonly IReadOnlyDictionary<string, int> _buffs;

        public EffectAddInitialBuffs(IReadOnlyDictionary<string, int> buffs)
        {
            _buffs = buffs;
        }

        public void Apply(PerkEffectContext context)
        {
            if (_buffs == null)
            {
                return;
            }

            foreach ((string id, int count) in _buffs)
            {
                PerkEffectContext.Add(context.InitialBuffs, id, count);
            }
        }
    }

    /// <summary>
    /// Works like EffectAddInitialItems but adds to InitialTags.
    /// </summary>
    public sealed class EffectAddInitialTags : IPerkEffect
    {
        private readonly IReadOnlyDictionary<string, int> _tags;

        public EffectAddInitialTags(IReadOnlyDictionary<string, int> tags)
        {
            _tags = tags;
        }

        public void Apply(PerkEffectContext context)
        {
            if (_tags == null)
            {
                return;
            }

            foreach ((string id, int count) in _tags)
            {
                PerkEffectContext.Add(context.InitialTags, id, count);
            }
        }
    }

    /// <summary>
    /// This amount of 2 must match the count GetDescription shows for "AddInitialWorker".
    /// </summary>
    public sealed class EffectAddInitialWorker : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialItems, "Summon-Worker", 2);
        }
    }

    public sealed class EffectAddInitialTransporter : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialItems, "Summon-Transporter", 3);
        }
    }

    public sealed class EffectAddInitialSplitter : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialItems, "Summon-Splitter", 10);
        }
    }

    public sealed class EffectAddInitialConveyorSupply : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "Conveyor2Supplies", 3);
        }
    }

    public sealed class EffectAddInitialLandSupplies : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "FreeLandSupplies", 1);
        }
    }

    public sealed class EffectAddInitialIntervalWorker : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "IntervalWorker", 1);
        }
    }

    public sealed class EffectAddInitialIntervalChemical : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "IntervalChemical", 1);
        }
    }

    public sealed class EffectAddInitialIntervalMagic : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "IntervalMagic", 1);
        }
    }

    public sealed class EffectAddInitialIntervalFuel : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "IntervalFuel", 1);
        }
    }

    public sealed class EffectAddInitialReduceSkillCost : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            PerkEffectContext.Add(context.InitialBuffs, "ReduceSkillCost", 2);
        }
    }

    /// <summary>
    /// Adds 20 of each tag in RecordableTags.COMMON. The description shows the same 20 under a
    /// single generic name.
    /// </summary>
    public sealed class EffectAddInitialResourcesAll : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            foreach (string tagID in RecordableTags.COMMON)
            {
                PerkEffectContext.Add(context.InitialTags, tagID, 20);
            }
        }
    }

    /// <summary>
    /// The biomes are unioned into a set, so a biome already granted by another perk is not added
    /// twice. The 2 points add to any others already given.
    /// </summary>
    public sealed class EffectProceedRepayment0 : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.InitialBiomes.UnionWith(PerkEffectParameters.PROCEED_REPAYMENT0_INITIAL_BIOMES);
            context.AddInitialPoints(2);
        }
    }

    public sealed class EffectProceedRepayment2 : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.InitialBiomes.UnionWith(PerkEffectParameters.PROCEED_REPAYMENT2_INITIAL_BIOMES);
            context.AddInitialPoints(0);
        }
    }

    /// <summary>
    /// Grants 4 points and no biomes, matching the 4 shown in its description.
    /// </summary>
    public sealed class EffectProceedRepayment7 : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.AddInitialPoints(4);
        }
    }

    /// <summary>
    /// A null or empty key is ignored, and adding the same key twice has no further effect.
    /// </summary>
    public sealed class EffectUnlockNewFeature : IPerkEffect
    {
        private readonly string _featureKey;

        public EffectUnlockNewFeature(string featureKey)
        {
            _featureKey = featureKey;
        }

        public void Apply(PerkEffectContext context)
        {
            if (!string.IsNullOrEmpty(_featureKey))
            {
                context.EnabledFeatures.Add(_featureKey);
            }
        }
    }

    /// <summary>
    /// The patron is added only when BuildContentPolicy includes it; otherwise Apply does nothing.
    /// TargetPatron returns the configured patron whether or not it was added.
    /// </summary>
    public sealed class EffectUnlockPatron : IPerkEffect
    {
        private readonly Patron _patron;
        public Patron TargetPatron => _patron;

        public EffectUnlockPatron(Patron patron)
        {
            _patron = patron;
        }

        public void Apply(PerkEffectContext context)
        {
            if (BuildContentPolicy.IsPatronIncluded(_patron))
            {
                context.UnlockedPatrons.Add(_patron);
            }
        }
    }

    /// <summary>
    /// A difficulty is added only if BuildContentPolicy includes it and its numeric value is at
    /// least 21. If either check fails, nothing is added.
    /// </summary>
    public sealed class EffectUnlockDifficulty : IPerkEffect
    {
        private readonly GameState.Difficulty _difficulty;
        public GameState.Difficulty TargetDifficulty => _difficulty;

        public EffectUnlockDifficulty(GameState.Difficulty difficulty)
        {
            _difficulty = difficulty;
        }

        public void Apply(PerkEffectContext context)
        {
            if (BuildContentPolicy.IsDifficultyIncluded(_difficulty) && (int)_difficulty >= 21)
            {
                context.UnlockedDifficulties.Add(_difficulty);
            }
        }
    }

    /// <summary>
    /// Enables the feature key "ProceedRepayment1", which is the same ID whose description
    /// announces the special-mission mode. It also unions in the configured mission list.
    /// </summary>
    public sealed class EffectUnlockSpecialMissionMode : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.EnabledFeatures.Add("ProceedRepayment1");
            context.UnlockedSpecialMissions.UnionWith(PerkEffectParameters.UNLOCK_SPECIAL_MISSION_MODE_MISSION_TYPES);
        }
    }

    public sealed class EffectUnlockSpecialMissions : IPerkEffect
    {
        private readonly IReadOnlyList<MissionType> _missionTypes;

        /// <summary>
        /// A null array becomes an empty one, so Apply can loop without a null check.
        /// </summary>
        public EffectUnlockSpecialMissions(params MissionType[] missionTypes)
        {
            _missionTypes = missionTypes ?? Array.Empty<MissionType>();
        }

        public void Apply(PerkEffectContext context)
        {
            foreach (MissionType mission in _missionTypes)
            {
                // Only values strictly between Undefined and Num are accepted; sentinel or
                // out-of-range values are dropped.
                if (mission > MissionType.Undefined && mission < MissionType.Num)
                {
                    context.UnlockedSpecialMissions.Add(mission);
                }
            }
        }
    }

    /// <summary>
    /// The key both enables the feature and indexes the rate. A second effect with the same key
    /// overwrites the rate rather than adding to it, so the last one applied wins. An empty key
    /// applies nothing.
    /// </summary>
    public sealed class EffectUnlockPactIgnoredBonus : IPerkEffect
    {
        private readonly string _featureKey;
        private readonly float _lotteryRate;

        public EffectUnlockPactIgnoredBonus(string featureKey, float lotteryRate = 0.2f)
        {
            _featureKey = featureKey;
            _lotteryRate = lotteryRate;
        }

        public void Apply(PerkEffectContext context)
        {
            if (string.IsNullOrEmpty(_featureKey))
            {
                return;
            }

            context.EnabledFeatures.Add(_featureKey);
            context.PactIgnoredBonusRates[_featureKey] = _lotteryRate;
        }
    }

    /// <summary>
    /// Enables the feature and adds 0.2 to the rock critical bonus. The description renders the
    /// same 0.2 as "20%".
    /// </summary>
    public sealed class EffectUnlockRockCriticalRate : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.EnabledFeatures.Add("UnlockIsCritRateRock");
            context.AddRockCriticalRate(0.2f);
        }
    }

    /// <summary>
    /// The speed increase of 1 appears as "100%" in the description.
    /// </summary>
    public sealed class EffectUnlockTransporterModifierSpeed : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.EnabledFeatures.Add("UnlockTransporterModifierSpeed");
            context.AddTransporterWorkSpeedIncreaseRate(1f);
        }
    }

    /// <summary>
    /// This effect and the crafter one below only enable a flag. The multipliers shown in their
    /// descriptions (2 and 2 for the smelter, 2 and 3 for the crafter) are not stored in the
    /// context.
    /// </summary>
    public sealed class EffectUnlockSmelterModifierInitialRecipe : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.EnabledFeatures.Add("UnlockSmelterModifierInitialRecipe");
        }
    }

    public sealed class EffectUnlockCrafterModifierInitialRecipe : IPerkEffect
    {
        public void Apply(PerkEffectContext context)
        {
            context.EnabledFeatures.Add("UnlockCrafterModifierInitialRecipe");
        }
    }
}
