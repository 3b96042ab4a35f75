/*
 * Holds the current recipe's inventories: one result inventory plus one demand inventory per
 * non-catalyst item ingredient. CreateState builds a set for a recipe without touching the current
 * one. CarryOverCommonItems lets the old demand inventories pass items to the new ones, and
 * ApplyState swaps the set in and hands the demand list to CraftIngredientsManager. Catalysts and
 * tag ingredients get no inventory here, because the ingredients manager takes them from the
 * player inventory and the tag recorders.
 */
using System.Collections.Generic;
using Items.Craft;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;

namespace Map.MapObjects.PureClass.FamObjects.CrafterHelpers
{
    public class CraftInventoryManager
    {
        readonly CraftIngredientsManager _ingredientsManager;

        public List<DemandItemInventory> DemandInvList { get; private set; }
        public CraftResultInventory ResultInv { get; private set; }

        public CraftInventoryManager(CraftIngredientsManager ingredientsManager)
        {
            _ingredientsManager = ingredientsManager;
        }

        public State CreateState(Recipe recipe)
        {
            var resultInv = new CraftResultInventory(recipe.Result);
            var demandInvList = new List<DemandItemInventory>();

            // Tag ingredients and summon catalysts are skipped, so the demand list can be shorter
            // than Ingredients or empty.
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                if (recipe.Ingredients[i] is ItemCount demand &&
                    Items.ItemParamGetter.GetType(demand.ItemID) !=
                    Items.Item.Type.SummonCatalyst)
                {
                    var newDemandInventory = new DemandItemInventory(demand);
                    demandInvList.Add(newDemandInventory);
                }
            }

            return new State(resultInv, demandInvList);
        }

        /// <summary>
        /// A null state clears both properties, while the ingredients manager still receives an
        /// empty list so its item stage has nothing to iterate.
        /// </summary>
        public void ApplyState(State state)
        {
            ResultInv = state?.ResultInv;
            DemandInvList = state?.DemandInvList;
            _ingredientsManager.SetDemandItemInventories(DemandInvList ?? new List<DemandItemInventory>());
        }

        /// <summary>
        /// Every old inventory is offered to every new one, so 2 old and 3 new inventories make 6
        /// MoveRecipeCarryoverTo calls. With no current list there is nothing to carry over.
        /// </summary>
        internal void CarryOverCommonItems(State nextState)
        {
            if (DemandInvList == null)
            {
                return;
            }

            foreach (var oldInventory in DemandInvList)
            {
                foreach (var nextInventory in nextState.DemandInvList)
                {
                    oldInventory.MoveRecipeCarryoverTo(nextInventory);
                }
            }
        }

        public void Clear()
        {
            ApplyState(null);
        }

        public sealed class State
        {
            public State(CraftResultInventory resultInv, List<DemandItemInventory> demandInvList)
            {
                ResultInv = resultInv;
                DemandInvList = demandInvList;
            }

            public CraftResultInventory ResultInv { get; }
            public List<DemandItemInventory> DemandInvList { get; }
        }
    }
}
