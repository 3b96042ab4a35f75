/*
 * Shows the item a harvestable would yield in a preview widget. It picks an item ID from the drop
 * tables, sets the widget's sprite from ItemParamGetter, and starts or ends the widget's
 * animation; when the widget is null, these calls do nothing.
 */
using Items;
using UnityEngine;

namespace Harvestable
{
    public class HarvestPreviewHandler
    {
        private readonly ItemPreviewMono _itemPreviewMono;
        private string _cachedID;

        public HarvestPreviewHandler(ItemPreviewMono itemPreviewMono)
        {
            _itemPreviewMono = itemPreviewMono;
        }

        public void ShowPreview(HarvestableManagerHelper.HarvestableParameters p)
        {
            string id = p.CommonDropTable.GetItemID;
            // Falls back to the rare table when the common table has no item. Rocks from
            // CreateRock, for example, hold "None" as their common drop.
            if (id is null or "None")
            {
                id = p.RareDropTable.GetItemID;
            }
            if (_cachedID != id)
            {
                Sprite icon = ItemParamGetter.GetSprite(id);
                _itemPreviewMono?.SetSprite(icon);
            }
            _itemPreviewMono?.Animate();
        }

        public void HidePreview()
        {
            _itemPreviewMono?.EndAnimate();
        }
    }
}
