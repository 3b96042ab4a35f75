/*
 * Defines the third schema of the saved progress record and the step to the fourth.
 * ProgressSaveDataV3 holds the V2 fields, with the applied run ID list renamed to appliedRunIds.
 * It is left unsealed so that ProgressSaveDataV4 can extend it. ProgressSaveDataV3ToV4Migration
 * runs RunProgressStatistics.Validate on its input and then hands all copying to
 * ProgressSaveDataV4.FromV3.
 */
using System;
using System.Collections.Generic;
using GameRule.SpecialMission;
using GameState;
using Map.Biome;
using Unlocks.Perks;
using BaseSystem;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    /// <summary>
    /// Not sealed, unlike V1 and V2. ProgressSaveDataV4 inherits these fields, so
    /// ProgressSaveDataV4.Copy and FromV3 accept V3 and V4 objects alike.
    /// </summary>
    [Serializable]
    [Preserve]
    public class ProgressSaveDataV3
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
        public RunHistoryGenerationSaveDataV2 runHistoryGeneration = RunHistoryGenerationSaveDataV2.CreateInitial();
        public RunStatisticSaveDataV2[] runStatistics = Array.Empty<RunStatisticSaveDataV2>();
        /// <summary>
        /// Holds the entries of V2's recentAppliedRunIds after migration. The V2 step rejected
        /// lists longer than 128, and a newly constructed V3 object starts with an empty array.
        /// </summary>
        public string[] appliedRunIds = Array.Empty<string>();
    }

    internal sealed class ProgressSaveDataV3ToV4Migration :
        SaveDataMigration<ProgressSaveDataV3, ProgressSaveDataV4>
    {
        /// <summary>
        /// Labels this step as taking Progress data from schema 3 to schema 4.
        /// </summary>
        internal ProgressSaveDataV3ToV4Migration()
            : base(SaveDataDomain.Progress, fromSchemaVersion: 3, toSchemaVersion: 4)
        {
        }

        protected override ProgressSaveDataV4 Migrate(ProgressSaveDataV3 source)
        {
            // Validation runs on the V3 input before the copy starts.
            RunProgressStatistics.Validate(source);
            // FromV3 is called without its optional flag, so the new V4 object has modApplied set
            // to false. ProgressSaveDataV4.Copy copies all the other fields.
            return ProgressSaveDataV4.FromV3(source);
        }
    }
}
