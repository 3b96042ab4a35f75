/*
 * Runs the player's choice of a lease. It takes the lease from a LeasePool slot, turns its base
 * progress into target progress on WinCondition through the calculator, grants its rewards, marks
 * it used, redraws the pool's choices and publishes a LeaseExecution. The preview uses the same
 * calculator and count, so it matches what ExecuteLease would add at that moment.
 */
using GameState;
using Lease.LeasePoolHelpers;
using R3;

namespace Lease
{
    public class LeaseManager
    {
        public int ChoiceCount => _pool.ChoiceCount;
        public int ExecutedCount => _executedCount;
        public Observable<LeaseExecution> OnExecuted => _onExecuted;

        private readonly Subject<LeaseExecution> _onExecuted = new Subject<LeaseExecution>();

        private readonly LeasePool _pool;
        private readonly WinCondition _winCondition;
        private readonly LeaseProgressIncrease.IProgressIncreaseCalculator _calculator;

        private int _executedCount;

        /// <summary>
        /// 施策を実行する
        /// </summary>
        public void ExecuteLease(int index)
        {
            // After one execution every later call returns here, so at most one lease is executed
            // per manager.
            if (_executedCount >= 1) return;

            var lease = _pool.GetChosen(index);
            // An empty slot, left when the deck ran out, does nothing. An index outside the slot
            // range throws from the pool's array.
            if (lease == null) return;

            // Uses the count before this execution, so the first execution passes 0.
            int increase = _calculator.Calculate(lease.BaseProgressIncrease, _executedCount);
            _winCondition.AddTargetProgress(increase);

            foreach (var reward in lease.GetRewards())
            {
                reward.GrantReward();
            }
            lease.MarkUsed();

            _executedCount++;

            // The redraw comes after marking the lease used, so the executed lease is not put back
            // in the deck.
            _pool.RollAll();

            // Sent after the redraw, so subscribers see the new choices. ExecutionOrder is the
            // incremented count, which is 1 for the first execution.
            _onExecuted.OnNext(new LeaseExecution(lease.GetLeaseID(), _executedCount, increase));
        }

        /// <summary>実行済みリースを除いた選択肢を取得する</summary>
        public LeaseBase GetChosen(int index) => _pool.GetChosen(index);

        /// <summary>指定した選択肢スロットの目標進行度増加量プレビューを取得（実行済みの施策は除外して計算）</summary>
        public int GetProgressIncreasePreview(int index)
        {
            var lease = _pool.GetChosen(index);
            // Returns 0 for an empty slot.
            return lease != null ? _calculator.Calculate(lease.BaseProgressIncrease, _executedCount) : 0;
        }

        /// <summary>コンストラクタ</summary>
        public LeaseManager(LeasePool pool, WinCondition winCondition, LeaseProgressIncrease.IProgressIncreaseCalculator calculator)
        {
            _pool = pool;
            _winCondition = winCondition;
            _calculator = calculator;
        }
    }

    public sealed record LeaseExecution(string LeaseID, int ExecutionOrder, int TargetProgressIncrease);
}
