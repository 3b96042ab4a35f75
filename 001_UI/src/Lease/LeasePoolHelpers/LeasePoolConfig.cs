/*
 * Settings for a LeasePool. The pool reads only ChoiceCount, which sets its number of choice slots
 * and is 3 unless given.
 */
using BaseSystem;
using Items;
using Items.Inventory;
using Lease.Leases;

namespace Lease.LeasePoolHelpers
{
    public class LeasePoolConfig
    {
        public Patron[] Patrons { get; }
        public int ChoiceCount { get; }

        public LeasePoolConfig(Patron[] patrons, int choiceCount = 3)
        {
            Patrons = patrons;
            ChoiceCount = choiceCount;
        }
    }
}
