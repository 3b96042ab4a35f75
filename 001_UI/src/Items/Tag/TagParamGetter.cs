/*
 * Answers display queries about a tag ID from TagDB and localized text, with fallbacks when the
 * tag is missing: a null sprite, Type.None, and false from HasTag. Large sprites are separate
 * Addressables assets at the address of the ID followed by "_large". LoadLargeSpriteAsync loads
 * one if it exists and otherwise falls back to the tag's normal sprite, and ReleaseLargeSprite
 * releases that address. Because TagDB returns null until it is initialized, every tag lookup here
 * falls back until then.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;
using Utility.Localization;
using Utility.ZALRALIAApp;

namespace Items.Tag
{
    public static class TagParamGetter
    {
        static TagParamGetter()
        {
            var i = 0;
            try
            {
                for (i = 0; i < TagDB.GetAll().Count; i++)
                {
                }
            }
            catch (System.NullReferenceException)
            {
                Debug.Log("itemDataBaseの" + i + "個目のTagがNull");
                throw;
            }
        }


        public static Sprite GetSprite(string searchID)
        {
            var tag = TagDB.GetTagByID(searchID);
            // Unity's bool conversion treats both a null and a destroyed tag as missing.
            return tag ? tag.GetTagSprite() : null;
        }

        public static bool HasTag(string searchID)
        {
            // A null or empty ID is rejected before the lookup.
            return !string.IsNullOrEmpty(searchID) && TagDB.GetTagByID(searchID);
        }

        /// <summary>
        /// For example, the ID "Cash" maps to the address "Cash_large".
        /// </summary>
        public static string GetLargeSpriteAddress(string searchID)
            => $"{searchID}_large";

        public static async UniTask<Sprite> LoadLargeSpriteAsync(string searchID, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();

            var tag = TagDB.GetTagByID(searchID);
            if (!tag)
            {
                return null;
            }

            var address = GetLargeSpriteAddress(searchID);
            // When no asset exists at the large address, the normal sprite is returned without any
            // load, so nothing needs releasing.
            if (!await AddressableSystems.AddressablesLoader.HasAssetAsync<Sprite>(address, ct))
            {
                return tag.GetTagSprite();
            }

            try
            {
                var sprite = await AddressableSystems.AddressablesLoader.LoadAssetAsync<Sprite>(address);
                // If cancellation arrives during the load, the loaded asset is released before
                // throwing, so the caller never receives it.
                if (ct.IsCancellationRequested)
                {
                    AddressableSystems.AddressablesLoader.Release(address);
                    ct.ThrowIfCancellationRequested();
                }

                if (sprite)
                {
                    return sprite;
                }

                // A load that gives no sprite is released, and the normal sprite is used instead.
                AddressableSystems.AddressablesLoader.Release(address);
                return tag.GetTagSprite();
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception)
            {
                // Cancellation is rethrown above, while any other load error falls back to the
                // normal sprite.
                return tag.GetTagSprite();
            }
        }

        /// <summary>
        /// Releases only for a tag known to TagDB, so an unknown ID does nothing.
        /// </summary>
        public static void ReleaseLargeSprite(string searchID)
        {
            if (HasTag(searchID))
            {
                AddressableSystems.AddressablesLoader.Release(GetLargeSpriteAddress(searchID));
            }
        }

        public static ItemTag.Type GetType(string searchID)
        {
            var tag = TagDB.GetTagByID(searchID);
            return tag ? tag.GetTagType() : ItemTag.Type.None;
        }

        public static string GetTypeLocalized(ItemTag.Type type)
        {
            return LocalizedTextGetter.GetMessageData(type.ToString());
        }

        public static string GetName(string searchID)
            => LocalizedTextGetter.GetTagData(searchID);

        public static string GetDesc(string searchID, TagDescriptionValueMode valueMode)
            => LocalizedTextGetter.GetTagDescData(searchID, valueMode);

        public static Color GetTypeBasedColor(ItemTag.Type t)
        {
            // Debuff and DebuffRelic types are shown in red, and every other type uses the
            // description colour.
            return t is ItemTag.Type.Debuff or ItemTag.Type.DebuffRelic
                ? ZALRALIAColors.RED_COLOR
                : ZALRALIAColors.DESC_COLOR;
        }

        /// <summary>
        /// Returns the same text as GetDesc for the same arguments.
        /// </summary>
        public static string GetFlavour(string searchID, TagDescriptionValueMode valueMode)
        {
            return LocalizedTextGetter.GetTagDescData(searchID, valueMode);
        }
    }
}
