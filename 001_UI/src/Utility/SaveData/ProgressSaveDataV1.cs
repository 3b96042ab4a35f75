/*
 * Holds the first schema of the saved progress record and the step that lifts it to the second
 * schema. ProgressSaveDataV1 is a plain serializable set of public fields: flags, difficulty
 * values, counters, arrays and one perk dictionary. ProgressSaveDataV1ToV2Migration takes a V1
 * object and builds a new V2 object field by field. It copies every array and the dictionary
 * through its two helpers, so the result shares no collection instance with the input. V1 has none
 * of the three run-related fields that V2 adds, so the migration gives them starting values.
 */
using System;
using System.Collections.Generic;
using Unlocks.Perks;
using Map.Biome;
using BaseSystem;
using GameState;
using UnityEngine.Scripting;
using GameRule.SpecialMission;

namespace Utility.SaveData
{
    /// <summary>
    /// Serializable marks the type for field-based serialization. Preserve keeps Unity's code
    /// stripping from removing the type or its members even when no code references them directly.
    /// </summary>
    [Serializable]
    [Preserve]
    public sealed class ProgressSaveDataV1
    {
        public bool isTutorialEnd;
        public Difficulty difficultyNormalGame;
        public Difficulty difficultySpecialMission;
        public Difficulty difficultyReckoning;
        public bool isReckoningUnlocked;
        public bool hasClearedReckoning;
        public Difficulty maxClearedReckoningDifficulty;
        public bool hasClearedDifficulty;
        public Difficulty maxClearedDifficulty;
        public bool hasPendingDifficultyUnlockNotice;
        public Difficulty pendingDifficultyUnlockNotice;
        public int entryInGameVoicePlayCount;
        public bool hasClearedInfernoWithAllTaxes;
        public Difficulty maxClearedInfernoWithAllTaxes;
        public int maxOutGehennaStake;
        public int officeSelectedInitialPointIndex;
        public int advDefeatCount;
        /// <summary>
        /// Every array field starts as the cached empty array rather than null, so a V1 object
        /// built in code can be read without null checks. A deserializer may still leave a field
        /// null, and the migration copies through CloneArray to cover that case.
        /// </summary>
        public Difficulty[] unlockedInfernoDifficulties = Array.Empty<Difficulty>();
        public Patron[] selectedPatrons = Array.Empty<Patron>();
        public Patron[] unlockedPatrons = Array.Empty<Patron>();
        public int[] currencyBalances = Array.Empty<int>();
        /// <summary>
        /// This is the only dictionary field. Each object gets its own new empty instance, whereas
        /// an empty array default is one cached instance shared by all objects.
        /// </summary>
        public Dictionary<string, PerkState> perkStates = new Dictionary<string, PerkState>();
        public string[] shownOfficeEntryPerkNoticeIDs = Array.Empty<string>();
        public string[] shownOfficeEntryPerkNextNoticeIDs = Array.Empty<string>();
        public BiomeType[] clearedInitialBiomes = Array.Empty<BiomeType>();
        public string[] shownInGameTipIDs = Array.Empty<string>();
        public BiomeType[] officeInitialBiomes = Array.Empty<BiomeType>();
        public string[] officeTaxEffectIDs = Array.Empty<string>();
        public bool[] officeTaxEnabledFlags = Array.Empty<bool>();
        public string[] readAdvEpisodeIDs = Array.Empty<string>();
        public int[] advMostUsedPatronDefeatCounts = Array.Empty<int>();
        public Patron[] advClearedDifficultyPatrons = Array.Empty<Patron>();
        public Difficulty[] advClearedDifficulties = Array.Empty<Difficulty>();
        public MissionType[] unlockedSpecialMissions = Array.Empty<MissionType>();
        public MissionType[] clearedSpecialMissions = Array.Empty<MissionType>();
        /// <summary>
        /// The selected-difficulty mission and difficulty fields are separate arrays. The migration
        /// copies each one on its own, so whatever length relation they had in V1 is carried over
        /// unchanged.
        /// </summary>
        public MissionType[] specialMissionSelectedDifficultyMissions = Array.Empty<MissionType>();
        public Difficulty[] specialMissionSelectedDifficulties = Array.Empty<Difficulty>();
        public MissionType[] specialMissionMaxClearedDifficultyMissions = Array.Empty<MissionType>();
        public Difficulty[] specialMissionMaxClearedDifficulties = Array.Empty<Difficulty>();
        public MissionType[] pendingSpecialMissionUnlockNoticeMissions = Array.Empty<MissionType>();
        public MissionType[] pendingSpecialMissionDifficultyUnlockNoticeMissions = Array.Empty<MissionType>();
        public Difficulty[] pendingSpecialMissionDifficultyUnlockNoticeDifficulties = Array.Empty<Difficulty>();

    }

    internal sealed class ProgressSaveDataV1ToV2Migration : SaveDataMigration<ProgressSaveDataV1, ProgressSaveDataV2>
    {
        /// <summary>
        /// Passes SaveDataDomain.Progress with source version 1 and target version 2 to the base,
        /// labelling this step as going from Progress schema 1 to schema 2.
        /// </summary>
        internal ProgressSaveDataV1ToV2Migration()
            : base(SaveDataDomain.Progress, fromSchemaVersion: 1, toSchemaVersion: 2)
        {
        }

