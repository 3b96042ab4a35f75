/*
 * Validates a schema version 3 run-analytics payload. It checks the exact type, then runs the full
 * V2 rule set with expected version 3, and only if that passes checks the start-of-run perk list
 * and the lease history. The lease checks use a repayment count and minute limit derived the same
 * way as in V2, so lease positions and minutes are bounded like the repayment records.
 */
using System;
using System.Collections.Generic;

namespace Telemetry
{
    internal static class RunAnalyticsPayloadV3Validation
    {
        private const int MaximumCollectionCount = 4096;

        internal static string Validate(RunAnalyticsPayloadV3 value)
        {
            if (value != null && value.GetType() != typeof(RunAnalyticsPayloadV3))
            {
                return "PayloadV3ContractTypeMismatch";
            }

            // The versioned overload is used because the single-argument V2 entry point rejects
            // any runtime type other than RunAnalyticsPayloadV2 itself.
            string reason = RunAnalyticsPayloadV2Validation.Validate(value, 3);
            // The ?? runs the V3 checks only after V2 returned null, which means value and
            // repayments are already known to be non-null.
            return reason ?? ValidatePerksAndLeases(
                value.activePerkIdsAtStart,
                value.leases,
                value.repayments.Length,
                value.durationSeconds / 60L);
        }

        /// <summary>
        /// Perk ids must be non-blank, unique, and in strictly ascending ordinal order. For
        /// example, ["a","b"] passes and ["b","a"] fails with NonCanonicalActivePerkOrder:1. A
        /// repeated id is caught by the duplicate check before the order check runs.
        /// </summary>
        internal static string ValidatePerksAndLeases(
            IReadOnlyList<string> activePerkIdsAtStart,
            IReadOnlyList<RunAnalyticsLeaseV3> leases,
            int repaymentCount,
            long maximumMinute)
        {
            if (activePerkIdsAtStart == null
                || activePerkIdsAtStart.Count > MaximumCollectionCount)
            {
                return "MissingActivePerkIdsAtStart";
            }

            var perkIds = new HashSet<string>(StringComparer.Ordinal);
            string previousPerkId = null;
            for (int index = 0; index < activePerkIdsAtStart.Count; index++)
            {
                string perkId = activePerkIdsAtStart[index];
                if (string.IsNullOrWhiteSpace(perkId))
                {
                    return $"InvalidActivePerkId:{index}";
                }

                if (!perkIds.Add(perkId))
                {
                    return $"DuplicateActivePerkId:{index}";
                }

                if (index > 0 && string.CompareOrdinal(previousPerkId, perkId) >= 0)
                {
                    return $"NonCanonicalActivePerkOrder:{index}";
                }

                previousPerkId = perkId;
            }

            if (leases == null || leases.Count > MaximumCollectionCount)
            {
                return "MissingLeases";
            }

            long previousMinute = 0L;
            int previousRepaymentCount = 0;
            // Each lease must pass Lease.LeaseIDs.IsDefined and carry executionOrder equal to its
            // 1-based position. Its repayment count must lie in 0..repaymentCount and its minute
            // in 0..maximumMinute, both non-decreasing, and targetProgressIncrease must be at
            // least 1.
            for (int index = 0; index < leases.Count; index++)
            {
                RunAnalyticsLeaseV3 lease = leases[index];
                if (lease == null)
                {
                    return $"NullLease:{index}";
                }

                if (!Lease.LeaseIDs.IsDefined(lease.leaseId))
                {
                    return $"InvalidLeaseId:{index}";
                }

                // Ties list order to execution order: the lease at index 2 must report
                // executionOrder 3.
                if (lease.executionOrder != index + 1)
                {
                    return $"InvalidLeaseExecutionOrder:{index}";
                }

                if (lease.executedAfterRepaymentCount < 0
                    || lease.executedAfterRepaymentCount > repaymentCount)
                {
                    return $"InvalidLeaseRepaymentCount:{index}";
                }

                if (index > 0 && lease.executedAfterRepaymentCount < previousRepaymentCount)
                {
                    return $"LeaseRepaymentCountRegressed:{index}";
                }

                previousRepaymentCount = lease.executedAfterRepaymentCount;

                if (lease.executedAtMinute < 0L
                    || lease.executedAtMinute > maximumMinute)
                {
                    return $"InvalidLeaseMinute:{index}";
                }

                // Execution order is the source of truth, but reported minutes are
                // still externally visible and must not move backwards.
                if (index > 0 && lease.executedAtMinute < previousMinute)
                {
                    return $"LeaseMinuteRegressed:{index}";
                }

                previousMinute = lease.executedAtMinute;

                if (lease.targetProgressIncrease < 1)
                {
                    return $"InvalidLeaseProgressIncrease:{index}";
                }
            }

            return null;
        }
    }
}
