/*
 * Shows one item or tag with a count in a large cell, builds an info prefab under itself when none
 * is attached, and loads a large sprite asynchronously. SetValueCount and Clear both bump a
 * version counter and release the held sprite before doing anything else. A load that finishes
 * after a newer request sees a different version and releases its own sprite instead of showing
 * it. Only one loaded sprite is held at a time, tracked by its ID and kind, and OnDisable and
 * OnDestroy release it. An owner given through InitializeGenerationOwner takes precedence over the
 * serialized view's owner when the info prefab is built.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UI.Interaction;
using UI.Information.Hover;
using Items;
using Items.Tag;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// 大アイテム / タグ表示専用 Cell。
    /// 情報プレハブが無い場合は owner から自身の配下へ生成する。
    /// </summary>
    public class ItemViewLargeCellComponents : ItemViewCellComponents, IUIInputGeneratedOwner
    {
        /// <summary>
        /// 生成に使う owner 参照ホルダー（シーン内インスタンス専用）。
        /// </summary>
        [SerializeField] private UIInputView _generationView;
        /// <summary>
        /// Set only through InitializeGenerationOwner; while it is null, GenerationOwner falls back
        /// to the serialized view's owner.
        /// </summary>
        private UIInputOwner _generatedOwner;

        /// <summary>
        /// 自身の配下へ生成する情報プレハブのテンプレート。
        /// </summary>
        [SerializeField] private InfoPrefabController _infoPrefabTemplate;
        /// <summary>
        /// Incremented by every SetValueCount, Clear and OnDisable; an async load captures the
        /// value at its start and discards its result if the value has moved on.
        /// </summary>
        private int _spriteLoadVersion;
        /// <summary>
        /// ID of the sprite currently held for release; null or empty means nothing is held, and
        /// ReleaseLoadedLargeSprite then does nothing.
        /// </summary>
        private string _loadedLargeSpriteID;
        private LoadedSpriteKind _loadedLargeSpriteKind;
        private InfoPrefabController _runtimeInfoPrefab;

        private UIInputOwner GenerationOwner
            => _generatedOwner ?? _generationView.GenerationOwner;

        /// <summary>
        /// Rejects null with ArgumentNullException; Validate runs before the assignment, so the
        /// stored owner is only replaced after validation returns.
        /// </summary>
        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            if (owner == null)
            {
                throw new System.ArgumentNullException(nameof(owner));
            }

            owner.Validate();
            _generatedOwner = owner;
        }

        /// <summary>
        /// ValueCount（アイテム or タグ + 個数）で表示を更新する。
        /// ValueCount が null なら非表示、Count が 0 でもゼロ表示する。
        /// </summary>
        public void SetValueCount(Items.ValueCountSettings.ValueCount valueCount)
        {
            // Bumping the version first invalidates any load still in flight, even when this call
            // ends up hiding the cell.
            _spriteLoadVersion++;
            ReleaseLoadedLargeSprite();
            // A null ValueCount hides the cell; a ValueCount whose Key is null keeps the cell
            // active but fills nothing in.
            gameObject.SetActive(valueCount != null);

            if (valueCount?.Key == null)
            {
                return;
            }

            // Attaches an info prefab before the item is set, creating one only when none is
            // attached yet.
            EnsureInfoPrefab();
            SetItem(valueCount.Key);
            // A count of 0 is still passed on and shown as zero.
            SetCount(valueCount.Count);

            var image = GetImage();
            if (image)
            {
                image.preserveAspect = true;
            }

            // Keys that are neither ItemID nor TagID get no large sprite, so the image is left as
            // SetItem left it.
            var spriteKind = GetSpriteKind(valueCount.Key);
            if (spriteKind is LoadedSpriteKind.None)
            {
                return;
            }

            var spriteID = valueCount.Key.GetID();
            // Captured for the staleness check: a load started at version 5 is discarded if
            // another request moves the field to 6 before it finishes.
            var version = _spriteLoadVersion;
            // Fire-and-forget; the token ends when this component is destroyed, and cancellation
            // is swallowed inside the load.
            LoadLargeSpriteAsync(
                    spriteID,
                    spriteKind,
                    version,
                    this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        /// <summary>
        /// 表示をクリアして非表示にする。ValueCount を持たないケースで使用。
        /// </summary>
        public void Clear()
        {
            // Same invalidation as SetValueCount, so a pending load cannot refill a cleared cell.
            _spriteLoadVersion++;
            ReleaseLoadedLargeSprite();
            ClearItem();
            SetImageSprite(null);
            gameObject.SetActive(false);
        }

        private void EnsureInfoPrefab()
        {
            // Skips when a prefab is already attached, including one created earlier, or when no
            // template is configured.
            if (InfoPrefab || !_infoPrefabTemplate)
            {
                return;
            }

            // Created as a child of this transform, renamed to the template's name and kept
            // inactive before being handed to the base cell.
            _runtimeInfoPrefab = UIInputFactory.Create(
                GenerationOwner,
                _infoPrefabTemplate,
                transform,
                false);
            _runtimeInfoPrefab.name = _infoPrefabTemplate.name;
            _runtimeInfoPrefab.gameObject.SetActive(false);
            SetInfoPrefab(_runtimeInfoPrefab);
        }

        private async UniTask LoadLargeSpriteAsync(
            string spriteID,
            LoadedSpriteKind spriteKind,
            int version,
            System.Threading.CancellationToken token)
        {
            // Cancellation is ignored silently; other exceptions are logged only while this load
            // is still current and the component is alive.
            try
            {
                // Dispatches to the item or tag loader by kind; any other kind yields null without
                // loading.
                Sprite sprite = spriteKind switch
                {
                    LoadedSpriteKind.Item => await ItemParamGetter.LoadLargeSpriteAsync(spriteID, token),
                    LoadedSpriteKind.Tag => await TagParamGetter.LoadLargeSpriteAsync(spriteID, token),
                    _ => null
                };

                // A stale result or a destroyed component means no field will own the sprite, so
                // it is released right away; !this uses Unity's destroyed-object check.
                if (version != _spriteLoadVersion || !this)
                {
                    ReleaseLargeSprite(spriteID, spriteKind);
                    return;
                }

                // A null sprite leaves the image untouched and records nothing to release.
                if (!sprite)
                {
                    return;
                }

                // Releases the previously held sprite before recording the new one, so the fields
                // never overwrite a sprite that still needs releasing.
                ReleaseLoadedLargeSprite();
                _loadedLargeSpriteID = spriteID;
                _loadedLargeSpriteKind = spriteKind;
                SetImageSprite(sprite);
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception exception)
            {
                if (version == _spriteLoadVersion && this)
                {
                    Debug.LogException(exception, this);
                }
            }
        }

        /// <summary>
        /// Disabling invalidates pending loads and releases the held sprite.
        /// </summary>
        private void OnDisable()
        {
            _spriteLoadVersion++;
            ReleaseLoadedLargeSprite();
        }

        /// <summary>
        /// The version is not bumped here; pending loads are stopped by the destroy-bound token or
        /// by the !this check.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseLoadedLargeSprite();
        }

        /// <summary>
        /// Clearing ID and kind after release stops OnDisable followed by OnDestroy from releasing
        /// the same sprite twice.
        /// </summary>
        private void ReleaseLoadedLargeSprite()
        {
            if (string.IsNullOrEmpty(_loadedLargeSpriteID))
            {
                return;
            }

            ReleaseLargeSprite(_loadedLargeSpriteID, _loadedLargeSpriteKind);
            _loadedLargeSpriteID = null;
            _loadedLargeSpriteKind = LoadedSpriteKind.None;
        }

        /// <summary>
        /// Maps the key's runtime type to a sprite kind; any key matched by neither pattern, null
        /// included, gives None.
        /// </summary>
        private static LoadedSpriteKind GetSpriteKind(Items.ValueCountSettings.IItemKey itemKey)
        {
            return itemKey switch
            {
                Items.ValueCountSettings.ItemID => LoadedSpriteKind.Item,
                Items.ValueCountSettings.TagID => LoadedSpriteKind.Tag,
                _ => LoadedSpriteKind.None
            };
        }

        /// <summary>
        /// None or any unlisted kind releases nothing.
        /// </summary>
        private static void ReleaseLargeSprite(string spriteID, LoadedSpriteKind spriteKind)
        {
            switch (spriteKind)
            {
                case LoadedSpriteKind.Item:
                    ItemParamGetter.ReleaseLargeSprite(spriteID);
                    return;
                case LoadedSpriteKind.Tag:
                    TagParamGetter.ReleaseLargeSprite(spriteID);
                    return;
            }
        }

        /// <summary>
        /// 大アイテム表示が保持している sprite 参照の種別。
        /// </summary>
        private enum LoadedSpriteKind
        {
            /// <summary>
            /// Marks that no sprite is held.
            /// </summary>
            None,
            Item,
            Tag
        }
    }
}
