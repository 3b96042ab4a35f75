/*
 * Checks a version-4 run analytics payload and returns null when it passes, or else a reason code
 * for the first rule it breaks, often followed by the indices of the element at fault. Validate
 * rejects subclasses, runs the version-2 checks with version 4 and the version-3 perk and lease
 * checks, and then runs ValidatePactExtensions. The version-5 validator also calls
 * ValidatePactExtensions directly. That method walks the pact offer events once and records each
 * picked or skipped event under its acquisition order. It then checks every pact acquisition
 * context against that record. Bonus lists are compared through ordinal string keys built by
 * TryCreateBonusKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Pact.PactIgnoredBonus;

namespace Telemetry
{
    internal static class RunAnalyticsPayloadV4Validation
    {
        /// <summary>
        /// Upper bound on options per offer event; an event also needs at least one option.
        /// </summary>
        private const int MaximumOptionCount = 16;
        /// <summary>
        /// Upper bound shared by each option's offered bonuses and each event's grant results.
        /// </summary>
        private const int MaximumBonusCount = 16;

        /// <summary>
        /// Checks run in a fixed order and only the first reason found is returned, so a payload
        /// with several faults reports the earliest one.
        /// </summary>
        internal static string Validate(RunAnalyticsPayloadV4 value)
        {
            if (value == null)
            {
                return "NullPayload";
            }

            // Requires an exact type match, so a subclass instance carrying all version-4 fields
            // is still rejected here; for that reason the version-5 validator calls
            // ValidatePactExtensions instead of this method.
            if (value.GetType() != typeof(RunAnalyticsPayloadV4))
            {
                return "PayloadV4ContractTypeMismatch";
            }

            // The shared version-2 checks receive the expected schema version 4, and any reason
            // they return ends validation.
            string reason = RunAnalyticsPayloadV2Validation.Validate(value, 4);
            if (reason != null)
            {
                return reason;
            }

            // The upper minute bound is whole minutes of run time by integer division, so 125
            // seconds gives 2.
            reason = RunAnalyticsPayloadV3Validation.ValidatePerksAndLeases(
                value.activePerkIdsAtStart,
                value.leases,
                value.repayments.Length,
                checked(value.durationSeconds / 60L));
            return reason ?? ValidatePactExtensions(value);
        }

        /// <summary>
        /// Reads pacts and repayments lengths directly, so it expects a payload the earlier checks
        /// have passed. It returns null when every offer event and acquisition context is
        /// consistent.
        /// </summary>
        internal static string ValidatePactExtensions(RunAnalyticsPayloadV4 value)
        {
            // Acquisition contexts pair one to one with pacts by index, so the second loop can
            // read pacts[i] for context i.
            if (value.pactAcquisitionContexts == null ||
                value.pactAcquisitionContexts.Length != value.pacts.Length)
            {
                return "PactAcquisitionContextCountMismatch";
            }

            // Offer events may be empty but are capped at 256.
            if (value.pactOfferEvents == null || value.pactOfferEvents.Length > 256)
            {
                return "InvalidPactOfferEvents";
            }

            // Maps a 1-based acquisition order to the picked or skipped event that claims it; the
            // acquisition-context loop reads it back with its own index plus one.
            var selectedEvents = new Dictionary<int, RunAnalyticsPactOfferEventV4>();
            int previousRepaymentCount = 0;
            for (int eventIndex = 0; eventIndex < value.pactOfferEvents.Length; eventIndex++)
            {
                RunAnalyticsPactOfferEventV4 offerEvent = value.pactOfferEvents[eventIndex];
                if (offerEvent == null)
                {
                    return "NullPactOfferEvent:" + eventIndex;
                }

                // Each event records how many repayments had happened when it was offered. The
                // count must lie between 0 and the total repayment count and must never drop from
                // one event to the next, so counts 0, 2, 2, 3 pass while 0, 2, 1 fails at index 2.
                if (offerEvent.offeredAfterRepaymentCount < 0 ||
                    offerEvent.offeredAfterRepaymentCount > value.repayments.Length)
                {
                    return "InvalidPactOfferRepaymentCount:" + eventIndex;
                }

                if (eventIndex > 0 && offerEvent.offeredAfterRepaymentCount < previousRepaymentCount)
                {
                    return "PactOfferRepaymentCountRegressed:" + eventIndex;
                }

                previousRepaymentCount = offerEvent.offeredAfterRepaymentCount;

                if (offerEvent.options == null ||
                    offerEvent.options.Length < 1 ||
                    offerEvent.options.Length > MaximumOptionCount)
                {
                    return "InvalidPactOfferOptions:" + eventIndex;
                }

                if (offerEvent.bonusGrantResults == null || offerEvent.bonusGrantResults.Length > MaximumBonusCount)
                {
                    return "InvalidPactBonusGrantResults:" + eventIndex;
                }

                // Every option must be Rolled except possibly one Always option at the end.
                int alwaysOptionCount = 0;
                for (int optionIndex = 0; optionIndex < offerEvent.options.Length; optionIndex++)
                {
                    RunAnalyticsPactOfferOptionV4 option = offerEvent.options[optionIndex];
                    if (option == null)
                    {
                        return "NullPactOfferOption:" + eventIndex + ":" + optionIndex;
                    }

                    if (string.IsNullOrWhiteSpace(option.pactId))
                    {
                        return "InvalidPactOfferOptionId:" + eventIndex + ":" + optionIndex;
                    }

                    if (option.optionType == "Always")
                    {
                        alwaysOptionCount++;
                        // An Always option must be the final entry, so options Rolled, Rolled,
                        // Always pass and Always, Rolled fails at option 0.
                        if (optionIndex != offerEvent.options.Length - 1)
                        {
                            return "NonTerminalAlwaysPactOfferOption:" + eventIndex + ":" + optionIndex;
                        }
                    }
                    else if (option.optionType != "Rolled")
                    {
                        return "InvalidPactOfferOptionType:" + eventIndex + ":" + optionIndex;
                    }

                    if (alwaysOptionCount > 1)
                    {
                        return "MultipleAlwaysPactOfferOptions:" + eventIndex;
                    }

                    // Offered bonuses may be empty but not null, and an Always option must have
                    // none.
                    if (option.offeredBonuses == null || option.offeredBonuses.Length > MaximumBonusCount)
                    {
                        return "InvalidPactOfferedBonuses:" + eventIndex + ":" + optionIndex;
                    }

                    if (option.optionType == "Always" &&
                        option.offeredBonuses.Length != 0)
                    {
                        return "AlwaysPactHasOfferedBonus:" + eventIndex + ":" + optionIndex;
                    }

                    // The path argument builds nested reasons such as NullPactOfferedBonus:2:1:0
                    // for event 2, option 1, bonus 0.
                    string bonusReason = ValidateOfferedBonuses(
                        option.offeredBonuses,
                        eventIndex + ":" + optionIndex);
                    if (bonusReason != null)
                    {
                        return bonusReason;
                    }
                }

                // Every option of this event has been validated by now, so the selected option's
                // bonus keys can be built and are unique when grant results are checked against
                // them.
                if (offerEvent.resolution == "Picked" ||
                    offerEvent.resolution == "Skipped")
                {
                    // Picked and Skipped events must name a selected option by an in-range index
                    // and must claim an acquisition order from 1 to the pact count.
                    if (offerEvent.selectedOptionIndex == null ||
                        offerEvent.selectedOptionIndex.Value < 0 ||
                        offerEvent.selectedOptionIndex.Value >= offerEvent.options.Length)
                    {
                        return "InvalidSelectedPactOfferOption:" + eventIndex;
                    }

                    if (offerEvent.acquisitionOrder == null ||
                        offerEvent.acquisitionOrder.Value < 1 ||
                        offerEvent.acquisitionOrder.Value > value.pacts.Length)
                    {
                        return "InvalidPactOfferAcquisitionOrder:" + eventIndex;
                    }

                    // TryAdd fails when an earlier event already claimed the same acquisition
                    // order, so no two selections share one pact slot.
                    if (!selectedEvents.TryAdd(offerEvent.acquisitionOrder.Value, offerEvent))
                    {
                        return "DuplicatePactOfferAcquisitionOrder:" + eventIndex;
                    }

                    RunAnalyticsPactOfferOptionV4 selectedOption =
                        offerEvent.options[offerEvent.selectedOptionIndex.Value];
                    // A skip must select the Always option whose pactId is exactly SkipChoosePact
                    // and must grant nothing; a pick may select any option except that one.
                    if (offerEvent.resolution == "Skipped")
                    {
                        if (selectedOption.optionType != "Always" ||
                            !string.Equals(
                                selectedOption.pactId,
                                "SkipChoosePact",
                                StringComparison.Ordinal))
                        {
                            return "InvalidSkippedPactOfferSelection:" + eventIndex;
                        }

                        if (offerEvent.bonusGrantResults.Length != 0)
                        {
                            return "SkippedPactOfferHasGrantResults:" + eventIndex;
                        }
                    }
                    else if (string.Equals(
                        selectedOption.pactId,
                        "SkipChoosePact",
                        StringComparison.Ordinal))
                    {
                        return "PickedPactOfferSelectedSkip:" + eventIndex;
                    }

                    // For a skip, the selected Always option offers no bonuses and grants were
                    // already required to be empty, so this passes. For a pick, it matches the
                    // grants to the selected option's offered bonuses.
                    string grantReason = ValidateBonusGrantResults(
                        offerEvent.bonusGrantResults,
                        selectedOption.offeredBonuses,
                        eventIndex);
                    if (grantReason != null)
                    {
                        return grantReason;
                    }
                }
                else if (offerEvent.resolution == "Rerolled" ||
                         offerEvent.resolution == "UnresolvedAtRunEnd")
                {
                    // Rerolled and unresolved events carry no selection, acquisition order or
                    // grants, so they never enter selectedEvents.
                    if (offerEvent.selectedOptionIndex != null || offerEvent.acquisitionOrder != null)
                    {
                        return "UnselectedPactOfferHasSelection:" + eventIndex;
                    }

                    if (offerEvent.bonusGrantResults.Length != 0)
                    {
                        return "UnselectedPactOfferHasGrantResults:" + eventIndex;
                    }
                }
                else
                {
                    // Any other resolution string, including null, is rejected.
                    return "InvalidPactOfferResolution:" + eventIndex;
                }
            }

            // Second pass: each acquisition context states where the pact at the same index came
            // from.
            for (int acquisitionIndex = 0; acquisitionIndex < value.pactAcquisitionContexts.Length; acquisitionIndex++)
            {
                RunAnalyticsPactAcquisitionContextV4 context = value.pactAcquisitionContexts[acquisitionIndex];
                if (context == null)
                {
                    return "NullPactAcquisitionContext:" + acquisitionIndex;
                }

                if (context.sourceType == "MainPoolChoice" ||
                    context.sourceType == "MainPoolAlways")
                {
                    // Main-pool sources have no sourceId and carry a 1-based offerOrder into
                    // pactOfferEvents.
                    if (context.sourceId != null ||
                        context.offerOrder == null ||
                        context.offerOrder.Value < 1 ||
                        context.offerOrder.Value > value.pactOfferEvents.Length)
                    {
                        return "InvalidMainPactAcquisitionSource:" + acquisitionIndex;
                    }

                    // The event stored under acquisition order index+1 must be the very same
                    // object that offerOrder points at. For example, context 0 with offerOrder 3
                    // requires the event claiming order 1 to be pactOfferEvents[2].
                    if (!selectedEvents.TryGetValue(acquisitionIndex + 1, out RunAnalyticsPactOfferEventV4 offerEvent) ||
                        !ReferenceEquals(offerEvent, value.pactOfferEvents[context.offerOrder.Value - 1]))
                    {
                        return "MissingPactAcquisitionOffer:" + acquisitionIndex;
                    }

                    // The index is in range because only events that passed the selection checks
                    // are stored in selectedEvents.
                    RunAnalyticsPactOfferOptionV4 selectedOption =
                        offerEvent.options[offerEvent.selectedOptionIndex.Value];
                    if (!string.Equals(selectedOption.pactId, value.pacts[acquisitionIndex].pactId, StringComparison.Ordinal))
                    {
                        return "PactAcquisitionOfferPactMismatch:" + acquisitionIndex;
                    }

                    // The pact's recorded repayment count must equal the count at which its offer
                    // was made.
                    if (offerEvent.offeredAfterRepaymentCount != value.pacts[acquisitionIndex].acquiredAfterRepaymentCount)
                    {
                        return "PactAcquisitionOfferRepaymentMismatch:" + acquisitionIndex;
                    }

                    // MainPoolChoice must come from a Rolled option and MainPoolAlways from the
                    // Always option.
                    if ((context.sourceType == "MainPoolChoice" &&
                            selectedOption.optionType != "Rolled") ||
                        (context.sourceType == "MainPoolAlways" &&
                            selectedOption.optionType != "Always"))
                    {
                        return "PactAcquisitionSourceOptionMismatch:" + acquisitionIndex;
                    }
                }
                else if (context.sourceType == "OtherPoolChoice" ||
                         context.sourceType == "TradeReward")
                {
                    // Pacts from another pool or a trade name their source through sourceId and
                    // have no offer event.
                    if (string.IsNullOrWhiteSpace(context.sourceId) || context.offerOrder != null)
                    {
                        return "InvalidExternalPactAcquisitionSource:" + acquisitionIndex;
                    }
                }
                else
                {
                    return "InvalidPactAcquisitionSourceType:" + acquisitionIndex;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks one option's offered bonuses. Each must be non-null, build a valid key and have a
        /// count of at least 1, and the keys must be unique and in strictly ascending ordinal
        /// order. Strict ascent alone would already rule out repeats; the set check lets a
        /// duplicate report its own reason first.
        /// </summary>
        private static string ValidateOfferedBonuses(
            IReadOnlyList<RunAnalyticsPactOfferedBonusV4> values,
            string path)
        {
            string previousKey = null;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsPactOfferedBonusV4 bonus = values[index];
                if (bonus == null)
                {
                    return "NullPactOfferedBonus:" + path + ":" + index;
                }

                string reason = TryCreateBonusKey(
                    bonus.bonusType,
                    bonus.rewardKind,
                    bonus.rewardId,
                    out string key);
                if (reason != null)
                {
                    return reason + ":" + path + ":" + index;
                }

                if (bonus.offeredCount < 1)
                {
                    return "InvalidPactOfferedBonusCount:" + path + ":" + index;
                }

                if (!keys.Add(key))
                {
                    return "DuplicatePactOfferedBonus:" + path + ":" + index;
                }

                if (index > 0 && string.CompareOrdinal(previousKey, key) >= 0)
                {
                    return "NonCanonicalPactOfferedBonusOrder:" + path + ":" + index;
                }

                previousKey = key;
            }

            return null;
        }

        /// <summary>
        /// Requires offeredBonuses to have passed ValidateOfferedBonuses, so building their keys
        /// cannot fail and Dictionary.Add never meets a duplicate. Equal counts, keys taken from
        /// the offered set and strictly ascending order together make the results a one-to-one
        /// match, in the same order, for the offered bonuses.
        /// </summary>
        private static string ValidateBonusGrantResults(
            IReadOnlyList<RunAnalyticsPactBonusGrantResultV4> values,
            IReadOnlyList<RunAnalyticsPactOfferedBonusV4> offeredBonuses,
            int eventIndex)
        {
            if (values.Count != offeredBonuses.Count)
            {
                return "PactBonusGrantResultCountMismatch:" + eventIndex;
            }

            var offeredByKey = new Dictionary<string, RunAnalyticsPactOfferedBonusV4>(StringComparer.Ordinal);
            foreach (RunAnalyticsPactOfferedBonusV4 bonus in offeredBonuses)
            {
                // The returned reason is ignored because these same inputs were validated earlier.
                TryCreateBonusKey(bonus.bonusType, bonus.rewardKind, bonus.rewardId, out string key);
                offeredByKey.Add(key, bonus);
            }

            string previousKey = null;
            for (int index = 0; index < values.Count; index++)
            {
                RunAnalyticsPactBonusGrantResultV4 result = values[index];
                if (result == null)
                {
                    return "NullPactBonusGrantResult:" + eventIndex + ":" + index;
                }

                string reason = TryCreateBonusKey(
                    result.bonusType,
                    result.rewardKind,
                    result.rewardId,
                    out string key);
                if (reason != null)
                {
                    return reason + ":" + eventIndex + ":" + index;
                }

                // The result must repeat the offered count of its matching bonus, and the granted
                // count may range from 0 up to that count, so an offer of 3 allows 0 to 3 granted.
                if (!offeredByKey.TryGetValue(key, out RunAnalyticsPactOfferedBonusV4 offered) ||
                    result.offeredCount != offered.offeredCount)
                {
                    return "PactBonusGrantDoesNotMatchOffer:" + eventIndex + ":" + index;
                }

                if (result.grantedCount < 0 || result.grantedCount > result.offeredCount)
                {
                    return "InvalidPactBonusGrantedCount:" + eventIndex + ":" + index;
                }

                if (index > 0 && string.CompareOrdinal(previousKey, key) >= 0)
                {
                    return "NonCanonicalPactBonusGrantOrder:" + eventIndex + ":" + index;
                }

                previousKey = key;
            }

            return null;
        }

        /// <summary>
        /// On success, returns null and sets the comparison key; on failure, returns a reason and
        /// leaves the key null.
        /// </summary>
        private static string TryCreateBonusKey(
            string bonusType,
            string rewardKind,
            string rewardId,
            out string key)
        {
            key = null;
            // Enum.TryParse also accepts numeric strings. IsDefined drops numbers with no named
            // member, and the round-trip comparison keeps only the exact, case-sensitive member
            // name, so a defined value written as "1" still fails.
            if (!Enum.TryParse(bonusType, false, out PactIgnoredBonusType parsedType) ||
                !Enum.IsDefined(typeof(PactIgnoredBonusType), parsedType) ||
                !string.Equals(parsedType.ToString(), bonusType, StringComparison.Ordinal))
            {
                return "InvalidPactBonusType";
            }

            if (rewardKind != "Item" &&
                rewardKind != "Tag")
            {
                return "InvalidPactBonusRewardKind";
            }

            if (string.IsNullOrWhiteSpace(rewardId))
            {
                return "InvalidPactBonusRewardId";
            }

            // The key is the enum's numeric value padded to two digits, then the kind, then the
            // id, separated by NUL characters; value 3, kind Tag and id x give 03, NUL, Tag, NUL,
            // x. The padding keeps ordinal order equal to numeric order for values 0 to 99, so
            // canonical order sorts by bonus type, then kind, then id.
            key = ((int)parsedType).ToString("D2", CultureInfo.InvariantCulture) +
                "\0" + rewardKind + "\0" + rewardId;
            return null;
        }
    }
}
