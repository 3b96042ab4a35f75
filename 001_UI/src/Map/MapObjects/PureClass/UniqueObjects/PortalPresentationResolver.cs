/*
 * Loads the sprites a portal shows for a reward and hands them back as leases whose disposal
 * releases what was loaded. LoadAsync picks the source from the definition. VisualContent loads
 * all elements concurrently into one lease set. AddressableSprite loads one sprite by address.
 * RewardAuto tries the item's large sprite, then the tag's large sprite, then the reward's own
 * sprite, which carries no release action. A sprite that arrives after cancellation is released
 * before throwing, and the strict loaders also release a null result. The caller owns the returned
 * set and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using Items;
using Items.IRewards;
using Items.Tag;
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    internal sealed class PortalSpriteLease : IDisposable
    {
        /// <summary>
        /// A null action, as used for a shared fallback sprite, makes disposal do nothing.
        /// </summary>
        private Action _release;

        public PortalSpriteLease(Sprite sprite, Action release)
        {
            if (!sprite) throw new ArgumentNullException(nameof(sprite));
            Sprite = sprite;
            _release = release;
        }

        public Sprite Sprite { get; }

        public void Dispose()
        {
            // The field is cleared before invoking, so a second Dispose finds nothing to run and
            // the release happens at most once.
            var release = _release;
            _release = null;
            release?.Invoke();
        }
    }

    internal sealed class PortalSpriteLeaseSet : IDisposable
    {
        private PortalSpriteLease[] _leases;
        /// <summary>
        /// This array runs parallel to _leases, so Sprites can hand out the sprites without
        /// exposing the leases.
        /// </summary>
        private Sprite[] _sprites;

        public PortalSpriteLeaseSet(IReadOnlyList<PortalSpriteLease> leases)
        {
            if (leases == null) throw new ArgumentNullException(nameof(leases));
            if (leases.Count == 0)
                throw new ArgumentException(
                    "Portal Sprite lease set cannot be empty.", nameof(leases));
            _leases = new PortalSpriteLease[leases.Count];
            _sprites = new Sprite[leases.Count];
            for (var index = 0; index < leases.Count; index++)
            {
                var lease = leases[index] ?? throw new ArgumentException(
                    $"Portal Sprite lease is null at index {index}.", nameof(leases));
                _leases[index] = lease;
                _sprites[index] = lease.Sprite;
            }
        }

        /// <summary>
        /// Throws after Dispose, because the sprites may already have been released by then.
        /// </summary>
        public IReadOnlyList<Sprite> Sprites =>
            _sprites ?? throw new ObjectDisposedException(nameof(PortalSpriteLeaseSet));

        public void Dispose()
        {
            var leases = _leases;
            // The fields are cleared first, so a repeated Dispose returns early and Sprites starts
            // throwing.
            _leases = null;
            _sprites = null;
            if (leases == null) return;
            foreach (var lease in leases) lease?.Dispose();
        }
    }

    internal static class PortalPresentationResolver
    {
        public static async UniTask<PortalSpriteLeaseSet> LoadAsync(
            IReward reward,
            PortalPresentationDefinition definition,
            PortalRewardVisualContent visualContent,
            CancellationToken ct)
        {
            if (reward == null) throw new ArgumentNullException(nameof(reward));
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            // Checked before any load starts, so an already cancelled call loads nothing.
            ct.ThrowIfCancellationRequested();
            if (definition.SpriteSource == PortalPresentationSpriteSource.VisualContent)
            {
                if (visualContent == null)
                    throw new InvalidOperationException(
                        $"Portal visual content is not assigned: {definition.PortalID}");
                return await LoadVisualContentAsync(visualContent, ct);
            }

            // Only the matching arm runs, so one sprite is loaded. It is wrapped in a one-element
            // set so callers handle every source alike.
            var lease = definition.SpriteSource switch
            {
                PortalPresentationSpriteSource.AddressableSprite =>
                    await LoadAddressableSpriteAsync(definition.SpriteAddress, ct),
                PortalPresentationSpriteSource.RewardAuto =>
                    await LoadRewardSpriteAsync(reward, ct),
                _ => throw new ArgumentOutOfRangeException()
            };
            return new PortalSpriteLeaseSet(new[] { lease });
        }

        private static async UniTask<PortalSpriteLeaseSet> LoadVisualContentAsync(
            PortalRewardVisualContent visualContent,
            CancellationToken ct)
        {
            var elements = visualContent.Elements;
            var leases = new PortalSpriteLease[elements.Count];
            // Each load writes its own slot, so the set keeps the order of Elements.
            // PortalRewardVisualContent guarantees at least one element, which
            // PortalSpriteLeaseSet requires.
            var loads = new UniTask[elements.Count];
            try
            {
                for (var index = 0; index < elements.Count; index++)
                    loads[index] = LoadVisualElementIntoAsync(elements[index], leases, index, ct);
                await UniTask.WhenAll(loads);
                // If cancellation arrives after the loads finished, this throw lands in the catch,
                // which releases the completed leases.
                ct.ThrowIfCancellationRequested();
                return new PortalSpriteLeaseSet(leases);
            }
            catch
            {
                // Slots not filled yet are null and skipped; filled ones are released so a failure
                // leaves the other sprites unloaded.
                foreach (var lease in leases) lease?.Dispose();
                throw;
            }
        }

        private static async UniTask LoadVisualElementIntoAsync(
            PortalRewardVisualElement element,
            PortalSpriteLease[] leases,
            int index,
            CancellationToken ct)
        {
            leases[index] = element.Kind switch
            {
                PortalRewardVisualElementKind.Item =>
                    await LoadItemSpriteAsync(element.ID, ct),
                PortalRewardVisualElementKind.Tag =>
                    await LoadTagSpriteAsync(element.ID, ct),
                PortalRewardVisualElementKind.AddressableSprite =>
                    await LoadAddressableSpriteAsync(element.ID, ct),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        private static async UniTask<PortalSpriteLease> LoadAddressableSpriteAsync(
            string address,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The load is not given ct, so it runs to completion; cancellation is checked only
            // after it returns.
            var handle = AddressablesLoader.LoadAssetAsync<Sprite>(address);
            var sprite = await handle;
            if (ct.IsCancellationRequested)
            {
                // キャンセル時: リークしないよう、ロードした分は解放
                AddressablesLoader.Release(address);
                ct.ThrowIfCancellationRequested();
            }
            // A null result is released by address as well, before the error, so a failed load
            // holds nothing.
            if (!sprite)
            {
                AddressablesLoader.Release(address);
                throw new InvalidOperationException(
                    $"Portal Sprite load returned null: {address}");
            }

            // The release captures the address, so disposing the lease releases the same asset
            // that was loaded.
            return new PortalSpriteLease(
                sprite,
                () => AddressablesLoader.Release(address));
        }

        private static async UniTask<PortalSpriteLease> LoadRewardSpriteAsync(
            IReward reward,
            CancellationToken ct)
        {
            // The lookup order is item, then tag, then the reward's own sprite. A null sprite from
            // an item or tag load falls through to the next step instead of throwing.
            var rewardID = reward.GetRewardID();

            // アイテムは常に大サイズのアイコンを使ってUIを統一する。
            if (ItemParamGetter.HasItem(rewardID))
            {
                // Unlike the Addressable path, ct is passed into the load as well as checked
                // afterwards.
                var handle = ItemParamGetter.LoadLargeSpriteAsync(rewardID, ct);
                var sprite = await handle;
                if (ct.IsCancellationRequested)
                {
                    // キャンセル時: リークしないよう、ロードした分は解放
                    ItemParamGetter.ReleaseLargeSprite(rewardID);
                    ct.ThrowIfCancellationRequested();
                }

                if (sprite)
                {
                    return new PortalSpriteLease(
                        sprite,
                        () => ItemParamGetter
                            .ReleaseLargeSprite(rewardID));
                }
            }

            if (TagParamGetter.HasTag(rewardID))
            {
                var handle = TagParamGetter.LoadLargeSpriteAsync(rewardID, ct);
                var sprite = await handle;
                if (ct.IsCancellationRequested)
                {
                    TagParamGetter.ReleaseLargeSprite(rewardID);
                    ct.ThrowIfCancellationRequested();
                }

                if (sprite)
                {
                    return new PortalSpriteLease(
                        sprite,
                        () => TagParamGetter
                            .ReleaseLargeSprite(rewardID));
                }
            }

            // Reached when the ID matches neither an item nor a tag, or when their loads gave no
            // sprite; a missing fallback ends the lookup with an error.
            var fallback = reward.GetRewardSprite();
            if (!fallback)
            {
                throw new InvalidOperationException(
                    $"Portal Reward could not provide a Sprite: {rewardID}");
            }

            // フォールバックは共有アセットなので所有権を持たない。
            return new PortalSpriteLease(fallback, null);
        }

        private static async UniTask<PortalSpriteLease> LoadItemSpriteAsync(
            string itemID,
            CancellationToken ct)
        {
            // Visual elements must name an existing item. Unlike RewardAuto there is no fallback,
            // so a missing item or a null sprite is an error.
            if (!ItemParamGetter.HasItem(itemID))
                throw new InvalidOperationException(
                    $"Portal visual item was not found: {itemID}");
            var handle = ItemParamGetter.LoadLargeSpriteAsync(itemID, ct);
            var sprite = await handle;
            if (ct.IsCancellationRequested)
            {
                ItemParamGetter.ReleaseLargeSprite(itemID);
                ct.ThrowIfCancellationRequested();
            }
            if (!sprite)
            {
                ItemParamGetter.ReleaseLargeSprite(itemID);
                throw new InvalidOperationException(
                    $"Portal visual item Sprite load returned null: {itemID}");
            }
            return new PortalSpriteLease(
                sprite,
                () => ItemParamGetter.ReleaseLargeSprite(itemID));
        }

        private static async UniTask<PortalSpriteLease> LoadTagSpriteAsync(
            string tagID,
            CancellationToken ct)
        {
            // The same rules as the item loader, applied to tags.
            if (!TagParamGetter.HasTag(tagID))
                throw new InvalidOperationException(
                    $"Portal visual Tag was not found: {tagID}");
            var handle = TagParamGetter.LoadLargeSpriteAsync(tagID, ct);
            var sprite = await handle;
            if (ct.IsCancellationRequested)
            {
                TagParamGetter.ReleaseLargeSprite(tagID);
                ct.ThrowIfCancellationRequested();
            }
            if (!sprite)
            {
                TagParamGetter.ReleaseLargeSprite(tagID);
                throw new InvalidOperationException(
                    $"Portal visual Tag Sprite load returned null: {tagID}");
            }
            return new PortalSpriteLease(
                sprite,
                () => TagParamGetter.ReleaseLargeSprite(tagID));
        }
    }
}
