/*
 * Declares a conveyor catalyst equip that reuses the drag placement of ConveyorRootCatalystEquip
 * unchanged, passing its inventory, fam type, grid and UI managers to that base.
 */
using Fams.EditIfFamAdd;
using Items.Inventory;
using Map;
using UI.SelectableWindow.Managers;
namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    public class Conveyor2CatalystEquip : ConveyorRootCatalystEquip
    {
        public Conveyor2CatalystEquip(InventoryManager playerInventory, FamType famType,
            GridManager gridManager, InventoryUIManager uiManager)
            : base(playerInventory, famType, gridManager, uiManager)
        {
        }
    }
}
