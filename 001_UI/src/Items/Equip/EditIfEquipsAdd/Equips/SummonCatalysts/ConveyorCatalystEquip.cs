/*
 * Declares a conveyor catalyst equip with no logic of its own: the drag placement comes from
 * ConveyorRootCatalystEquip, and the constructor only forwards the inventory, fam type, grid and
 * UI managers.
 */
using Fams.EditIfFamAdd;
using Items.Inventory;
using Map;
using UI.SelectableWindow.Managers;
namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    public class ConveyorCatalystEquip : ConveyorRootCatalystEquip
    {
        public ConveyorCatalystEquip(InventoryManager playerInventory, FamType famType,
            GridManager gridManager, UI.SelectableWindow.Managers.InventoryUIManager uiManager)
            : base(playerInventory, famType, gridManager, uiManager)
        {
        }
    }
}
