/*
 * Holds one pact's display and configuration data together with the sprite loaded for it. The
 * values come from the constructor or are overwritten together by ApplyMasterValues.
 * LoadSpriteAsync loads a sprite from whichever source SpriteAddress resolves to and remembers
 * that source, so UnLoadSprite can release it through the matching API and clear the sprite.
 */
using Items;
using Items.Tag;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Threading;

namespace Pact
{
    /// <summary>
    /// Record equality compares every field, including the loaded sprite and the three tracking
    /// fields, so two instances with the same configuration are unequal once only one of them has a
    /// sprite loaded.
    /// </summary>
    [Serializable]
    public record PactProperty
    {
        private string _pactID;
        private string _nameKey;
        private string _flavourKey;
        private bool _reusable;
        private BaseSystem.Patron _patron;
        private string _spriteAddress;
        private BaseSystem.Rarity _rarity;
        private Sprite _sprite;
        private string _loadedSpriteAddress;
        private string _loadedItemID;
        private string _loadedTagID;

        public PactProperty(string nameKey, bool Reusable, BaseSystem.Patron Patron, string SpriteAddress = "MoreRoll", BaseSystem.Rarity Rarity = BaseSystem.Rarity.Common, string PactID = null)
        {
            // Without an explicit ID, the ID is the name key minus one trailing N. For example,
            // name key FooN gives ID Foo and flavour key FooNF, and a key that does not end in N
            // is used unchanged.
            _pactID = PactID ?? CreateDefaultPactID(nameKey);
            _nameKey = nameKey;
            _flavourKey = nameKey + 'F';
            _reusable = Reusable;
            _patron = Patron;
            _spriteAddress = SpriteAddress;
            _rarity = Rarity;
        }

        private static string CreateDefaultPactID(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            return key.EndsWith("N") ? key[..^1] : key;
        }

        public string PactID { get => _pactID; set => _pactID = value; }

        public string nameKey { get => _nameKey; set => _nameKey = value; }
        public string flavourKey { get => _flavourKey; set => _flavourKey = value; }
        public bool Reusable { get => _reusable; set => _reusable = value; }
        public BaseSystem.Patron Patron { get => _patron; set => _patron = value; }
        public string SpriteAddress { get => _spriteAddress; set => _spriteAddress = value; }
        public BaseSystem.Rarity Rarity { get => _rarity; set => _rarity = value; }
        public Sprite Sprite { get => _sprite; private set => _sprite = value; }

        public void ApplyMasterValues(
            string pactID,
            string masterNameKey,
            string masterFlavourKey,
            bool reusable,
            BaseSystem.Patron patron,
            string spriteAddress,
            BaseSystem.Rarity rarity)
        {
            // Overwrites every configuration field but leaves the loaded sprite and its tracking
            // fields alone, so a sprite loaded from an earlier SpriteAddress stays until
            // UnLoadSprite runs.
            PactID = pactID;
            nameKey = masterNameKey;
            flavourKey = masterFlavourKey;
            Reusable = reusable;
            Patron = patron;
            SpriteAddress = spriteAddress;
            Rarity = rarity;
        }


        public async UniTask LoadSpriteAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Item IDs are checked first, then tag IDs, and anything else is treated as an
            // Addressables key. An address that is both an item and a tag loads the item sprite.
            if (Items.ItemParamGetter.HasItem(SpriteAddress))
            {
                Sprite = await Items.ItemParamGetter.LoadLargeSpriteAsync(SpriteAddress, ct);
                // Each branch sets one tracking field and clears the other two, so UnLoadSprite
                // takes a single release path for the last load.
                _loadedItemID = SpriteAddress;
                _loadedTagID = null;
                _loadedSpriteAddress = null;
            }
            else if (Items.Tag.TagParamGetter.HasTag(SpriteAddress))
            {
                Sprite = await Items.Tag.TagParamGetter.LoadLargeSpriteAsync(SpriteAddress, ct);
                _loadedTagID = SpriteAddress;
                _loadedItemID = null;
                _loadedSpriteAddress = null;
            }
            else
            {
                Sprite = await AddressablesLoader.LoadAssetAsync<Sprite>(SpriteAddress);
                _loadedSpriteAddress = SpriteAddress;
                _loadedItemID = null;
                _loadedTagID = null;
            }
        }

        public void UnLoadSprite()
        {
            // Each release runs only when its tracking field is set and then clears that field, so
            // a second call releases nothing.
            if (!string.IsNullOrEmpty(_loadedItemID))
            {
                Items.ItemParamGetter.ReleaseLargeSprite(_loadedItemID);
                _loadedItemID = null;
            }
            if (!string.IsNullOrEmpty(_loadedTagID))
            {
                Items.Tag.TagParamGetter.ReleaseLargeSprite(_loadedTagID);
                _loadedTagID = null;
            }
            if (!string.IsNullOrEmpty(_loadedSpriteAddress))
            {
                AddressablesLoader.Release(_loadedSpriteAddress);
                _loadedSpriteAddress = null;
            }
            Sprite = null;
        }

        /// <summary>
        /// Returns the values in the constructor's parameter order; flavourKey is not included.
        /// </summary>
        public void Deconstruct(out string nameKey, out bool Reusable, out BaseSystem.Patron Patron, out string SpriteAddress, out BaseSystem.Rarity Rarity, out string PactID)
        {
            nameKey = this.nameKey;
            Reusable = this.Reusable;
            Patron = this.Patron;
            SpriteAddress = this.SpriteAddress;
            Rarity = this.Rarity;
            PactID = this.PactID;
        }

    }
}
