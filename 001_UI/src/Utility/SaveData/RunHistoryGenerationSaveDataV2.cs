/*
 * Defines the run history generation record, a number paired with an ID, and the request that
 * carries one run's result into RunProgressStatistics.Apply. The request copies the generation and
 * key it receives, so later edits to the caller's objects cannot change it.
 */
using System;
using UnityEngine.Scripting;

namespace Utility.SaveData
{
    [Serializable]
    [Preserve]
    public sealed class RunHistoryGenerationSaveDataV2
    {
        /// <summary>
        /// The reserved ID for generation zero. RunProgressStatistics.ValidateGeneration requires
        /// number 0 to use it and every positive number to use another ID.
        /// </summary>
        public const string InitialId = "00000000-0000-0000-0000-000000000000";

        public long number;
        public string id;

        public static RunHistoryGenerationSaveDataV2 CreateInitial()
        {
            return new RunHistoryGenerationSaveDataV2
            {
                number = 0L,
                id = InitialId
            };
        }

        internal RunHistoryGenerationSaveDataV2 Clone()
        {
            return new RunHistoryGenerationSaveDataV2
            {
                number = number,
                id = id
            };
        }
    }

    internal sealed class RunStatisticApplyRequest
    {
        internal string RunId { get; }
        internal RunHistoryGenerationSaveDataV2 Generation { get; }
        internal RunStatisticKeySaveDataV2 Key { get; }
        internal bool IsVictory { get; }

        internal RunStatisticApplyRequest(
            string runId,
            RunHistoryGenerationSaveDataV2 generation,
            RunStatisticKeySaveDataV2 key,
            bool isVictory)
        {
            // Stored as given; RunProgressStatistics.Apply checks that it is a canonical D-format
            // GUID.
            RunId = runId;
            Generation = generation?.Clone();
            Key = key?.Clone();
            IsVictory = isVictory;
        }
    }
}
