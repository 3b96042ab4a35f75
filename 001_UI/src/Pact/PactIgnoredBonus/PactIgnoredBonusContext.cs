/*
 * Carries the pact that a passed-over slot held, handed to a bonus when it builds its reward.
 */
using Pact;

namespace PactConstants
{
    /// <summary>
    /// 見送られた契約1枠分の情報。ボーナスの報酬を作るときに渡される。
    /// </summary>
    public sealed class PactIgnoredBonusContext
    {
        public PactIgnoredBonusContext(int slotIndex, PactBase ignoredPact)
        {
            IgnoredPact = ignoredPact;
        }

        public PactBase IgnoredPact { get; }
    }
}
