/*
 * Shows item tag info for a fam object. It first closes any open info views. Then, when the
 * object's ongoing craft recipe yields an ItemCount, it adds the view list for that item's ID in
 * runtime context.
 */
using Items;
using Items.Craft;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass;
using UnityEngine;
using UnityEngine.Serialization;

namespace UI.Information.FamInfo
{
    public class FamInfo : MonoBehaviour
    {
        private Recipe _recipe;
        [FormerlySerializedAs("_tagInfoManager")]
        [SerializeField] private ItemOwnTagViewCreator _itemOwnTagViewCreator;

        public void SetFam(FamObject famObject)
        {
            _itemOwnTagViewCreator.CloseInfoViews();

            if (famObject is ICraftAble craftAble)
                _recipe = craftAble.OnGoingRecipe;

            if (_recipe != null)
            {
                if (_recipe.Result is not ItemCount itemCount)
                    return;

                _itemOwnTagViewCreator.AddItemList(itemCount.ItemID, InfoDisplayContext.Runtime);
            }
        }
    }
}
