/*
 * Static helpers that read item data by ID string, delegating to ItemDB and returning null or
 * Type.None when the item is unknown or the catalogue is not loaded yet. ItemID keys are cached
 * per string, and the cache is filled in bulk from ItemDB once IDs exist. Large sprites load from
 * Addressables at searchID plus "_large", with fallback to the item's own sprite. Summon catalysts
 * use their fam face icon instead, which is why release skips them.
 */
using System.Collections.Generic;
using Items.ValueCountSettings;
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
using AddressableSystems;
using Utility.Localization;

namespace Items
{
    /// <summary>
    /// アイテム定数を動的に取得するメソッドを定義
    /// </summary>
    public static class ItemParamGetter
    {
        private static readonly Dictionary<string, ItemID> ITEM_ID_KEY_CACHE = new Dictionary<string, ItemID>();
        private static bool _isItemIDKeyCacheInitialized;

        /// <summary>
        /// Reads ItemDB.GetAll().Count when the class is first used; if a NullReferenceException
        /// arises, it logs the index reached and rethrows.
        /// </summary>
        static ItemParamGetter()
        {
            int i=0;
            try
            {
                for ( i = 0; i < ItemDB.GetAll().Count; i++)
                {
                }
            }
            catch (System.NullReferenceException)
            {
                Debug.Log("itemDataBaseの" + i + "個目のアイテムがNull");
                throw;
            }
        }


        /// <summary>
        /// Returns one shared ItemID per string. Unknown strings are created and cached too, so the
        /// cache keeps every ID ever asked for.
        /// </summary>
        public static ItemID GetItemIDKey(string itemID)
        {
            EnsureItemIDKeyCache();
            if (ITEM_ID_KEY_CACHE.TryGetValue(itemID, out var itemIdKey))
            {
                return itemIdKey;
            }

            return CacheItemIDKey(itemID);
        }

        private static void EnsureItemIDKeyCache()
        {
            if (_isItemIDKeyCacheInitialized)
            {
                return;
            }

            CacheItemIDKey(ItemIDs.None);
            foreach (var itemID in ItemDB.GetAllID())
            {
                CacheItemIDKey(itemID);
            }

            // The flag stays false while ItemDB has no IDs, so calls made before loading retry the
            // bulk fill until the catalogue exists.
            _isItemIDKeyCacheInitialized = ItemDB.GetAllID().Count > 0;
        }

        private static ItemID CacheItemIDKey(string itemID)
        {
            if (ITEM_ID_KEY_CACHE.TryGetValue(itemID, out var itemIdKey))
            {
                return itemIdKey;
            }

            var newKey = new ItemID(itemID);
            ITEM_ID_KEY_CACHE[itemID] = newKey;
            return newKey;
        }

        /// <summary>
        /// Null when the ID is unknown or ItemDB is not initialized.
        /// </summary>
        public static Sprite? GetSprite(string searchID)
        {
            Item? item = ItemDB.GetItemByID(searchID);
            if (item == null)
            {
                return null;
            }
            return item.GetSprite();
        }

        public static bool HasItem(string searchID)
        {
            // Null or empty IDs are rejected before the lookup.
            return !string.IsNullOrEmpty(searchID) && ItemDB.GetItemByID(searchID) != null;
        }

        public static string GetLargeSpriteAddress(string searchID)
        {
            return searchID + "_large";
        }

        /// <summary>
        /// Fallbacks in order: an unknown item gives null, and a summon catalyst gives its face
        /// icon or else the item sprite. A missing large asset or any load error gives the item
        /// sprite. Cancellation is rethrown, and a sprite loaded after cancellation, or a null load
        /// result, is released first. A returned large sprite stays loaded until ReleaseLargeSprite
        /// is called.
        /// </summary>
        public static async UniTask<Sprite?> LoadLargeSpriteAsync(string searchID, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            Item? item = ItemDB.GetItemByID(searchID);
            if (item == null)
            {
                return null;
            }

            if (TryGetSummonCatalystSprite(searchID, out var catalystSprite))
            {
                return catalystSprite != null ? catalystSprite : item.GetSprite();
            }

            var address = GetLargeSpriteAddress(searchID);
            var hasAsset = await AddressablesLoader.HasAssetAsync<Sprite>(address, ct);
            if (!hasAsset)
            {
                return item.GetSprite();
            }

            try
            {
                var sprite = await AddressablesLoader.LoadAssetAsync<Sprite>(address);
                if (ct.IsCancellationRequested)
                {
                    AddressablesLoader.Release(address);
                    ct.ThrowIfCancellationRequested();
                }

                if (sprite != null)
                {
                    return sprite;
                }

                AddressablesLoader.Release(address);
                return item.GetSprite();
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception)
            {
                return item.GetSprite();
            }
        }

        /// <summary>
        /// Skips unknown IDs and catalysts, whose sprites never come from the large-sprite address.
        /// </summary>
        public static void ReleaseLargeSprite(string searchID)
        {
            if (!HasItem(searchID) || IsSummonCatalyst(searchID))
            {
                return;
            }

            AddressablesLoader.Release(GetLargeSpriteAddress(searchID));
        }

        /// <summary>
        /// Returns true for every catalyst ID, even when GetFaceIcon throws; sprite then stays null
        /// and the caller falls back to the item sprite.
        /// </summary>
        private static bool TryGetSummonCatalystSprite(string searchID, out Sprite? sprite)
        {
            sprite = null;
            if (!Fams.FamTypes.CATALYST_FAM.TryGetValue(searchID, out var famType))
            {
                return false;
            }

            try
            {
                sprite = Fams.FamTypes.GetFaceIcon(famType);
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[ItemParamGetter] Failed to get summon catalyst face icon: {searchID}. Fallback to item sprite. {exception.Message}");
            }

            return true;
        }

        private static bool IsSummonCatalyst(string searchID)
        {
            return Fams.FamTypes.CATALYST_FAM.ContainsKey(searchID);
        }

        /// <summary>
        /// Unknown IDs give Type.None, not Type.Undefined.
        /// </summary>
        public static Item.Type GetType(string searchID)
        {
            Item? item = ItemDB.GetItemByID(searchID);
            if (item == null)
            {
                return Item.Type.None;
            }
            return item.GetItemType();
        }

        public static List<(string, int)>? GetTags(string searchID)
        {
            return GetTags(searchID, ItemTagValueMode.Runtime);
        }

        /// <summary>
        /// Null when the item is unknown; otherwise the three slots from Item.GetItemTagsWithCount
        /// in the chosen mode.
        /// </summary>
        public static List<(string, int)>? GetTags(string searchID, ItemTagValueMode valueMode)
        {
            Item? item = ItemDB.GetItemByID(searchID);
            if (item == null)
            {
                return null;
            }

            return item.GetItemTagsWithCount(valueMode);
        }



        /// <summary>
        /// Goes straight to localization without checking that the item exists in ItemDB.
        /// </summary>
        public static string GetName(string searchID)
        {
            return LocalizedTextGetter.GetItemData(searchID);
        }
    }
}
