using BaseSystem;
using System.Linq;
using Utility.SaveData;

namespace Unlocks
{
    /// <summary>
    /// Reason: later systems depend on many patron groups. Granting every implemented contact
    /// patron from one initialization point prevents a new definition from being omitted later.
    /// </summary>
    public static class PatronUnlockManager
    {
        /// <summary>
        /// Overwrites the unlocked set with every implemented contact patron, so adding a patron
        /// definition needs no change here.
        /// </summary>
        public static void UnlockAllImplementedPatrons()
        {
            ZalraliaSaveDataAccessor.SetUnlockedPatrons(Patrons.IMPLEMENTED_CONTACT_PATRONS);
        }
    }
}
