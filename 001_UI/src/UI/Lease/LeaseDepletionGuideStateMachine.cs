/*
 * A state machine for the conveyor depletion guide that uses no Unity types. Monitoring watches
 * for the conveyor count to fall from positive to zero. WaitingForDelay holds until one gameplay
 * second has passed, and Opening awaits the open result. In Completed and Cancelled no further
 * depletion is detected. Callers supply counts and elapsed gameplay seconds; negative counts clamp
 * to zero, and non-finite or negative times count as zero. Example: a depletion observed at 12.4 s
 * sets the open time to 13.4 s, so Advance at 13.0 returns None and Advance at 13.4 returns
 * TryOpen.
 */
using System;

namespace UI.Lease
{
    /// <summary>
    /// 供給変化と経過ゲームプレイ時間からLease誘導状態だけを進める。
    /// </summary>
    public sealed class LeaseDepletionGuideStateMachine
    {
        public const double GuideDelayGameplaySeconds = 1d;

        /// <summary>
        /// Last seen count, updated on every observation in every state, so each transition is
        /// measured against the immediately preceding call.
        /// </summary>
        int _previousConveyorCount;
        /// <summary>
        /// Absolute gameplay time from which Advance returns TryOpen.
        /// </summary>
        double _openAtElapsedGameplaySeconds;

        public LeaseDepletionGuideState State { get; private set; }

        public LeaseDepletionGuideStateMachine(int initialConveyorCount,
                                               bool hasAcknowledgedLeaseFeature)
        {
            // Clamped so that a negative initial count behaves like zero.
            _previousConveyorCount = Math.Max(0, initialConveyorCount);
            State = hasAcknowledgedLeaseFeature
                ? LeaseDepletionGuideState.Completed
                : LeaseDepletionGuideState.Monitoring;
        }

        /// <summary>
        /// Conveyor数が正数から0へ落ちる遷移だけを検出する。
        /// </summary>
        public bool ObserveConveyorCount(int currentConveyorCount,
                                         double elapsedGameplaySeconds)
        {
            currentConveyorCount = Math.Max(0, currentConveyorCount);
            LeaseDepletionGuideState priorState = State;
            if (priorState == LeaseDepletionGuideState.Completed ||
                priorState == LeaseDepletionGuideState.Cancelled)
            {
                // The count keeps being tracked in the final states, but nothing more is detected.
                _previousConveyorCount = currentConveyorCount;
                return false;
            }

            // A conveyor that returns during the delay cancels the guide permanently instead of
            // going back to Monitoring.
            if (State == LeaseDepletionGuideState.WaitingForDelay &&
                currentConveyorCount > 0)
            {
                _previousConveyorCount = currentConveyorCount;
                State = LeaseDepletionGuideState.Cancelled;
                return false;
            }

            // Requires Monitoring. For example, previous 2 and current 0 gives true, but previous
            // 0 and current 0 gives false, so repeated zero reports never re-arm the delay.
            bool depletedNow = State == LeaseDepletionGuideState.Monitoring &&
                               _previousConveyorCount > 0 &&
                               currentConveyorCount == 0;
            _previousConveyorCount = currentConveyorCount;
            if (!depletedNow)
            {
                return false;
            }

            // Non-finite or negative times count as zero here, so the delay ends at 1 s or later.
            _openAtElapsedGameplaySeconds =
                NormalizeElapsedGameplaySeconds(elapsedGameplaySeconds) +
                GuideDelayGameplaySeconds;
            State = LeaseDepletionGuideState.WaitingForDelay;
            return true;
        }

        public LeaseDepletionGuideAdvanceResult Advance(
            double elapsedGameplaySeconds)
        {
            if (State != LeaseDepletionGuideState.WaitingForDelay)
            {
                return LeaseDepletionGuideAdvanceResult.None;
            }

            // Uses the same normalization as the arming step. A NaN time therefore compares as 0
            // and cannot end the delay unless the open time is itself 1 s or less.
            if (NormalizeElapsedGameplaySeconds(elapsedGameplaySeconds) <
                _openAtElapsedGameplaySeconds)
            {
                return LeaseDepletionGuideAdvanceResult.None;
            }

            State = LeaseDepletionGuideState.Opening;
            return LeaseDepletionGuideAdvanceResult.TryOpen;
        }

        public void ReportOpenResult(bool opened)
        {
            // Reports that arrive when the state is not Opening, such as after OnOpened already
            // completed the guide, are ignored.
            if (State != LeaseDepletionGuideState.Opening)
            {
                return;
            }

            State = opened
                ? LeaseDepletionGuideState.Completed
                : LeaseDepletionGuideState.Cancelled;
        }

        /// <summary>
        /// LeaseWindowが実際に開いたことを完了状態として反映する。
        /// </summary>
        public void ReportWindowOpened()
        {
            // Unconditional, so a window that actually opened completes the guide even from
            // Cancelled.
            State = LeaseDepletionGuideState.Completed;
        }

        public void Cancel()
        {
            // Completed is never downgraded to Cancelled.
            if (State == LeaseDepletionGuideState.Completed)
            {
                return;
            }

            State = LeaseDepletionGuideState.Cancelled;
        }

        static double NormalizeElapsedGameplaySeconds(double value)
        {
            // Maps NaN and ±Infinity to 0 before the lower clamp.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0d;
            }

            return Math.Max(0d, value);
        }
    }
}
