/*
 * Picks the patron to use for a special mission: the requested one if its mission is unlocked,
 * otherwise the first in the list. For example, requesting a locked patron with [B, C] gives B. It
 * fails only when the list is null or empty.
 */
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace UI.OfficeUI
{
    public static class SpecialMissionPatronSelectionPolicy
    {
        public static bool TryResolve(
            Patron requestedPatron,
            IReadOnlyList<Patron> patronsWithUnlockedMissions,
            out Patron resolvedPatron)
        {
            if (patronsWithUnlockedMissions == null || patronsWithUnlockedMissions.Count == 0)
            {
                resolvedPatron = Patron.Undefined;
                return false;
            }

            resolvedPatron = patronsWithUnlockedMissions.Contains(requestedPatron)
                ? requestedPatron
                : patronsWithUnlockedMissions[0];
            return true;
        }
    }
}
