/*
 * Builds the full catalogue of lease instances once, in the constructor, and hands out the subset
 * whose patron is in a given list. The list CreateInstances returns is new, but it holds the same
 * lease objects on every call. So IsUsed set through one pool carries over to another pool built
 * from a later call.
 */
using System.Collections.Generic;
using System.Linq;
using Buff.BuffManagerHelpers;
using Items;
using Items.Delivery;
using Items.Inventory;
using Items.ValueCountSettings;
using Lease.Leases;

namespace Lease.LeasePoolHelpers
{
    public class LeaseInstanceCreator
    {
        public LeaseInstanceCreator(
            InventoryDB playerInventory,
            BuffTagsRecorder buffRecorder,
            ResourceTagsRecorder resourceRecorder)
        {
            // Worker grants 20 of item "Summon-Worker" into the player inventory, Conveyor grants
            // 50 of "Summon-Conveyor", and FreeLand grants one "FreeLand" tag through the buff
            // recorder.
            _leases = new List<LeaseBase>
            {
                LeaseItem(LeaseIDs.Worker, playerInventory, new ItemCount("Summon-Worker", 20)),
                LeaseItem(LeaseIDs.Conveyor, playerInventory, new ItemCount("Summon-Conveyor", 50)),
                LeaseBuff("FreeLand", buffRecorder, new TagCount("FreeLand", 1)),
            };
        }

        public List<LeaseBase> CreateInstances(BaseSystem.Patron[] patrons)
        {
            // Every lease built here has Patron.Gehenna. The result therefore holds all three
            // leases when patrons contains Gehenna and is empty otherwise.
            return _leases.Where(l => patrons.Contains(l.GetPatron())).ToList();
        }

        private static LeaseBase LeaseItem(string leaseID, InventoryDB recorder, ItemCount itemCount)
            => new Leases.ItemCountLease(new LeaseProperty(leaseID, BaseSystem.Patron.Gehenna), recorder, itemCount);

        private static LeaseBase LeaseBuff(string leaseID, BuffTagsRecorder recorder, TagCount tagCount)
            => new Leases.TagCountLease(new LeaseProperty(leaseID, BaseSystem.Patron.Gehenna), recorder, tagCount);

        private static LeaseBase LeaseResource(string leaseID, ResourceTagsRecorder recorder, TagCount tagCount)
            => new Leases.TagCountLease(new LeaseProperty(leaseID, BaseSystem.Patron.Gehenna), recorder, tagCount);

        private readonly List<LeaseBase> _leases;

    }
}
