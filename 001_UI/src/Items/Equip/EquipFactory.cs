/*
 * Struct wrappers around two lookups: one maps an item type to an IEquip factory delegate, the
 * other maps a string tag to a SummonCatalystEquip.
 */
using System;
using System.Collections.Generic;
using Items.Equip.EditIfEquipsAdd.Equips;

namespace Items.Equip
{
    public struct EquipFactory
    {
        public Dictionary<Item.Type, Func<IEquip>> dict;
    }
    
    public struct TagToCatalystMap
    {
        public Dictionary<string, SummonCatalystEquip> dict;
    }
}
