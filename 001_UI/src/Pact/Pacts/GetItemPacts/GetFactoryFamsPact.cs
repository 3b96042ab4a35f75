/*
 * Defines a pact that deposits four fixed stacks of summon items when it runs: Conveyor 100,
 * Conveyor2 50, Splitter 50 and Splitter2 50. Its description fills one placeholder per stack from
 * the same constants.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Items;
using Items.Inventory;
using Items.ValueCountSettings;
using Utility.Localization;
using System.Text;

namespace Pact.Pacts.GetItemPacts
{
    public class GetFactoryFamsPact : PactBase
    {
        const int CountConveyor = 100;
        const int CountConveyor2 = 50;
        const int CountSplitter = 50;
        const int CountSplitter2 = 50;
        
        /// <summary>
        /// This list is static and shared by all instances. Each execution deposits every entry.
        /// </summary>
        static readonly List<ItemCount> REWARD_ITEMS = new()
        {
            new("Summon-Conveyor", CountConveyor),
            new("Summon-Conveyor2", CountConveyor2),
            new("Summon-Splitter", CountSplitter),
            new("Summon-Splitter2", CountSplitter2)
        };
        
        /// <summary>
        /// The default property uses Satan as patron and Epic as rarity.
        /// </summary>
        public GetFactoryFamsPact() : this(new("GetFactoryFamsPact", 
            false, BaseSystem.Patron.Satan, "GetFactoryFamsPact", BaseSystem.Rarity.Epic))  
        { }
        
        public GetFactoryFamsPact(PactProperty property) : base(property)
        {
        }

        protected override string GenerateDescription()
        {
            // StringBuilder.Replace edits the buffer in place. "<count_conveyor>" does not match
            // "<count_conveyor2>" because of the closing ">", so the order of the replacements
            // does not matter.
            return new StringBuilder()
                .Append(LocalizedTextGetter.GetPactData("GetFactoryFamsPactD"))
                .Replace("<count_conveyor>", CountConveyor.ToString()) 
                .Replace("<count_conveyor2>", CountConveyor2.ToString())
                .Replace("<count_splitter>", CountSplitter.ToString())
                .Replace("<count_splitter2>", CountSplitter2.ToString()).ToString();
        }

        public override UniTask ExecuteEffect()
        {
            InventoryManager depositor = InventoryManager.playerInventory;
            foreach (var reward in REWARD_ITEMS)
            {
                // A depositor is fetched for each reward, and each stack is deposited separately.
                depositor.GetDepositor().Deposit(reward);
            }
            return UniTask.CompletedTask;
        }
    }
}
