/*
 * Records save-data progress when an ADV battle ends, and does nothing in the tutorial mode. A win
 * adds the cleared difficulty for the Reckoning mode, the initial biome for the normal mode, and a
 * clear for each challenged patron. A loss raises the total defeat count and, from the second
 * defeat on, the defeat count of the most used patron. Both paths run their work through
 * BatchProgressChanges. The nullable target fields make repeated OnLose calls on one instance
 * write the same totals rather than add again.
 */
using BaseSystem;
using GameState;
using Map;
using Pact;
using Utility.SaveData;

namespace Adventure
{
    /// <summary>
    /// ADVパートのプログレス記録クラス
    /// </summary>
    public sealed class AdvGameProgressRecorder : IOnWin, IOnLose
    {
        /// <summary>
        /// Saved defeat count plus one, fixed on the first OnLose. For example, with 3 saved, every
        /// later call on this instance ensures at least 4.
        /// </summary>
        private int? _defeatCountTarget;
        private int? _mostUsedPatronDefeatCountTarget;
        /// <summary>
        /// Patron chosen on the first qualifying loss, kept so later calls update the same patron's
        /// count.
        /// </summary>
        private Patron _mostUsedPatron = Patron.Undefined;

        /// <summary>
        /// ADVで勝利した時の処理
        /// </summary>
        public void OnWin()
        {
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.TutorialGame)
            {
                return;
            }

            ZalraliaSaveDataAccessor.BatchProgressChanges(OnWinCore);
        }

        private void OnWinCore()
        {
            var difficulty = StaticStateHolders.CurrentDifficulty.Get;

            // 逆境のクリア時だけ難易度ごとのクリア状況を更新する。
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.Reckoning)
            {
                ZalraliaSaveDataAccessor.AddClearedReckoningDifficulty(difficulty);
            }

            // 初期ポイントがadvの地点(最初の戦闘)場合だけ、初期バイオームのクリア状況を更新する。
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.NormalGame)
            {
                var initialPointData = StaticStateHolders.CurrentInitialPointData.Get(StaticStateHolders.CurrentGameMode.Get);
                if (initialPointData != null)
                {
                    ZalraliaSaveDataAccessor.AddClearedInitialBiome(initialPointData.biomeType);
                }
            }

            // 使用された全てのパトロンのクリア状況を更新する。
            var challengedPatrons = StaticStateHolders.CurrentPatrons.Get(StaticStateHolders.CurrentGameMode.Get);
            // With no patron list for this mode, no patron clears are written. The mode and biome
            // updates above have already run.
            if (challengedPatrons == null)
            {
                return;
            }

            for (int i = 0; i < challengedPatrons.Length; i++)
            {
                ZalraliaSaveDataAccessor.AddClearedAdvPatronDifficulty(challengedPatrons[i], difficulty);
            }
        }

        /// <summary>
        /// ADVで敗北した時の処理
        /// </summary>
        public void OnLose()
        {
            if (StaticStateHolders.CurrentGameMode.Get == GameMode.TutorialGame)
            {
                return;
            }

            ZalraliaSaveDataAccessor.BatchProgressChanges(OnLoseCore);
        }

        private void OnLoseCore()
        {
            // 敗北回数はエピソード解放条件用のため、ADV中のゲームオーバー1回につき1回だけ加算する。
            _defeatCountTarget ??= ZalraliaSaveDataAccessor.GetAdvDefeatCount() + 1;
            // Using EnsureAtLeast instead of an increment keeps a second call from counting the
            // same game over twice.
            ZalraliaSaveDataAccessor.EnsureAdvDefeatCountAtLeast(_defeatCountTarget.Value);

            // 1敗目では使用済みパトロン加算を遅延する。
            // 2敗目以降だけ「1敗目スタート条件」としてカウントし始める。
            if (_defeatCountTarget.Value <= 1)
            {
                return;
            }

            if (!_mostUsedPatronDefeatCountTarget.HasValue)
            {
                var usageTracker = GameStateManager.Instance?.GetPactPatronUsageTracker();
                // With no tracker, no most used patron, or a zero usage count, nothing is written
                // and the target stays unset, so a later call may try again.
                if (usageTracker == null || usageTracker.MostUsedPatron == Patron.Undefined)
                {
                    return;
                }

                if (usageTracker.MostUsedCount <= 0)
                {
                    return;
                }

                _mostUsedPatron = usageTracker.MostUsedPatron;
                _mostUsedPatronDefeatCountTarget = ZalraliaSaveDataAccessor.GetAdvMostUsedPatronDefeatCount(_mostUsedPatron) + 1;
            }

            // Same rule as the total: the count is raised to the stored target, not incremented
            // per call.
            ZalraliaSaveDataAccessor.EnsureAdvMostUsedPatronDefeatCountAtLeast(_mostUsedPatron, _mostUsedPatronDefeatCountTarget.Value);
        }
    }
}