        /// <summary>
        /// Builds the V2 object in one object initializer. Scalars are assigned directly, every
        /// array goes through CloneArray and perkStates goes through CloneDictionary. A null
        /// collection in V1 therefore becomes an empty one in V2, and later edits to V2 collections
        /// cannot reach the V1 object. V1 carries no run data, so runHistoryGeneration comes from
        /// CreateInitial and runStatistics and recentAppliedRunIds start empty. No validation runs
        /// in this step.
        /// </summary>
        protected override ProgressSaveDataV2 Migrate(ProgressSaveDataV1 source)
            => new ProgressSaveDataV2
            {
                isTutorialEnd = source.isTutorialEnd,
                difficultyNormalGame = source.difficultyNormalGame,
                difficultySpecialMission = source.difficultySpecialMission,
                difficultyReckoning = source.difficultyReckoning,
                unlockedInfernoDifficulties = CloneArray(source.unlockedInfernoDifficulties),
                isReckoningUnlocked = source.isReckoningUnlocked,
                hasClearedReckoning = source.hasClearedReckoning,
                maxClearedReckoningDifficulty = source.maxClearedReckoningDifficulty,
                hasClearedDifficulty = source.hasClearedDifficulty,
                maxClearedDifficulty = source.maxClearedDifficulty,
                hasPendingDifficultyUnlockNotice = source.hasPendingDifficultyUnlockNotice,
                pendingDifficultyUnlockNotice = source.pendingDifficultyUnlockNotice,
                selectedPatrons = CloneArray(source.selectedPatrons),
                unlockedPatrons = CloneArray(source.unlockedPatrons),
                entryInGameVoicePlayCount = source.entryInGameVoicePlayCount,
                currencyBalances = CloneArray(source.currencyBalances),
                perkStates = CloneDictionary(source.perkStates),
                shownOfficeEntryPerkNoticeIDs = CloneArray(source.shownOfficeEntryPerkNoticeIDs),
                shownOfficeEntryPerkNextNoticeIDs = CloneArray(source.shownOfficeEntryPerkNextNoticeIDs),
                clearedInitialBiomes = CloneArray(source.clearedInitialBiomes),
                hasClearedInfernoWithAllTaxes = source.hasClearedInfernoWithAllTaxes,
                maxClearedInfernoWithAllTaxes = source.maxClearedInfernoWithAllTaxes,
                maxOutGehennaStake = source.maxOutGehennaStake,
                shownInGameTipIDs = CloneArray(source.shownInGameTipIDs),
                officeInitialBiomes = CloneArray(source.officeInitialBiomes),
                officeSelectedInitialPointIndex = source.officeSelectedInitialPointIndex,
                officeTaxEffectIDs = CloneArray(source.officeTaxEffectIDs),
                officeTaxEnabledFlags = CloneArray(source.officeTaxEnabledFlags),
                readAdvEpisodeIDs = CloneArray(source.readAdvEpisodeIDs),
                advDefeatCount = source.advDefeatCount,
                advMostUsedPatronDefeatCounts = CloneArray(source.advMostUsedPatronDefeatCounts),
                advClearedDifficultyPatrons = CloneArray(source.advClearedDifficultyPatrons),
                advClearedDifficulties = CloneArray(source.advClearedDifficulties),
                unlockedSpecialMissions = CloneArray(source.unlockedSpecialMissions),
                clearedSpecialMissions = CloneArray(source.clearedSpecialMissions),
                specialMissionSelectedDifficultyMissions = CloneArray(source.specialMissionSelectedDifficultyMissions),
                specialMissionSelectedDifficulties = CloneArray(source.specialMissionSelectedDifficulties),
                specialMissionMaxClearedDifficultyMissions = CloneArray(source.specialMissionMaxClearedDifficultyMissions),
                specialMissionMaxClearedDifficulties = CloneArray(source.specialMissionMaxClearedDifficulties),
                pendingSpecialMissionUnlockNoticeMissions = CloneArray(source.pendingSpecialMissionUnlockNoticeMissions),
                pendingSpecialMissionDifficultyUnlockNoticeMissions =
                    CloneArray(source.pendingSpecialMissionDifficultyUnlockNoticeMissions),
                pendingSpecialMissionDifficultyUnlockNoticeDifficulties =
                    CloneArray(source.pendingSpecialMissionDifficultyUnlockNoticeDifficulties),
                runHistoryGeneration = RunHistoryGenerationSaveDataV2.CreateInitial(),
                runStatistics = Array.Empty<RunStatisticSaveDataV2>(),
                recentAppliedRunIds = Array.Empty<string>()
            };

        /// <summary>
        /// Returns a shallow copy: a new array of the same length holding the same elements. A null
        /// source yields Array.Empty&lt;T&gt;(); for example, a null shownInGameTipIDs becomes a
        /// zero-length string array.
        /// </summary>
        private static T[] CloneArray<T>(T[] source)
            => source != null ? (T[])source.Clone() : Array.Empty<T>();

        /// <summary>
        /// Builds a new dictionary with the same key/value pairs, so keys added or removed later on
        /// either side leave the other unchanged. PerkState values are carried over as stored, and
        /// the copy uses the default key comparer. A null source yields a fresh empty dictionary.
        /// </summary>
        private static Dictionary<TKey, TValue> CloneDictionary<TKey, TValue>(Dictionary<TKey, TValue> source)
            => source != null ? new Dictionary<TKey, TValue>(source) : new Dictionary<TKey, TValue>();
    }
}
