/*
 * Defines a pact that deposits one item whose count grows with game progress: the current progress
 * plus an initial offset. The description shows the count through a runtime placeholder and a
 * footer that shows the offset. The count is computed again when the effect runs.
 */
using Cysharp.Threading.Tasks;
using Items;
using Items.Inventory;
using System.Text;
using Utility.Localization;

namespace Pact.Pacts.GetItemPacts
{
    public class GetItemPact : PactBase
    {
        readonly string _itemID;
        /// <summary>
        /// The amount added on top of progress. It defaults to 1, so at progress 0 the pact grants
        /// 1 item.
        /// </summary>
        readonly int _initialOffset;

        readonly StringBuilder _descBuilder = new();

        public GetItemPact(PactProperty property, string itemID, int initialOffset = 1) : base(property)
        {
            _itemID = itemID;
            _initialOffset = initialOffset;
        }

        protected override string GenerateDescription()
        {
            // The builder is a reused field and must be cleared before each build.
            _descBuilder.Clear();
            

            // The footer shows the offset, so the player can see the part of the count that does
            // not depend on progress.
            var footerDesc = LocalizedTextGetter.GetPactData("GetItemDescFooter")
                .Replace("<initial_offset>", _initialOffset.ToString());
            return _descBuilder.Append(LocalizedTextGetter.GetPactData("Get"))
                .Append(" : \n")
                .Append(LocalizedTextGetter.GetItemData(_itemID))
                .Append(" x ")
                .Append(GetRuntimeDescriptionValue(
                    "<item_count>",
                    () => GetItemCount(_initialOffset).ToString()))
                .Append(" \n")
                .Append(footerDesc)
                .Append(" \n").ToString();
        }

        private int GetItemCount(int initialOffset)
        {
            // For example, progress 3 with offset 1 gives 4 items.
            return GameState.GameStateManager.Instance.GetCurrentProgress() + initialOffset;
        }
        
        public override UniTask ExecuteEffect()
        {
            InventoryManager depositor = InventoryManager.playerInventory;
            // The count is read again here. If progress changed after the description was shown,
            // the grant follows the new value.
            var count = GetItemCount(_initialOffset);
            depositor.GetDepositor().Deposit(_itemID, count);
            return UniTask.CompletedTask;
        }
    }
}
