/*
 * Defines the second schema of the saved progress record and the step that turns it into the
 * third. ProgressSaveDataV2 repeats every V1 field and adds three run-related fields: a run
 * history generation object, an array of run statistics and a list of recently applied run IDs.
 * ProgressSaveDataV2ToV3Migration first rejects input whose run fields are null or whose ID list
 * holds more than 128 entries. It then copies every field into a new V3 object, renaming the ID
 * list to appliedRunIds. Finally it passes the finished object to RunProgressStatistics.Validate
 * before returning it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameRule.SpecialMission;
using GameState;
using Map.Biome;
using Unlocks.Perks;
using BaseSystem;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    /// <summary>
    /// Serializable and Preserve serve the same purpose as on V1: field-based serialization, and
    /// protection from Unity's code stripping.
    /// </summary>
    [Serializable]
    [Preserve]
    public sealed class ProgressSaveDataV2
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
        public Difficulty[] unlockedInfernoDifficulties = Array.Empty<Difficulty>();
        public Patron[] selectedPatrons = Array.Empty<Patron>();
        public Patron[] unlockedPatrons = Array.Empty<Patron>();
        public int[] currencyBalances = Array.Empty<int>();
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
        public MissionType[] specialMissionSelectedDifficultyMissions = Array.Empty<MissionType>();
        public Difficulty[] specialMissionSelectedDifficulties = Array.Empty<Difficulty>();
        public MissionType[] specialMissionMaxClearedDifficultyMissions = Array.Empty<MissionType>();
        public Difficulty[] specialMissionMaxClearedDifficulties = Array.Empty<Difficulty>();
        public MissionType[] pendingSpecialMissionUnlockNoticeMissions = Array.Empty<MissionType>();
        public MissionType[] pendingSpecialMissionDifficultyUnlockNoticeMissions = Array.Empty<MissionType>();
        public Difficulty[] pendingSpecialMissionDifficultyUnlockNoticeDifficulties = Array.Empty<Difficulty>();
        /// <summary>
        /// Defaults to a value from RunHistoryGenerationSaveDataV2.CreateInitial, the same factory
        /// the V1 migration calls for this field.
        /// </summary>
        public RunHistoryGenerationSaveDataV2 runHistoryGeneration = RunHistoryGenerationSaveDataV2.CreateInitial();
        /// <summary>
        /// Each element may be null; the V3 migration keeps null elements in place when it clones
        /// this array.
        /// </summary>
        public RunStatisticSaveDataV2[] runStatistics = Array.Empty<RunStatisticSaveDataV2>();
        /// <summary>
        /// The V3 migration accepts at most V2AppliedRunIdCapacity entries here and stores them
        /// under the name appliedRunIds.
        /// </summary>
        public string[] recentAppliedRunIds = Array.Empty<string>();
    }

    internal sealed class ProgressSaveDataV2ToV3Migration : SaveDataMigration<ProgressSaveDataV2, ProgressSaveDataV3>
    {
        /// <summary>
        /// The largest recentAppliedRunIds length the migration accepts. A V2 object with more
        /// entries is rejected with an exception rather than truncated.
        /// </summary>
        private const int V2AppliedRunIdCapacity = 128;

        /// <summary>
        /// Labels this step as taking Progress data from schema 2 to schema 3.
        /// </summary>
        internal ProgressSaveDataV2ToV3Migration()
            : base(SaveDataDomain.Progress, fromSchemaVersion: 2, toSchemaVersion: 3)
        {
        }

        /// <summary>
        /// Checks, copies, then validates. The guard clauses reject broken V2 run data before any
        /// copying starts. RunProgressStatistics.Validate then runs on the assembled V3 object, so
        /// it sees the renamed appliedRunIds field and the cloned run data rather than the V2
        /// originals.
        /// </summary>
        protected override ProgressSaveDataV3 Migrate(ProgressSaveDataV2 source)
        {
            // The run fields are required, unlike the other arrays, which CloneArray turns from
            // null into empty. A null here throws InvalidDataException instead of being replaced
            // by a default.
            if (source.runHistoryGeneration == null)
                throw new System.IO.InvalidDataException(
                    "Progress V2 Run history Generation is missing.");

            if (source.runStatistics == null)
                throw new System.IO.InvalidDataException("Progress V2 Run statistics are missing.");

            if (source.recentAppliedRunIds == null)
                throw new System.IO.InvalidDataException(
                    "Progress V2 applied Run ID proofs are missing.");

            // Checks the length against the cap of 128: 128 IDs pass, while 129 throw with the
            // message text "Count=129, Capacity=128". Null was rejected above, so reading Length
            // here cannot hit a null.
            if (source.recentAppliedRunIds.Length > V2AppliedRunIdCapacity)
                throw new System.IO.InvalidDataException(
                    "Progress V2 applied Run ID capacity was exceeded. " +
                    $"Count={source.recentAppliedRunIds.Length}, Capacity={V2AppliedRunIdCapacity}");

            // Copies every field that V3 shares with V2 by the same rules as the V1 migration:
            // scalars directly, arrays through CloneArray and perkStates through CloneDictionary.
            // The run fields are assigned after the initializer, because they need per-element
            // cloning and a rename.
            ProgressSaveDataV3 destination = new ProgressSaveDataV3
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
                specialMissionSelectedDifficultyMissions =
                    CloneArray(source.specialMissionSelectedDifficultyMissions),
                specialMissionSelectedDifficulties =
                    CloneArray(source.specialMissionSelectedDifficulties),
                specialMissionMaxClearedDifficultyMissions =
                    CloneArray(source.specialMissionMaxClearedDifficultyMissions),
                specialMissionMaxClearedDifficulties =
                    CloneArray(source.specialMissionMaxClearedDifficulties),
                pendingSpecialMissionUnlockNoticeMissions =
                    CloneArray(source.pendingSpecialMissionUnlockNoticeMissions),
                pendingSpecialMissionDifficultyUnlockNoticeMissions =
                    CloneArray(source.pendingSpecialMissionDifficultyUnlockNoticeMissions),
                pendingSpecialMissionDifficultyUnlockNoticeDifficulties =
                    CloneArray(source.pendingSpecialMissionDifficultyUnlockNoticeDifficulties)
            };
            // Stores the result of Clone rather than the V2 instance itself.
            destination.runHistoryGeneration = source.runHistoryGeneration?.Clone();
            // Builds a new array by calling Clone on each statistic. A null element stays null, so
            // the output keeps the source's length and order.
            destination.runStatistics = source.runStatistics == null
                ? Array.Empty<RunStatisticSaveDataV2>()
                : source.runStatistics.Select(statistic => statistic?.Clone()).ToArray();
            // The entries of recentAppliedRunIds move to the V3 field appliedRunIds with their
            // order unchanged.
            destination.appliedRunIds = CloneArray(source.recentAppliedRunIds);

            // Runs on the completed V3 object. The V3-to-V4 and V4-to-V5 steps call the same
            // method on their input.
            RunProgressStatistics.Validate(destination);
            return destination;
        }

        /// <summary>
        /// Shallow array copy; a null source becomes Array.Empty&lt;T&gt;().
        /// </summary>
        private static T[] CloneArray<T>(T[] source)
            => source != null ? (T[])source.Clone() : Array.Empty<T>();

        /// <summary>
        /// Copies all entries into a new dictionary that uses the default key comparer; a null
        /// source becomes a new empty dictionary.
        /// </summary>
        private static Dictionary<TKey, TValue> CloneDictionary<TKey, TValue>(
            Dictionary<TKey, TValue> source)
            => source != null ? new Dictionary<TKey, TValue>(source) : new Dictionary<TKey, TValue>();
    }
}
