/*
 * Progress layer for finished runs. Applying a completed run reports Applied the first time and
 * AlreadyApplied for the same run again. The starting attempt count is looked up by difficulty,
 * game mode and special mission IDs.
 */
using Cysharp.Threading.Tasks;
using Sounds;

namespace RunHistory
{
    /// <summary>
    /// run完了による進捗と試行回数を扱う進捗層のAPI
    /// </summary>
    internal interface IRunProgressStore
    {
        /// <summary>完了runの進捗を一度だけ適用する。</summary>
        RunProgressApplyResult EnsureEligibleRunApplied(RunRecordV1 completedRun);
        
        /// <summary>開始時点の試行回数を返す。</summary>
        long GetAttemptNumberAtStart(string difficultyId, string gameModeId, string specialMissionId);
    }
    /// <summary>進捗適用の結果</summary>
    internal enum RunProgressApplyResult
    {
        Applied,
        AlreadyApplied
    }
}
