/*
 * Defines the serializable run statistic key, made of difficulty, game mode and special mission ID
 * strings, and the statistic entry that holds attempt and win counts for one key. Both types offer
 * Clone, so payloads and requests need not share key objects.
 */
using System;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [Serializable]
    [Preserve]
    public sealed class RunStatisticKeySaveDataV2
    {
        public string difficultyId;
        public string gameModeId;
        /// <summary>
        /// Must be null for every game mode except SpecialMission, as
        /// RunProgressStatistics.ValidateKey enforces.
        /// </summary>
        public string specialMissionId;

        public RunStatisticKeySaveDataV2()
        {
        }

        internal RunStatisticKeySaveDataV2(
            string difficultyId,
            string gameModeId,
            string specialMissionId)
        {
            this.difficultyId = difficultyId;
            this.gameModeId = gameModeId;
            this.specialMissionId = specialMissionId;
        }

        /// <summary>
        /// Copies all three strings into a new key, which is enough because strings are immutable.
        /// </summary>
        internal RunStatisticKeySaveDataV2 Clone()
        {
            return new RunStatisticKeySaveDataV2(
                difficultyId,
                gameModeId,
                specialMissionId);
        }
    }

    [Serializable]
    [Preserve]
    public sealed class RunStatisticSaveDataV2
    {
        public RunStatisticKeySaveDataV2 key;
        public long attemptCount;
        public long winCount;

        internal RunStatisticSaveDataV2 Clone()
        {
            return new RunStatisticSaveDataV2
            {
                key = key?.Clone(),
                attemptCount = attemptCount,
                winCount = winCount
            };
        }
    }
}
