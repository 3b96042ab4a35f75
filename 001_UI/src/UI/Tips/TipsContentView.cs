/*
 * Displays one tip's body text and optional Addressables image. TipsDisplayContent carries raw
 * localized strings and formats the header and body on each read. TipsContentView.PrepareAsync
 * clears earlier content, binds the body text after link replacement, then loads the sprite. A
 * version counter bumped by every Clear lets a load that finishes late see that newer content
 * replaced it. Each loaded image handle is released once: by Clear or destruction once shown, or
 * straight away if the load result is discarded.
 */
using System.Threading;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.Tips
{
    [System.Serializable]
    public readonly struct TipsDisplayContent
    {
        public readonly string Id;
        public readonly string RawHeader;
        public readonly string RawBody;
        public readonly string ImageAddress;

        /// <summary>
        /// Formatting runs on every read; RawHeader and RawBody keep the unformatted text.
        /// </summary>
        public string Header => TipsTextFormatter.Format(RawHeader);
        public string Body => TipsTextFormatter.Format(RawBody);

        public TipsDisplayContent(string id, string header, string body, string imageAddress = null)
        {
            Id = id;
            RawHeader = header;
            RawBody = body;
            ImageAddress = imageAddress;
        }
    }

    public sealed class TipsContentView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _tmpBody;
        [SerializeField] private Image _imageBody;

        private ActionTagTextBinding _bodyBinding;
        private string _loadedImageAddress;
        /// <summary>
        /// Bumped by Clear; PrepareAsync captures it and compares after awaiting to detect that it
        /// was superseded.
        /// </summary>
        private int _version;

        public bool HasRequiredReferences => _tmpBody && _imageBody;

        public async UniTask PrepareAsync(TipsDisplayContent content, CancellationToken token)
        {
            Clear();
            // Captured after Clear so this call owns the newest version; any later Clear or
            // PrepareAsync invalidates it.
            int version = _version;
            ActionTagTextBinding.SetText(
                ref _bodyBinding,
                this,
                TableLinkReplacer.ReplaceAllLinks(content.RawBody),
                text =>
                {
                    if (_tmpBody)
                    {
                        _tmpBody.text = text;
                    }
                });

            if (string.IsNullOrWhiteSpace(content.ImageAddress))
            {
                return;
            }

            // True only while this call holds a handle it has not handed over; finally then
            // releases loads discarded by cancellation, destruction or newer content.
            bool loadedImageMustBeReleased = false;
            try
            {
                var sprite = await AddressablesLoader.LoadAssetAsync<Sprite>(content.ImageAddress);
                loadedImageMustBeReleased = true;
                token.ThrowIfCancellationRequested();
                if (!this || version != _version)
                {
                    return;
                }

                _imageBody.sprite = sprite;
                // A null sprite converts to false, hiding both the image component and its object.
                _imageBody.enabled = sprite;
                _imageBody.gameObject.SetActive(sprite);
                _loadedImageAddress = content.ImageAddress;
                loadedImageMustBeReleased = false;
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception exception)
            {
                // A failure after cancellation surfaces as cancellation rather than a warning, and
                // failures of superseded loads are not logged.
                token.ThrowIfCancellationRequested();
                if (this && version == _version)
                {
                    Debug.LogWarning($"Failed to load Tips image: {content.ImageAddress}\n{exception}", this);
                }
            }
            finally
            {
                if (loadedImageMustBeReleased)
                {
                    AddressablesLoader.Release(content.ImageAddress);
                }
            }
        }

        public void Clear()
        {
            _bodyBinding?.Clear();
            // Bumping the version first invalidates any in-flight PrepareAsync before its image
            // could be assigned.
            _version++;
            if (!string.IsNullOrEmpty(_loadedImageAddress))
            {
                AddressablesLoader.Release(_loadedImageAddress);
            }
            _loadedImageAddress = null;

            if (!_imageBody)
            {
                return;
            }

            _imageBody.sprite = null;
            _imageBody.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            Clear();
        }
    }
}
