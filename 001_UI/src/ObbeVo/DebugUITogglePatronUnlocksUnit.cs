/*
 * Debug unit that switches patron unlocks between two states. If every implemented contact patron
 * included in this build is already unlocked, it resets the unlocked list to a copy of the initial
 * contact patrons and sets the patrons to three fixed ones. Otherwise it asks PatronUnlockManager
 * to unlock all implemented patrons. The result message reports the unlocked count before and
 * after.
 */
using System.Linq;
using BaseSystem;
using Unlocks;
using Utility.SaveData;

namespace ObbeVo
{
    // 全実装済みPatronの解放状態を切り替えるDebugボタン。
    public sealed class DebugUITogglePatronUnlocksUnit : DebugUISyncExecutionUnit
    {
        public override string ButtonText => "Toggle Patron Unlocks";

        protected override DebugUIExecutionResult Execute()
        {
            var unlockedPatrons = ZalraliaSaveDataAccessor.GetUnlockedPatrons();
            if (IsAllImplementedPatronsUnlocked(unlockedPatrons))
            {
                ZalraliaSaveDataAccessor.SetUnlockedPatrons(
                    (Patron[])Patrons.INITIAL_CONTACT_PATRONS.Clone());
                ZalraliaSaveDataAccessor.SetPatrons(new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan });

                var initialUnlockedPatrons = ZalraliaSaveDataAccessor.GetUnlockedPatrons();
                return new DebugUIExecutionResult(
                    "UnlockedPatrons:"
                    + unlockedPatrons.Length
                    + " to initial "
                    + initialUnlockedPatrons.Length);
            }

            PatronUnlockManager.UnlockAllImplementedPatrons();
            var allUnlockedPatrons = ZalraliaSaveDataAccessor.GetUnlockedPatrons();
            return new DebugUIExecutionResult(
                "UnlockedPatrons:"
                + unlockedPatrons.Length
                + " to "
                + allUnlockedPatrons.Length);
        }

        /// <summary>
        /// A null list counts as empty. Patrons that BuildContentPolicy excludes are ignored, so
        /// with nothing unlocked this is true only when no implemented patron is included.
        /// </summary>
        private static bool IsAllImplementedPatronsUnlocked(Patron[] unlockedPatrons)
        {
            var unlocked = new System.Collections.Generic.HashSet<Patron>(
                unlockedPatrons ?? System.Array.Empty<Patron>());

            return Patrons.IMPLEMENTED_CONTACT_PATRONS
                .Where(contact => BuildContentPolicy.IsPatronIncluded(contact))
                .All(unlocked.Contains);
        }
    }
}
