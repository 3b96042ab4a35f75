/*
 * Defines an item pact that deposits 50 "Summon-Worker" items into the player inventory each time
 * it runs. Its description lists the localized "Get" label, the item name and the count.
 */
using System.Globalization;
using Cysharp.Threading.Tasks;
using Items;
using Items.Inventory;
using Items.ValueCountSettings;
using Utility.Localization;
using System.Text;

namespace Pact.Pacts.GetItemPacts
{
    public class AllGoblinPact : PactBase
    {
        /// <summary>
        /// The default property uses Lucifer as patron and Rare as rarity.
        /// </summary>
        public AllGoblinPact() : this(new("AllGoblin", 
            false, BaseSystem.Patron.Lucifer, "AllGoblin", BaseSystem.Rarity.Rare))  
        { }

        /// <summary>
        /// The same ItemCount instance is used for both the description and the deposit, so the two
        /// always show the same count.
        /// </summary>
        readonly ItemCount _reward = new("Summon-Worker", 50);
        readonly StringBuilder _descBuilder = new();
        
        public AllGoblinPact(PactProperty property) : base(property)
        {
        }

        
        
        protected override string GenerateDescription()
        {
            // The builder is a field, so it must be cleared or the text would grow with each call.
            _descBuilder.Clear();
            return _descBuilder.Append(LocalizedTextGetter.GetPactData("Get"))
                .Append(" : \n")
                .Append(LocalizedTextGetter.GetItemData(_reward.ItemID))
                .Append(" x ")
                .Append(_reward.Count.ToString(NumberFormatInfo.InvariantInfo)).ToString();
        }

        public override UniTask ExecuteEffect()
        {
            // The deposit goes through the inventory's depositor, not directly into the inventory.
            InventoryManager.playerInventory.GetDepositor().Deposit(_reward);
            return UniTask.CompletedTask;
        }
    }
}
