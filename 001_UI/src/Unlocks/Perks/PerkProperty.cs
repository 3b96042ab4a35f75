/*
 * Holds one perk's display data and manages its Addressables sprites. The sprite address is fixed
 * when the record is built, either from SpriteAddressOverride or from the perk ID, and an optional
 * unlocked variant adds a suffix to it. LoadSpriteAsync fills LockedSprite and UnlockedSprite,
 * UnloadSprite releases and clears them, and Sprite or GetSprite choose between them. Unlock
 * state, locked text and currency requirement are read from UnlockCondition on every access.
 */
using BaseSystem;
using Player;
using System;
using System.Collections.Generic;
using UnityEngine;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using System.Threading;

namespace Unlocks.Perks
{
    /// <summary>
    /// Perk の UI 表示データ。
    /// Name/DescriptionはUI側で必要になるたびに取得する。
    /// </summary>
    public sealed record PerkProperty(
        string PerkID,
        Patron Patron,
        int RequiredCurrencyAmount,
        string NameKey,
        string DescriptionKey,
        IPerkUnlockCondition UnlockCondition,
        IReadOnlyList<IPerkEffect> Effects,
        Rarity Rarity,
        bool CanDisable = true,
        Patron ExclusivePatron = Patron.Undefined,
        string SpriteAddressOverride = null,
        bool HasUnlockedSpriteVariant = false
    )
    {
        /// <summary>
        /// Computed once by the initializer, so a with-copy keeps this value even if it changes
        /// SpriteAddressOverride. With PerkID "Forge" and no override, the address is
        /// "perk_sprites_Forge".
        /// </summary>
        private readonly string _spriteAddress =
            string.IsNullOrEmpty(SpriteAddressOverride)
                ? BuildSpriteAddress(PerkID)
                : SpriteAddressOverride;

        // Addressables から読み込まれた Sprite を保持するプロパティ
        public Sprite LockedSprite { get; private set; }
        public Sprite UnlockedSprite { get; private set; }

        /// <summary>
        /// Shows the unlocked sprite only when the perk is unlocked and that sprite has loaded.
        /// Otherwise it shows the locked sprite, which is null before loading.
        /// </summary>
        public Sprite Sprite => GetSprite(IsUnlocked);
        public string SpriteAddress => _spriteAddress;

        private const string UNLOCKED_SPRITE_SUFFIX = "_unlocked";

        /// <summary>
        /// Empty when there is no variant, which makes loading and unloading skip it. With a
        /// variant, "perk_sprites_Forge" becomes "perk_sprites_Forge_unlocked".
        /// </summary>
        public string UnlockedSpriteAddress =>
            HasUnlockedSpriteVariant
                ? SpriteAddress + UNLOCKED_SPRITE_SUFFIX
                : string.Empty;

        public int CurrencyID => CurrencyRecord.ToCurrencyID(Patron);

        public bool IsExclusive => ExclusivePatron != Patron.Undefined;

        /// <summary>
        /// Like the members below, a null UnlockCondition yields false.
        /// </summary>
        public bool IsUpdateOnly => UnlockCondition?.ContainsUpdateCondition() ?? false;

        /// <summary>
        /// A perk with no UnlockCondition counts as unlocked here.
        /// </summary>
        public bool IsUnlocked => UnlockCondition?.IsUnlocked() ?? true;

        public string LockedText => UnlockCondition?.GetLockedText() ?? string.Empty;

        public bool TryGetLockedCurrencyRequirement(out PerkCurrencyRequirement requirement)
        {
            if (UnlockCondition != null)
            {
                return UnlockCondition.TryGetLockedCurrencyRequirement(out requirement);
            }

            // With no condition there is no currency requirement to report.
            requirement = default;
            return false;
        }

        public string GetName() => PerkDescMaster.GetName(this);

        public string GetDescription() => GetDescription(out _);

        /// <summary>
        /// The text from PerkDescMaster has its table links replaced before it is returned. The
        /// biome out value comes from that lookup unchanged.
        /// </summary>
        internal string GetDescription(out Map.Biome.BiomeType? displayedCandidateBiome)
            => Utility.StringFormatter.TableLinkReplacer.ReplaceAllLinks(
                PerkDescMaster.GetDescription(this, out displayedCandidateBiome), true, null);

        /// <summary>
        /// Addressables から Sprite を非同期で読み込みます。
        /// 既に読み込まれている場合は何もしません。
        /// </summary>
        public async UniTask LoadSpriteAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Unity's bool check treats a destroyed sprite as absent, so such a sprite is loaded
            // again. The unlocked variant loads only after the locked sprite. If the call is
            // cancelled after an await, the sprite already assigned stays held until UnloadSprite.
            if (!LockedSprite && !string.IsNullOrEmpty(SpriteAddress))
            {
                LockedSprite = await AddressablesLoader.LoadAssetAsync<Sprite>(SpriteAddress);
                ct.ThrowIfCancellationRequested();
            }

            if (UnlockedSprite || string.IsNullOrEmpty(UnlockedSpriteAddress))
            {
                return;
            }

            UnlockedSprite = await AddressablesLoader.LoadAssetAsync<Sprite>(UnlockedSpriteAddress);
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// 読み込んだ Sprite を Addressables から解放します。
        /// </summary>
        public void UnloadSprite()
        {
            // Each address is released only for a sprite this instance holds. Both sprites are
            // cleared afterwards, so the next LoadSpriteAsync loads them again.
            if (LockedSprite && !string.IsNullOrEmpty(SpriteAddress))
            {
                AddressablesLoader.Release(SpriteAddress);
            }

            if (UnlockedSprite && !string.IsNullOrEmpty(UnlockedSpriteAddress))
            {
                AddressablesLoader.Release(UnlockedSpriteAddress);
            }

            LockedSprite = null;
            UnlockedSprite = null;
        }

        public Sprite GetSprite(bool useUnlockedVariant) =>
            useUnlockedVariant && UnlockedSprite != null
                ? UnlockedSprite
                : LockedSprite;

        public static string BuildSpriteAddress(string perkID)
            => string.IsNullOrEmpty(perkID) ? string.Empty : "perk_sprites_" + perkID;
    }
}
