/*
 * Builds the game rules to attach when a game starts. DebugInitialExplosion is a sample
 * IOnStartGame rule that keeps the WandSkillExecutor it is given, so start-of-game work can use
 * it.
 */
using System.Collections.Generic;
using GameRule.Interface;
using Pact.Pacts.WandPacts;

namespace ObbeVo
{
    /// <summary>
    /// ゲーム開始時に付けるGameRule。DebugInitialExplosionがサンプル例です。
    /// </summary>
    public class DebugInitialGameRules
    {
        private readonly List<IGameRule> _rules = new();
        /// <summary>
        /// Each call appends another DebugInitialExplosion to the same _rules list and returns that
        /// list, so two calls give a list holding two rules.
        /// </summary>
        public List<IGameRule> CreateRules(WandSkillExecutor wandSkillExecutor)
        {
            _rules.Add(new DebugInitialExplosion(wandSkillExecutor));
            return _rules;
        }

        #region DebugInitialGameRuleの生成例

        private class DebugInitialExplosion : IOnStartGame
        {
            private readonly WandSkillExecutor _executor;
            /// <summary>
            /// Holds the executor passed in by CreateRules, so the start hook can reach the wand
            /// skill system.
            /// </summary>
            public DebugInitialExplosion(WandSkillExecutor executor)
            {
                _executor = executor;
            }
            public void ExecuteOnStart()
            {
                //ここにやりたい処理を入れる
            }
        }

        #endregion
    }
}
