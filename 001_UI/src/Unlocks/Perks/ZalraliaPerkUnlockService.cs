/*
 * Defines the unlock conditions a perk can carry, and the value that reports a pending currency
 * cost. Each condition answers three questions: whether it is met, what locked text to show, and
 * whether it stands for a currency requirement. PerkAllUnlockCondition combines children and can
 * nest, so trees are evaluated recursively. Most leaf conditions read progress from
 * ZalraliaSaveDataAccessor and build text through PerkDescMaster. Condition types without
 * parameters expose a single Instance behind a private constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using GameState;
using Map.Biome;
using Utility.SaveData;

namespace Unlocks.Perks
{
    /// <summary>
    /// Pairs a patron with a price and is the output of TryGetLockedCurrencyRequirement. Among the
    /// conditions here, only PerkCurrencyBalanceUnlockCondition with a positive amount creates one,
    /// and PerkAllUnlockCondition forwards it.
    /// </summary>
    public readonly struct PerkCurrencyRequirement
    {
        public PerkCurrencyRequirement(Patron patron, int requiredAmount)
        {
            Patron = patron;
            RequiredAmount = requiredAmount;
        }

        public Patron Patron { get; }
        public int RequiredAmount { get; }
    }

    /// <summary>
    /// Always met, with no text and no currency requirement.
    /// </summary>
    public sealed class PerkAlwaysUnlockedCondition : IPerkUnlockCondition
    {
        public static readonly PerkAlwaysUnlockedCondition Instance = new PerkAlwaysUnlockedCondition();

        private PerkAlwaysUnlockedCondition()
        {
        }

        public bool IsUnlocked()
        {
            return true;
        }

        public string GetLockedText()
        {
            return string.Empty;
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    /// <summary>
    /// Met only when every child is met; with no children, All on an empty array makes it met.
    /// </summary>
    public sealed class PerkAllUnlockCondition : IPerkUnlockCondition
    {
        private readonly IPerkUnlockCondition[] _conditions;

        public PerkAllUnlockCondition(params IPerkUnlockCondition[] conditions)
        {
            // Null children are dropped here, so later loops never check for null. A null params
            // array gives an empty, always-met condition.
            _conditions = (conditions ?? Array.Empty<IPerkUnlockCondition>())
                .Where(condition => condition != null)
                .ToArray();
        }

        /// <summary>
        /// Searches nested trees through the ContainsUpdateCondition extension, which recurses back
        /// into this property for child compounds.
        /// </summary>
        public bool ContainsUpdateCondition
        {
            get { return _conditions.Any(condition => condition.ContainsUpdateCondition()); }
        }

        public IReadOnlyList<IPerkUnlockCondition> Conditions
        {
            get { return _conditions; }
        }

        public bool IsUnlocked()
        {
            return _conditions.All(condition => condition.IsUnlocked());
        }

        /// <summary>
        /// Text precedence: a locked product condition anywhere in the tree wins, then any update
        /// condition, then the joined texts of locked children. Example: with children Currency
        /// (locked, empty text), Difficulty (locked) and Adv (met), only the difficulty text is
        /// produced. Two locked texts are separated by a newline.
        /// </summary>
        public string GetLockedText()
        {
            if (ContainsLockedProductCondition)
            {
                return PerkProductVersionUnlockCondition.Instance.GetLockedText();
            }

            if (ContainsUpdateCondition)
            {
                return PerkDescMaster.GetConditionText("ConditionOnUpdate");
            }

            var builder = new System.Text.StringBuilder();
            foreach (IPerkUnlockCondition condition in _conditions)
            {
                // Met children are skipped, so only what still blocks the unlock is listed.
                if (condition.IsUnlocked())
                {
                    continue;
                }

                string text = condition.GetLockedText();
                // Conditions with empty text, such as the currency condition, add no line and no
                // stray separator.
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }

                builder.Append(text);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Under a locked product or update condition no currency amount is reported, matching the
        /// text precedence above. Otherwise the first child that reports a requirement wins, and
        /// nested compounds are searched through their own override. Later currency children are
        /// ignored.
        /// </summary>
        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            if (ContainsLockedProductCondition)
            {
                requirement = default(PerkCurrencyRequirement);
                return false;
            }

            if (ContainsUpdateCondition)
            {
                requirement = default(PerkCurrencyRequirement);
                return false;
            }

            foreach (IPerkUnlockCondition condition in _conditions)
            {
                if (condition.TryGetLockedCurrencyRequirement(out requirement))
                {
                    return true;
                }
            }

            requirement = default(PerkCurrencyRequirement);
            return false;
        }

        /// <summary>
        /// True if any direct or nested child is a product condition that reports itself not met.
        /// Nested compounds are checked through their own property.
        /// </summary>
        private bool ContainsLockedProductCondition
        {
            get
            {
                return _conditions.Any(condition =>
                {
                    if (!(condition is PerkProductVersionUnlockCondition productCondition))
                    {
                        return condition is PerkAllUnlockCondition nestedProductAllCondition
                            && nestedProductAllCondition.ContainsLockedProductCondition;
                    }

                    return !productCondition.IsUnlocked();
                });
            }
        }
    }

    /// <summary>
    /// Met once the saved balance for the patron reaches the amount. An amount of zero or less is
    /// always met and reports no requirement.
    /// </summary>
    public sealed class PerkCurrencyBalanceUnlockCondition : IPerkUnlockCondition
    {
        private readonly Patron _patron;
        private readonly int _requiredAmount;

        public PerkCurrencyBalanceUnlockCondition(Patron patron, int requiredAmount)
        {
            _patron = patron;
            _requiredAmount = requiredAmount;
        }

        public bool IsUnlocked()
        {
            if (_requiredAmount <= 0)
            {
                return true;
            }

            return ZalraliaSaveDataAccessor.GetCurrencyBalance(_patron) >= _requiredAmount;
        }

        public string GetLockedText()
        {
            // Returns no text, so a compound's joined text never includes currency. Callers get
            // the amount through TryGetLockedCurrencyRequirement instead.
            return string.Empty;
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            if (_requiredAmount <= 0)
            {
                requirement = default(PerkCurrencyRequirement);
                return false;
            }

            // The requirement is reported whether or not the balance already covers it.
            requirement = new PerkCurrencyRequirement(_patron, _requiredAmount);
            return true;
        }
    }

    /// <summary>
    /// Singleton whose text PerkAllUnlockCondition returns ahead of every other text when a product
    /// condition in its tree reports not met.
    /// </summary>
    public sealed class PerkProductVersionUnlockCondition : IPerkUnlockCondition
    {
        public static readonly PerkProductVersionUnlockCondition Instance =
            new PerkProductVersionUnlockCondition();

        private PerkProductVersionUnlockCondition()
        {
        }

        public bool IsUnlocked()
        {
            return true;
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionOnProduct");
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    /// <summary>
    /// Never met. Any tree containing it stays locked and shows the update text instead of its
    /// other conditions' texts.
    /// </summary>
    public sealed class PerkUpdateUnlockCondition : IPerkUnlockCondition
    {
        public static readonly PerkUpdateUnlockCondition Instance =
            new PerkUpdateUnlockCondition();

        private PerkUpdateUnlockCondition()
        {
        }

        public bool IsUnlocked()
        {
            return false;
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionOnUpdate");
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    /// <summary>
    /// Met when save data records the normal game as cleared on the stored difficulty.
    /// </summary>
    public sealed class PerkNormalGameDifficultyClearedUnlockCondition : IPerkUnlockCondition
    {
        private readonly Difficulty _difficulty;

        public PerkNormalGameDifficultyClearedUnlockCondition(Difficulty difficulty)
        {
            _difficulty = difficulty;
        }

        public bool IsUnlocked()
        {
            return ZalraliaSaveDataAccessor.IsNormalGameDifficultyCleared(_difficulty);
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionDifficulty", _difficulty);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkSpecialMissionClearedUnlockCondition : IPerkUnlockCondition
    {
        private readonly GameRule.SpecialMission.MissionType _missionType;

        public PerkSpecialMissionClearedUnlockCondition(GameRule.SpecialMission.MissionType missionType)
        {
            _missionType = missionType;
        }

        public GameRule.SpecialMission.MissionType MissionType
        {
            get { return _missionType; }
        }

        public bool IsUnlocked()
        {
            return ZalraliaSaveDataAccessor.IsSpecialMissionCleared(_missionType);
        }

        public string GetLockedText()
        {
            // Unused argument slots of GetConditionText get placeholders (null, Patron.Undefined,
            // 0, MissionType.Undefined), so each key receives its own value in the matching
            // position.
            return PerkDescMaster.GetConditionText("ConditionClearSpecialMissionSingle", null, Patron.Undefined, 0, _missionType);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkAnySpecialMissionDifficultyClearedUnlockCondition : IPerkUnlockCondition
    {
        private readonly Difficulty _difficulty;

        public PerkAnySpecialMissionDifficultyClearedUnlockCondition(Difficulty difficulty)
        {
            _difficulty = difficulty;
        }

        public bool IsUnlocked()
        {
            // Checks only mission types cast from indices 0 through 9 against the stored
            // difficulty, and stops at the first one that is cleared.
            const int specialMissionCount = 10;

            for (int missionIndex = 0; missionIndex < specialMissionCount; missionIndex++)
            {
                GameRule.SpecialMission.MissionType missionType = (GameRule.SpecialMission.MissionType)missionIndex;
                if (ZalraliaSaveDataAccessor.IsSpecialMissionDifficultyCleared(missionType, _difficulty))
                {
                    return true;
                }
            }

            return false;
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionClearSpecialMissionDifficulty", _difficulty);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkSpecialMissionCountUnlockCondition : IPerkUnlockCondition
    {
        private readonly int _requiredCount;

        public PerkSpecialMissionCountUnlockCondition(int requiredCount)
        {
            _requiredCount = requiredCount;
        }

        public bool IsUnlocked()
        {
            // A count of zero or less is met without reading save data.
            if (_requiredCount <= 0)
            {
                return true;
            }

            return ZalraliaSaveDataAccessor.GetClearedSpecialMissionCount() >= _requiredCount;
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionClearSpecialMissionMultiple", null, Patron.Undefined, _requiredCount);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkRequiredPerkUnlockedCondition : IPerkUnlockCondition
    {
        private readonly string _requiredPerkID;

        public PerkRequiredPerkUnlockedCondition(string requiredPerkID)
        {
            _requiredPerkID = requiredPerkID;
        }

        /// <summary>
        /// Reads the required perk's state through PerkEffectService by ID, rather than holding a
        /// reference to the perk.
        /// </summary>
        public bool IsUnlocked()
        {
            return PerkEffectService.IsPerkUnlocked(_requiredPerkID);
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetRequiredPerkConditionText(_requiredPerkID);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkAdvReadUnlockCondition : IPerkUnlockCondition
    {
        private readonly Patron _patron;
        private readonly int _requiredReadCount;

        public PerkAdvReadUnlockCondition(Patron patron, int requiredReadCount)
        {
            _patron = patron;
            _requiredReadCount = requiredReadCount;
        }

        public bool IsUnlocked()
        {
            // Compares the saved number of read Adv episodes for the patron with the required
            // count. Unlike the currency and mission-count conditions, there is no shortcut for a
            // count of zero or less.
            return ZalraliaSaveDataAccessor.CountReadAdvEpisodesByPatron(_patron) >= _requiredReadCount;
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionADV", null, _patron, _requiredReadCount);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkInitialBiomeClearedUnlockCondition : IPerkUnlockCondition
    {
        private readonly BiomeType _biomeType;

        public PerkInitialBiomeClearedUnlockCondition(BiomeType biomeType)
        {
            _biomeType = biomeType;
        }

        /// <summary>
        /// Exposed so PerkUnlockCandidateBiomeService can match this biome against the target
        /// patron's mapped biome.
        /// </summary>
        public BiomeType BiomeType
        {
            get { return _biomeType; }
        }

        public bool IsUnlocked()
        {
            return ZalraliaSaveDataAccessor.IsInitialBiomeCleared(_biomeType);
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionClearBiome", null, Patron.Undefined, 0, GameRule.SpecialMission.MissionType.Undefined, _biomeType);
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkReckoningClearedUnlockCondition : IPerkUnlockCondition
    {
        public static readonly PerkReckoningClearedUnlockCondition Instance =
            new PerkReckoningClearedUnlockCondition();

        private PerkReckoningClearedUnlockCondition()
        {
        }

        public bool IsUnlocked()
        {
            return ZalraliaSaveDataAccessor.HasClearedReckoning();
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionClearReckoning");
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }

    public sealed class PerkAllRepaymentUnlockCondition : IPerkUnlockCondition
    {
        public static readonly PerkAllRepaymentUnlockCondition Instance =
            new PerkAllRepaymentUnlockCondition();

        private PerkAllRepaymentUnlockCondition()
        {
        }

        public bool IsUnlocked()
        {
            // Every patron in Patrons.ALL_PATRONS except Gehenna must hold a saved balance of at
            // least 133332. The check stops at the first patron below it.
            return BaseSystem.Patrons.ALL_PATRONS
                .Where(patron => patron != Patron.Gehenna)
                .All(patron => ZalraliaSaveDataAccessor.GetCurrencyBalance(patron) >= 133332);
        }

        public string GetLockedText()
        {
            return PerkDescMaster.GetConditionText("ConditionAllRepayment");
        }

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            requirement = default(PerkCurrencyRequirement);
            return false;
        }
    }
}
