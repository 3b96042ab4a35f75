/*
 * Holds the two callbacks that check and record whether a notice ID has been shown. Until
 * Configure runs, HasShown reports false, and TryMarkShown records nothing and returns false.
 * Configure rejects null callbacks and can be called again to replace them.
 */
using System;

namespace Unlocks
{
    internal static class OfficeEntryModeUnlockNoticeState
    {
        private static Func<string, bool> _hasShown;
        private static Action<string> _markShown;

        internal static bool IsConfigured => _hasShown != null && _markShown != null;

        internal static void Configure(Func<string, bool> hasShown, Action<string> markShown)
        {
            _hasShown = hasShown ?? throw new ArgumentNullException(nameof(hasShown));
            _markShown = markShown ?? throw new ArgumentNullException(nameof(markShown));
        }

        internal static bool HasShown(string noticeID)
        {
            return IsConfigured && _hasShown.Invoke(noticeID);
        }

        internal static bool TryMarkShown(string noticeID)
        {
            if (!IsConfigured)
            {
                return false;
            }

            _markShown.Invoke(noticeID);
            return true;
        }
    }
}
