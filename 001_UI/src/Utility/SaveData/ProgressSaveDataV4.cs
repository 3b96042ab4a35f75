/*
 * Defines the fourth schema of the saved progress record as ProgressSaveDataV3 plus one modApplied
 * flag, together with the step to the fifth schema. FromV3 and ToV3 convert between the two
 * shapes, and both go through the static Copy. Copy writes every V3 field from one object to
 * another and gives the target its own arrays and dictionary. Because V4 derives from V3, a V4
 * object can be passed wherever Copy or FromV3 expect a V3. ProgressSaveDataV4ToV5Migration
 * validates its V4 input and hands it to ProgressSaveDataV5.FromV4.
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
    [Serializable]
    [Preserve]
    public sealed class ProgressSaveDataV4 : ProgressSaveDataV3
    {
        /// <summary>
        /// The only field V4 adds. In this file only FromV3 assigns it; Copy never touches it and
        /// ToV3 drops it.
        /// </summary>
        public bool modApplied;

        /// <summary>
        /// Creates a V4 object with the given modApplied, which is false when omitted. It then
        /// copies every V3 field from source into the object through CopyFromV3.
        /// </summary>
        internal static ProgressSaveDataV4 FromV3(
            ProgressSaveDataV3 source,
            bool modApplied = false)
        {
            // A null source throws ArgumentNullException before any object is built.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            ProgressSaveDataV4 destination = new ProgressSaveDataV4
            {
                modApplied = modApplied
            };
            destination.CopyFromV3(source);
            return destination;
        }

        /// <summary>
        /// Produces a plain V3 object holding copies of this object's V3 fields. modApplied has no
        /// place in V3 and is lost, so FromV3(x.ToV3()) gives modApplied false whatever x held.
        /// </summary>
        internal ProgressSaveDataV3 ToV3()
        {
            ProgressSaveDataV3 destination = new ProgressSaveDataV3();
            CopyToV3(destination);
            return destination;
        }

        /// <summary>
        /// Overwrites all V3 fields of this object with copies from source and leaves modApplied as
        /// it was. A null source throws ArgumentNullException.
        /// </summary>
        internal void CopyFromV3(ProgressSaveDataV3 source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            Copy(source, this);
        }

        private void CopyToV3(ProgressSaveDataV3 destination)
        {
            Copy(this, destination);
        }

        /// <summary>
        /// Both arguments must be non-null. FromV3 and CopyFromV3 check source, and CopyToV3 passes
        /// this. Scalars are assigned directly. Arrays go through Clone, so a null array in source
        /// becomes an empty array in destination, and perkStates is rebuilt as a new dictionary.
        /// </summary>
        internal static void Copy(ProgressSaveDataV3 source, ProgressSaveDataV3 destination)
        {
            destination.isTutorialEnd = source.isTutorialEnd;
            destination.difficultyNormalGame = source.difficultyNormalGame;
            destination.difficultySpecialMission = source.difficultySpecialMission;
            destination.difficultyReckoning = source.difficultyReckoning;
            destination.unlockedInfernoDifficulties = Clone(source.unlockedInfernoDifficulties);
            destination.isReckoningUnlocked = source.isReckoningUnlocked;
            destination.hasClearedReckoning = source.hasClearedReckoning;
            destination.maxClearedReckoningDifficulty = source.maxClearedReckoningDifficulty;
            destination.hasClearedDifficulty = source.hasClearedDifficulty;
            destination.maxClearedDifficulty = source.maxClearedDifficulty;
            destination.hasPendingDifficultyUnlockNotice = source.hasPendingDifficultyUnlockNotice;
            destination.pendingDifficultyUnlockNotice = source.pendingDifficultyUnlockNotice;
            destination.selectedPatrons = Clone(source.selectedPatrons);
            destination.unlockedPatrons = Clone(source.unlockedPatrons);
            destination.entryInGameVoicePlayCount = source.entryInGameVoicePlayCount;
            destination.currencyBalances = Clone(source.currencyBalances);
            // Null becomes a fresh empty dictionary. Otherwise the result is a new dictionary with
            // the same entries and the default key comparer.
            destination.perkStates = source.perkStates == null
                ? new Dictionary<string, PerkState>()
                : new Dictionary<string, PerkState>(source.perkStates);
            destination.shownOfficeEntryPerkNoticeIDs =
                Clone(source.shownOfficeEntryPerkNoticeIDs);
            destination.shownOfficeEntryPerkNextNoticeIDs =
                Clone(source.shownOfficeEntryPerkNextNoticeIDs);
            destination.clearedInitialBiomes = Clone(source.clearedInitialBiomes);
            destination.hasClearedInfernoWithAllTaxes = source.hasClearedInfernoWithAllTaxes;
            destination.maxClearedInfernoWithAllTaxes = source.maxClearedInfernoWithAllTaxes;
            destination.maxOutGehennaStake = source.maxOutGehennaStake;
            destination.shownInGameTipIDs = Clone(source.shownInGameTipIDs);
            destination.officeInitialBiomes = Clone(source.officeInitialBiomes);
            destination.officeSelectedInitialPointIndex = source.officeSelectedInitialPointIndex;
            destination.officeTaxEffectIDs = Clone(source.officeTaxEffectIDs);
            destination.officeTaxEnabledFlags = Clone(source.officeTaxEnabledFlags);
            destination.readAdvEpisodeIDs = Clone(source.readAdvEpisodeIDs);
            destination.advDefeatCount = source.advDefeatCount;
            destination.advMostUsedPatronDefeatCounts = Clone(source.advMostUsedPatronDefeatCounts);
            destination.advClearedDifficultyPatrons = Clone(source.advClearedDifficultyPatrons);
            destination.advClearedDifficulties = Clone(source.advClearedDifficulties);
            destination.unlockedSpecialMissions = Clone(source.unlockedSpecialMissions);
            destination.clearedSpecialMissions = Clone(source.clearedSpecialMissions);
            destination.specialMissionSelectedDifficultyMissions =
                Clone(source.specialMissionSelectedDifficultyMissions);
            destination.specialMissionSelectedDifficulties =
                Clone(source.specialMissionSelectedDifficulties);
            destination.specialMissionMaxClearedDifficultyMissions =
                Clone(source.specialMissionMaxClearedDifficultyMissions);
            destination.specialMissionMaxClearedDifficulties =
                Clone(source.specialMissionMaxClearedDifficulties);
            destination.pendingSpecialMissionUnlockNoticeMissions =
                Clone(source.pendingSpecialMissionUnlockNoticeMissions);
            destination.pendingSpecialMissionDifficultyUnlockNoticeMissions =
                Clone(source.pendingSpecialMissionDifficultyUnlockNoticeMissions);
            destination.pendingSpecialMissionDifficultyUnlockNoticeDifficulties =
                Clone(source.pendingSpecialMissionDifficultyUnlockNoticeDifficulties);
            // Unlike the arrays, a null run history stays null here; a non-null one is replaced by
            // the result of its Clone.
            destination.runHistoryGeneration = source.runHistoryGeneration?.Clone();
            // ConvertAll makes a new array of the same length, calling Clone on each element and
            // leaving null elements null. A null array becomes an empty one.
            destination.runStatistics = source.runStatistics == null
                ? Array.Empty<RunStatisticSaveDataV2>()
                : Array.ConvertAll(source.runStatistics, statistic => statistic?.Clone());
            // Copied with its entries and order unchanged; Copy applies no length limit.
            destination.appliedRunIds = Clone(source.appliedRunIds);
        }

        /// <summary>
        /// Shallow array copy; a null source becomes Array.Empty&lt;T&gt;().
        /// </summary>
        private static T[] Clone<T>(T[] source)
            => source != null ? (T[])source.Clone() : Array.Empty<T>();
    }

    internal sealed class ProgressSaveDataV4ToV5Migration :
        SaveDataMigration<ProgressSaveDataV4, ProgressSaveDataV5>
    {
        /// <summary>
        /// Labels this step as taking Progress data from schema 4 to schema 5.
        /// </summary>
        internal ProgressSaveDataV4ToV5Migration()
            : base(SaveDataDomain.Progress, fromSchemaVersion: 4, toSchemaVersion: 5)
        {
        }

        /// <summary>
        /// Validates the V4 input with the same RunProgressStatistics.Validate used by the earlier
        /// steps. It then converts the input with ProgressSaveDataV5.FromV4, passing null as the
        /// second argument.
        /// </summary>
        protected override ProgressSaveDataV5 Migrate(ProgressSaveDataV4 source)
        {
            RunProgressStatistics.Validate(source);
            return ProgressSaveDataV5.FromV4(source, null);
        }
    }
}
