/*
 * Shows one pact as a thumbnail: ApplySnapshot copies the snapshot's texts, rarity, background
 * color and reusable marker into the UI, then takes the image either from a sprite the snapshot
 * carries or from an address loaded asynchronously. Loads are tracked by requested address and a
 * version counter, so a load that finishes after a newer request, a cancel, a disable or a destroy
 * is released instead of shown. The shown loaded sprite is remembered with its kind so it is
 * released through the same loader that produced it.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Items;
using Items.Tag;
using Pact;

namespace UI.SelectableWindow.Cell
{
    public class PactThumbnailComponents : MonoBehaviour
    {
        private enum LoadedSpriteKind
        {
            None,
            Item,
            Tag,
            Addressable
        }

        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private GameObject _selectedEffect;
        [SerializeField] private RectTransform _textContentRoot;
        [SerializeField] private TextMeshProUGUI _descriptionText;

        [SerializeField] private Image _pactImage;
        [SerializeField] private TextMeshProUGUI _buffNameText;
        [SerializeField] private TextMeshProUGUI _flavourTMP;
        [SerializeField] private TextMeshProUGUI _rarityTMP;
        [SerializeField] private Image _bgImage;
        [SerializeField] private GameObject _reusable;
        
        private bool _isInitialized;
        private CancellationTokenSource _spriteLoadCancellation;
        /// <summary>
        /// Address of the load in flight or last applied; a repeated request for it is ignored.
        /// </summary>
        private string _requestedSpriteAddress;
        /// <summary>
        /// Address of the sprite currently shown from a load, released when it is replaced,
        /// disabled or destroyed.
        /// </summary>
        private string _loadedSpriteAddress;
        private LoadedSpriteKind _loadedSpriteKind;
        /// <summary>
        /// Incremented by every CancelSpriteLoad; a load only applies its sprite if the value it
        /// captured still matches.
        /// </summary>
        private int _spriteRequestVersion;

        private void Awake()
        {
            Initialize();
        }

        public void SetPact(PactBase pact)
        {
            ApplySnapshot(PactDisplayService.CreateSnapshot(pact));
        }

        public void ApplySnapshot(PactDisplaySnapshot snapshot)
        {
            // Called here as well as in Awake because a snapshot can be applied while the object
            // is inactive and Awake has not run yet; the flag keeps it to a single run.
            Initialize();

            if (snapshot == null)
            {
                gameObject.SetActive(false);
                return;
            }
            
            if (_buffNameText)
                _buffNameText.text = snapshot.NameText;
            
            if (_descriptionText)
                _descriptionText.text = snapshot.DescriptionText;
            
            if (_flavourTMP)
                _flavourTMP.text = snapshot.FlavourText;
            
            if (_rarityTMP)
                _rarityTMP.text = PactDisplayService.GetRarityText(snapshot);

            if (_bgImage)
            {
                _bgImage.color = PactDisplayService.GetBackgroundColor(snapshot.Rarity);
            }

            if (_reusable)
                _reusable.SetActive(snapshot.IsReusable);

            ApplySprite(snapshot);
            HandleSelectedEffect(false);
            gameObject.SetActive(true);
        }
        
        public void HandleSelectedEffect(bool isActive)
        {
            if (_selectedEffect)
                _selectedEffect.SetActive(isActive);
        }

        public void SetTextContentVisible(bool visible)
        {
            if (_descriptionText)
                _descriptionText.gameObject.SetActive(visible);

            if (_flavourTMP)
                _flavourTMP.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Moves a separate text component under the text content root's parent and copies that
        /// root's anchors, position, size, pivot, rotation and scale, so it covers the same
        /// rectangle and, as last sibling, draws above the others. The thumbnail's own description
        /// and flavour are then hidden. Throws when the argument or the root is missing.
        /// </summary>
        public void AttachPactText(PactTextComponents pactText)
        {
            if (!pactText)
                throw new ArgumentNullException(nameof(pactText));

            if (!_textContentRoot)
                throw new InvalidOperationException("PactThumbnailComponents requires a text content root.");

            RectTransform pactTextRect = (RectTransform)pactText.transform;
            pactTextRect.SetParent(_textContentRoot.parent, false);
            pactTextRect.anchorMin = _textContentRoot.anchorMin;
            pactTextRect.anchorMax = _textContentRoot.anchorMax;
            pactTextRect.anchoredPosition = _textContentRoot.anchoredPosition;
            pactTextRect.sizeDelta = _textContentRoot.sizeDelta;
            pactTextRect.pivot = _textContentRoot.pivot;
            pactTextRect.localRotation = _textContentRoot.localRotation;
            pactTextRect.localScale = _textContentRoot.localScale;
            pactTextRect.SetAsLastSibling();

            SetTextContentVisible(false);
        }

        public bool TryGetIntersectingLinkID(Vector2 screenPosition, Camera eventCamera, out string linkID)
        {
            linkID = null;

            if (!_descriptionText)
                return false;

            int linkIndex = TMP_TextUtilities.FindIntersectingLink(_descriptionText, screenPosition, eventCamera);
            // FindIntersectingLink returns -1 when no link is hit; the upper bound keeps the index
            // inside the current link count before linkInfo is read.
            if (linkIndex < 0 || linkIndex >= _descriptionText.textInfo.linkCount)
                return false;

            linkID = _descriptionText.textInfo.linkInfo[linkIndex].GetLinkID();
            return !string.IsNullOrWhiteSpace(linkID);
        }

        private void Initialize()
        {
            if (_isInitialized)
                return;

            // The thumbnail neither takes interaction nor blocks raycasts, so pointer events pass
            // through it.
            if (_canvasGroup)
            {
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }

            HandleSelectedEffect(false);
            HidePactImage();
            _isInitialized = true;
        }

        private void ApplySprite(PactDisplaySnapshot snapshot)
        {
            if (!_pactImage)
                return;

            // A snapshot sprite is used directly and needs no release; any pending load is
            // cancelled and an earlier loaded sprite released before it is shown.
            if (snapshot.Sprite)
            {
                HidePactImage();
                CancelSpriteLoad();
                ReleaseLoadedSprite();
                ShowPactImage(snapshot.Sprite);
                return;
            }

            string spriteAddress = snapshot.SpriteAddress;
            if (string.IsNullOrWhiteSpace(spriteAddress))
            {
                HidePactImage();
                CancelSpriteLoad();
                ReleaseLoadedSprite();
                return;
            }

            if (string.Equals(_requestedSpriteAddress, spriteAddress, StringComparison.Ordinal))
                return;

            HidePactImage();
            CancelSpriteLoad();
            ReleaseLoadedSprite();
            _requestedSpriteAddress = spriteAddress;
            // Captured after CancelSpriteLoad has bumped the counter, so only a later cancel or
            // request can make this load stale.
            int requestVersion = _spriteRequestVersion;

            // Linked to the destroy token so the load is cancelled both by CancelSpriteLoad and by
            // destroying the object.
            _spriteLoadCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
            LoadAndApplySpriteAsync(spriteAddress, requestVersion, _spriteLoadCancellation.Token).Forget();
        }

        private async UniTask LoadAndApplySpriteAsync(string spriteAddress, int requestVersion, CancellationToken token)
        {
            LoadedSpriteKind kind = GetSpriteKind(spriteAddress);
            Sprite sprite = null;
            bool shouldRelease = false;

            try
            {
                // The item and tag loaders receive the token; the addressable load does not, so
                // for it cancellation is only noticed by the check after it returns.
                sprite = kind switch
                {
                    LoadedSpriteKind.Item => await ItemParamGetter.LoadLargeSpriteAsync(spriteAddress, token),
                    LoadedSpriteKind.Tag => await TagParamGetter.LoadLargeSpriteAsync(spriteAddress, token),
                    _ => await AddressableSystems.AddressablesLoader.LoadAssetAsync<Sprite>(spriteAddress)
                };
                
                // From here a loaded sprite exists, so every exit that does not show it must
                // release it.
                shouldRelease = true;
                token.ThrowIfCancellationRequested();

                // Stale when a newer request or cancel changed the version or the requested
                // address. Example: a load started at version 3 that finishes after a new
                // ApplySprite moved the counter to 4 is released, not shown.
                if (requestVersion != _spriteRequestVersion ||
                    !string.Equals(_requestedSpriteAddress, spriteAddress, StringComparison.Ordinal))
                {
                    ReleaseSprite(spriteAddress, kind);
                    return;
                }

                _loadedSpriteAddress = spriteAddress;
                _loadedSpriteKind = kind;
                ShowPactImage(sprite);
                shouldRelease = false;
            }
            catch (OperationCanceledException)
            {
                if (shouldRelease)
                    ReleaseSprite(spriteAddress, kind);
            }
            catch (Exception exception)
            {
                if (shouldRelease)
                    ReleaseSprite(spriteAddress, kind);

                // Clearing the address only while this is still the current request lets the same
                // address be requested again instead of being skipped as a duplicate.
                if (requestVersion == _spriteRequestVersion)
                    _requestedSpriteAddress = null;

                Debug.LogException(exception, this);
            }
        }

        /// <summary>
        /// Disabling stops loads and releases the shown loaded sprite; applying a snapshot after
        /// re-enabling starts a fresh load because the requested address was cleared.
        /// </summary>
        private void OnDisable()
        {
            HidePactImage();
            CancelSpriteLoad();
            ReleaseLoadedSprite();
        }

        private void OnDestroy()
        {
            CancelSpriteLoad();
            ReleaseLoadedSprite();
        }

        /// <summary>
        /// Bumping the version and clearing the address make any load still running stale even
        /// before it observes its token.
        /// </summary>
        private void CancelSpriteLoad()
        {
            _spriteRequestVersion++;
            _requestedSpriteAddress = null;

            if (_spriteLoadCancellation == null)
                return;

            _spriteLoadCancellation.Cancel();
            _spriteLoadCancellation.Dispose();
            _spriteLoadCancellation = null;
        }

        private void ReleaseLoadedSprite()
        {
            if (string.IsNullOrWhiteSpace(_loadedSpriteAddress))
                return;

            ReleaseSprite(_loadedSpriteAddress, _loadedSpriteKind);
            _loadedSpriteAddress = null;
            _loadedSpriteKind = LoadedSpriteKind.None;
        }
        private void HidePactImage()
        {
            if (!_pactImage)
                return;

            _pactImage.enabled = false;
            _pactImage.sprite = null;
        }

        private void ShowPactImage(Sprite sprite)
        {
            if (!_pactImage)
                return;

            _pactImage.sprite = sprite;
            // Unity's object-to-bool conversion enables the image only for a non-null, not
            // destroyed sprite.
            _pactImage.enabled = sprite;
        }

        /// <summary>
        /// Item IDs are checked first, so an address known both as an item and as a tag loads as an
        /// item; anything else goes through Addressables.
        /// </summary>
        private static LoadedSpriteKind GetSpriteKind(string spriteAddress)
        {
            if (ItemParamGetter.HasItem(spriteAddress))
                return LoadedSpriteKind.Item;

            return TagParamGetter.HasTag(spriteAddress)
                ? LoadedSpriteKind.Tag
                : LoadedSpriteKind.Addressable;
        }

        private static void ReleaseSprite(string spriteAddress, LoadedSpriteKind kind)
        {
            switch (kind)
            {
                case LoadedSpriteKind.Item:
                    ItemParamGetter.ReleaseLargeSprite(spriteAddress);
                    break;

                case LoadedSpriteKind.Tag:
                    TagParamGetter.ReleaseLargeSprite(spriteAddress);
                    break;

                case LoadedSpriteKind.Addressable:
                    AddressableSystems.AddressablesLoader.Release(spriteAddress);
                    break;
            }
        }
    }
}
