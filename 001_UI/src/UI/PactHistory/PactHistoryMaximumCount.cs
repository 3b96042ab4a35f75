using System;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Lease;
using Map.MapObjects.PureClass.UniqueObjects;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.PactHistory
{
    /// <summary>
    /// Calculates the largest Pact Count that the shared four-row Pact History body can show exactly.
    /// </summary>
    public static class PactHistoryMaximumCount
    {
        /// <summary>
        /// Returns the finite Count reserved by every selectable Pact System Master value, including total progress already completed.
        /// Unlimited or unavailable System Masters are intentionally outside the finite four-row boundary.
        /// </summary>
        public static bool TryGetConfiguredMaximum(out int maximumCount)
        {
            maximumCount = 0;
            // False whenever no finite maximum exists, with maximumCount left at 0.
            if (!UniqueObjectSpawnTypeTableMaster.IsInitialized) return false;
            if (!UniqueObjectSpawnTypeTableMaster.TryGet(
                UniqueObjectSpawnType.TradePact,
                out var tradePactDefinition)) return false;

            // A custom unlimited TradePact System Master has no finite Pact history maximum.
            if (tradePactDefinition.IsUnlimited) return false;

            maximumCount = Calculate(tradePactDefinition);
            return true;
        }

        /// <summary>
        /// The System Master's spawn limit plus the maximum configured Win Condition target and total progress increase.
        /// </summary>
        public static int Calculate(UniqueObjectSpawnTypeDefinition tradePactDefinition)
        {
            if (tradePactDefinition == null) throw new ArgumentNullException(nameof(tradePactDefinition));
            if (tradePactDefinition.Type != UniqueObjectSpawnType.TradePact)
            {
                throw new ArgumentException(
                    "A TradePact spawn definition is required.",
                    nameof(tradePactDefinition));
            }
            if (tradePactDefinition.IsUnlimited)
            {
                throw new ArgumentException(
                    "An unlimited TradePact spawn definition has no finite Pact history maximum.",
                    nameof(tradePactDefinition));
            }
            // Example: target 10 + increase 5 + spawn limit 3 gives 18. Checked arithmetic throws
            // on overflow instead of wrapping to a small or negative size.
            return checked(
                WinCondition.GetMaximumConfiguredTargetProgress()
                + global::Lease.LeaseProgressIncrease.DefaultProgressIncreaseCalculator.GetMaximumConfiguredTotalIncrease()
                + tradePactDefinition.SpawnLimit);
        }
    }
}
