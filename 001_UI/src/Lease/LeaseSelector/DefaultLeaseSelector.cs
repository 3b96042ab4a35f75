/*
 * Picks a uniformly random deck index from 0 to Count - 1. LeasePool calls it only when the deck
 * is non-empty.
 */
using System;
using System.Collections.Generic;

namespace Lease.LeaseSelector
{
    public class DefaultLeaseSelector : ILeaseSelector
    {
        public int SelectIndex(Random random, IReadOnlyList<LeaseBase> candidates)
        {
            return random.Next(candidates.Count);
        }
    }
}
