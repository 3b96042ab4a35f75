using Fams.EditIfFamAdd;
using Items.Inventory;
using Map;
using UI.SelectableWindow.Managers;
namespace Items.Equip.EditIfEquipsAdd.Equips.SummonCatalysts
{
    /// <summary>
    /// Adds nothing of its own; all placement behaviour is inherited from
    /// SingleSummonFamCatalystEquip.
    /// </summary>
    public class SmelterCatalystEquip : SingleSummonFamCatalystEquip
    {
        public SmelterCatalystEquip(InventoryManager playerInventory, FamType famType,
            GridManager gridManager, InventoryUIManager uiManager)
            : base(playerInventory, famType, gridManager, uiManager)
        {
        }
    }
}
