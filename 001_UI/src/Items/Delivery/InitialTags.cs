/*
 * Builds the tag counts a run starts with: a "Roller" count chosen by difficulty, plus
 * perk-granted tags, with counts added together when a tag appears twice.
 */
using System.Collections.Generic;
using Map.MapObjects.Mono;
using Items;
using Items.Tag;
using UnityEngine;
using Utility;
using Utility.SaveData;
using Map.MapObjects.PureClass;
using Tax;

namespace Items.Delivery
{
    public class InitialTags
    {
        private readonly Dictionary<string, int> _tagDict;

        public InitialTags()
        {
            _tagDict = new Dictionary<string, int>();
            var difficulty = GameState.StaticStateHolders.CurrentDifficulty.Get;
            // Depends on the Difficulty enum order. Below NewCustomer the count stays 15; from
            // NewCustomer up to BusinessPartner it is 10; from BusinessPartner upward it is 5.
            int rollerCount = 15;
            if (difficulty >= GameState.Difficulty.NewCustomer) rollerCount = 10;
            if (difficulty >= GameState.Difficulty.BusinessPartner) rollerCount = 5;
            _tagDict.TryAdd("Roller", rollerCount);
            foreach (var (tag, count) in Unlocks.Perks.PerkEffectService.GetInitialTags())
            {
                // A repeated tag adds to the existing count; for example, a perk giving Roller 3
                // at the easiest difficulty gives 18.
                if (!_tagDict.TryAdd(tag, count))
                {
                    _tagDict[tag] += count;
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, so changes made by the caller change this object's
        /// contents.
        /// </summary>
        public Dictionary<string, int> GetDict()
        {
            return _tagDict;
        }
    }
}
