/*
 * Decides which one-time office entry-mode unlock notice, if any, is due, and turns it into
 * display text. TryGetPending bails out when the notice state is not configured; otherwise it
 * passes the live perk lookup, the shown-flag lookup and the build's content flags to TrySelect.
 * TrySelect walks a fixed candidate array in order and returns the first entry that is included,
 * unlocked and not yet shown. BuildContent then resolves that notice's header, body and button
 * keys through a caller-supplied message lookup.
 */
using System;
using BaseSystem;
using Unlocks.Perks;

namespace UI.OfficeUI
{
    internal static class OfficeEntryModeUnlockNoticePolicy
    {
        /// <summary>
        /// Token in body text that is replaced only when the notice carries a difficulty value;
        /// header and button text are never substituted.
        /// </summary>
        internal const string DifficultyNamePlaceholder = "<difficulty_name>";

        /// <summary>
        /// Order is significant because TrySelect returns the first match: when both are pending,
        /// the SpecialMission entry is returned before the Inferno1 entry.
        /// </summary>
        private static readonly OfficeEntryModeUnlockNotice[] Candidates =
        {
            new(
                "OfficeEntryModeUnlock:SpecialMission",
                "ProceedRepayment1",
                "OfficeEntryModeUnlockSpecialMissionHeader",
                "OfficeEntryModeUnlockSpecialMissionBody",
                "OfficeEntryModeUnlockSpecialMissionButton",
                OfficeEntryModeUnlockDestination.SpecialMissionLucifer,
                null),
            new(
                "OfficeEntryModeUnlock:Inferno1",
                "ProceedRepayment3",
                "OfficeEntryModeUnlockInferno1Header",
                "OfficeEntryModeUnlockInferno1Body",
                "OfficeEntryModeUnlockInferno1Button",
                OfficeEntryModeUnlockDestination.FactoryDevelopment,
                GameState.Difficulty.Inferno1)
        };

        internal static bool TryGetPending(out OfficeEntryModeUnlockNotice notice)
        {
            // Without configured notice state no lookup is attempted, and the caller gets false
            // with a default notice.
            if (!Unlocks.OfficeEntryModeUnlockNoticeState.IsConfigured)
            {
                notice = default;
                return false;
            }

            // The special mission is always treated as included, while Inferno1 counts only when
            // the build content includes that difficulty.
            return TrySelect(
                PerkEffectService.IsPerkUnlocked,
                Unlocks.OfficeEntryModeUnlockNoticeState.HasShown,
                true,
                BuildContentPolicy.IsDifficultyIncluded(GameState.Difficulty.Inferno1),
                out notice);
        }

        /// <summary>
        /// Taking the lookups as delegates lets selection run against any perk and shown-flag
        /// source; null delegates throw before any candidate is examined.
        /// </summary>
        internal static bool TrySelect(
            Func<string, bool> isPerkUnlocked,
            Func<string, bool> hasShown,
            bool includesSpecialMission,
            bool includesInferno1,
            out OfficeEntryModeUnlockNotice notice)
        {
            if (isPerkUnlocked == null)
            {
                throw new ArgumentNullException(nameof(isPerkUnlocked));
            }

            if (hasShown == null)
            {
                throw new ArgumentNullException(nameof(hasShown));
            }

            foreach (var candidate in Candidates)
            {
                // Candidates whose destination this build excludes are skipped entirely, whatever
                // their unlock state.
                if (!IsIncluded(candidate, includesSpecialMission, includesInferno1))
                {
                    continue;
                }

                // A candidate needs its perk unlocked and its ID not yet shown; e.g. if
                // SpecialMission's perk is unlocked but already shown, Inferno1 is checked next.
                if (!isPerkUnlocked(candidate.PerkID) || hasShown(candidate.ID))
                {
                    continue;
                }

                notice = candidate;
                return true;
            }

            // No candidate qualified, including the case where every candidate has been shown.
            notice = default;
            return false;
        }

        internal static OfficeEntryModeUnlockNoticeContent BuildContent(
            OfficeEntryModeUnlockNotice notice,
            Func<string, string> getMessage,
            Func<GameState.Difficulty, string> getDifficultyName)
        {
            if (getMessage == null)
            {
                throw new ArgumentNullException(nameof(getMessage));
            }

            if (getDifficultyName == null)
            {
                throw new ArgumentNullException(nameof(getDifficultyName));
            }

            // The body is fetched on its own so the difficulty placeholder can be replaced before
            // the content is assembled.
            var body = getMessage(notice.BodyKey);
            if (notice.DifficultyName.HasValue)
            {
                body = body.Replace(
                    DifficultyNamePlaceholder,
                    getDifficultyName(notice.DifficultyName.Value));
            }

            return new OfficeEntryModeUnlockNoticeContent(
                getMessage(notice.HeaderKey),
                body,
                getMessage(notice.ButtonKey));
        }

        private static bool IsIncluded(
            OfficeEntryModeUnlockNotice notice,
            bool includesSpecialMission,
            bool includesInferno1)
        {
            // A destination not listed here is treated as excluded, so its notice can never be
            // selected.
            return notice.Destination switch
            {
                OfficeEntryModeUnlockDestination.SpecialMissionLucifer => includesSpecialMission,
                OfficeEntryModeUnlockDestination.FactoryDevelopment => includesInferno1,
                _ => false
            };
        }
    }
}
