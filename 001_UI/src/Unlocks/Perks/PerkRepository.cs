/*
 * Indexes a perk list, by default the PerkMaster catalogue, for lookup by ID and by patron.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace Unlocks.Perks
{
    public sealed class PerkRepository
    {
        readonly Dictionary<string, PerkProperty> _byId;
        readonly Dictionary<Patron, List<PerkProperty>> _byPatron;

        public PerkRepository() : this(PerkMaster.GetAll()) { }

        public PerkRepository(IReadOnlyList<PerkProperty> perks)
        {
            // ToDictionary throws on a duplicate PerkID, so IDs must be unique across the whole
            // list.
            _byId = perks.ToDictionary(perk => perk.PerkID);
            // Each patron's list is pre-sorted by cost, then ID. Lucifer's, for example, runs 50,
            // 200, 500, 600, 1000, then MaxOut2 at 133332.
            _byPatron = perks
                .GroupBy(perk => perk.Patron)
                .ToDictionary(group => group.Key,
                    group => group.OrderBy(perk => perk.RequiredCurrencyAmount).ThenBy(perk => perk.PerkID).ToList());
        }

        public IReadOnlyCollection<PerkProperty> GetAll()
            => _byId.Values.OrderBy(perk => perk.Patron).ThenBy(perk => perk.RequiredCurrencyAmount).ThenBy(perk => perk.PerkID).ToArray();

        public bool TryGet(string perkID, out PerkProperty perk) => _byId.TryGetValue(perkID, out perk);

        /// <summary>
        /// Returns the stored list itself, or an empty array for a patron with no perks.
        /// </summary>
        public IReadOnlyList<PerkProperty> GetByPatron(Patron patron)
            => _byPatron.TryGetValue(patron, out var perks) ? perks : Array.Empty<PerkProperty>();
    }
}
