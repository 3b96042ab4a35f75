/*
 * A debug button that toggles a rarity override on the "Main" pact pool. It reports whether the
 * override was turned on or cleared.
 */
using BaseSystem;
using Pact;

namespace ObbeVo
{
    public sealed class DebugUIChoosePactRarityUnit : DebugUISyncExecutionUnit
    {
        private readonly Rarity _rarity;

        public DebugUIChoosePactRarityUnit(Rarity rarity)
        {
            _rarity = rarity;
        }

        public override string ButtonText => $"Choose 100% {_rarity}";

        protected override DebugUIExecutionResult Execute()
        {
            // The null-conditional covers both a missing PactManager debug instance and a missing
            // "Main" pool.
            var pactPool = PactManager.DebugInstance?.GetPactPool("Main");
            if (pactPool == null)
            {
                return new DebugUIExecutionResult("Main PactPool is missing.");
            }

            // Pressing the button a second time clears the override. The returned flag tells which
            // state the override is in now.
            var enabled = pactPool.DebugToggleRollRarityOverride(_rarity);
            return enabled
                ? new DebugUIExecutionResult($"Pact rarity override enabled: {_rarity} 100%.")
                : new DebugUIExecutionResult($"Pact rarity override cleared: {_rarity}.");
        }
    }
}
