/*
 * Loads the ItemTag assets from the Addressables group "Tag" and indexes them by tag ID, keeping a
 * list and an ID set alongside the dictionary. GetTagByID returns null until InitializeAsync has
 * finished.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;

namespace Items.Tag
{
    public static class TagDB
    {

        public static List<ItemTag> GetAll()
            => LISTS;

        public static HashSet<string> GetAllID()
            => ALL_ID;

        private static readonly List<ItemTag> LISTS = new List<ItemTag>();
        private static readonly HashSet<string> ALL_ID = new HashSet<string>();
        private static Dictionary<string, ItemTag> _scriptableDictionary = null;
        private static bool _isInitialized = false;

        public static ItemTag GetTagByID(string tagID)
        {
            if(!_isInitialized)
            {
                return null;
            }

            return _scriptableDictionary?.GetValueOrDefault(tagID);
        }

        public static async UniTask InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // A non-null dictionary means loading has already begun, so repeat calls return
            // without loading again.
            if (_scriptableDictionary != null)
            {
                return;
            }

            _scriptableDictionary = new Dictionary<string, ItemTag>();
            try
            {
                var assets = await AddressableSystems.BootAssetOperation.LoadGroupAsync<ItemTag>(
                    "Tag", ct);

                foreach (var asset in assets)
                {
                    var tagID = asset.GetTagID();
                    LISTS.Add(asset);
                    // Dictionary.Add throws on a duplicate tag ID, which sends control into the
                    // catch block.
                    _scriptableDictionary.Add(tagID, asset);
                    ALL_ID.Add(tagID);
                }
            }
            catch
            {
                // On any failure, cancellation included, all three collections are reset so that a
                // later call can start over.
                _scriptableDictionary = null;
                LISTS.Clear();
                ALL_ID.Clear();
                throw;
            }

            // Set only after every asset is indexed, and it gates GetTagByID.
            _isInitialized = true;
        }

    }
}
