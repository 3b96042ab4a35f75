/*
 * Shows the sprite of the item most recently added to an inventory in an ItemPreviewMono, and
 * clears it to the "None" sprite when a changed cell drops to zero. The constructor sets the
 * "None" sprite and hides the preview. SetInventory subscribes to the inventory's cell changes and
 * shows the preview, and Dispose ends every subscription and hides it again. Sprites come through
 * a static cache that all instances share.
 */
using System.Collections.Generic;
using Items;
using Items.Inventory;
using R3;
using UnityEngine;

namespace Fams
{
    public class CarryingItemPreview : System.IDisposable
    {
        public CarryingItemPreview(ItemPreviewMono previewMono)
        {
            _previewMono = previewMono;
            RefreshCarryingSprite("None", false);
            _previewMono.Enable(false);
        }

        public void SetInventory(InventoryManager inventoryManager, bool isAnimate)
        {
            var db = inventoryManager.GetDB();
            // Each call adds another subscription to _subscriptions, and Dispose releases them all
            // together.
            ObserveRefresh(db, isAnimate);
            _previewMono.Enable(true);
        }

        public void Enable(bool isEnable)
        {
            if (_previewMono)
            {
                _previewMono.Enable(isEnable);
            }
        }

        #region 購読処理

        /// <summary>
        /// インベントリの差分購読
        /// </summary>
        private void ObserveRefresh(InventoryDB inventoryDB, bool isAnimate)
        {
            // ChunkFrame(1) gathers the cell changes raised during one frame into a single batch,
            // and only the first change in that batch is examined.
            inventoryDB.OnCellChanged
                .ChunkFrame(1)
                .Subscribe(batch =>
                {
                    var change = batch[0];
                    var now = change.NewCount;

                    // A count that rises to a positive value, for example 2 to 3, shows that item
                    // and may animate. A fall that stays positive, such as 3 to 2, changes
                    // nothing.
                    if (change.OldCount < now && now > 0)
                    {
                        RefreshCarryingSprite(change.NewItemID, isAnimate);
                    }

                    // When the count reaches zero or less, for example 1 to 0, the preview goes
                    // back to the "None" sprite without animation.
                    if (now <= 0)
                    {
                        RefreshCarryingSprite("None", false);
                        return;
                    }
                }).AddTo(_subscriptions);
        }

        #endregion

        private void RefreshCarryingSprite(string itemID, bool isAnimate)
        {
            var sprite = GetCachedSprite(itemID);
            // Does nothing when the preview object tests false, so a late call after it is gone
            // has no effect.
            if (!_previewMono)
            {
                return;
            }
            // The sprite is swapped only when it differs, but Animate still runs when isAnimate is
            // set, even if the same item was added again.
            if (_previewMono.GetPreviewSprite() != sprite)
            {
                _previewMono.SetSprite(sprite);
            }
            if (isAnimate)
            {
                _previewMono.Animate();
            }
        }

        private Sprite GetCachedSprite(string itemID)
        {
            // A stored result is returned as is, whatever GetSprite gave for that ID, including
            // for "None". ItemParamGetter is therefore asked once per item ID.
            if (SPRITE_CACHE.TryGetValue(itemID, out var sprite))
            {
                return sprite;
            }
            sprite = ItemParamGetter.GetSprite(itemID);
            SPRITE_CACHE[itemID] = sprite;
            return sprite;
        }

        private readonly ItemPreviewMono _previewMono;
        
        #region IDisposable Support
        
        public void Dispose()
        {
            _subscriptions.Dispose();
            Enable(false);
        }

        #endregion
        
        #region Cache
        
        /// <summary>
        /// This is static, so cached sprites are shared by all previews and stay after an instance
        /// is disposed.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SPRITE_CACHE = new Dictionary<string, Sprite>();

        #endregion

        #region Subscriptions

        /// <summary>
        /// Holds every subscription made through SetInventory so that Dispose can end them all at
        /// once.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        #endregion
    }
}
