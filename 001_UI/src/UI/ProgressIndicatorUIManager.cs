/*
 * Shows a row of indicator images in a grid and removes one each time Progress is called. The
 * grid's first child is used as a template that Initialize hides and that Initialize and
 * AddIndicator copy into new indicators. The sprite last chosen is remembered so that copies made
 * later match it. SetSprite applies one sprite to the source image, the template and every
 * indicator, while SetSprites assigns a sprite per indicator position.
 */
using System.Collections.Generic;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class ProgressIndicatorUIManager : MonoBehaviour
    {
        /// <summary>
        /// Image that mirrors the chosen sprite; its sprite is also the default when none has been
        /// chosen yet.
        /// </summary>
        [SerializeField] private Image _imageSyncFrom;
        [SerializeField] private GridLayoutGroup _gridLayout;
        private List<Image> _images;
        /// <summary>
        /// The sprite last chosen; null until SetSprite, SetSprites or Initialize supplies one.
        /// </summary>
        private Sprite _currentSprite;

        public void Progress()
        {
            if (_images == null || _images.Count == 0) return;

            // The front entry is removed first, so indicators disappear in the order they were
            // created.
            var img = _images[0];
            _images.RemoveAt(0);
            Destroy(img.gameObject);
        }

        public void AddIndicator(int count)
        {
            if (count <= 0) return;

            _images ??= new List<Image>();
            var original = _gridLayout.transform.GetChild(0).GetComponent<Image>();
            if (_currentSprite)
            {
                original.sprite = _currentSprite;
            }

            for (var i = 0; i < count; i++)
            {
                // New indicators are appended after existing ones and activated explicitly,
                // because the template is inactive after Initialize.
                var img = original.CreateDisplay(_gridLayout.transform);
                _images.Add(img);
                if (_currentSprite)
                {
                    img.sprite = _currentSprite;
                }

                img.gameObject.SetActive(true);
            }
        }

        public void SetSprite(Sprite sprite)
        {
            // A null sprite is ignored and leaves everything as it is.
            if (!sprite)
                return;

            _currentSprite = sprite;

            if (_imageSyncFrom)
            {
                _imageSyncFrom.sprite = sprite;
            }

            var original = _gridLayout.transform.GetChild(0).GetComponent<Image>();
            if (original)
            {
                original.sprite = sprite;
            }

            if (_images == null)
                return;

            foreach (var img in _images)
            {
                // Destroyed entries are skipped by the Unity null check.
                if (img)
                {
                    img.sprite = sprite;
                }
            }
        }

        public void SetSprites(IReadOnlyList<Sprite> spritesByPaymentOffset)
        {
            if (spritesByPaymentOffset == null || spritesByPaymentOffset.Count <= 0)
                return;

            var firstSprite = spritesByPaymentOffset[0];
            // Only the first sprite becomes the remembered sprite, so indicators added later use
            // it.
            if (firstSprite)
            {
                _currentSprite = firstSprite;
                if (_imageSyncFrom)
                {
                    _imageSyncFrom.sprite = firstSprite;
                }
            }

            var original = _gridLayout.transform.GetChild(0).GetComponent<Image>();
            if (original && firstSprite)
            {
                original.sprite = firstSprite;
            }

            if (_images == null)
                return;

            // Sprites pair with indicators by position, and extras on either side are left alone.
            // For example, 5 indicators and 3 sprites update only indicators 0 to 2.
            var count = Mathf.Min(_images.Count, spritesByPaymentOffset.Count);
            for (var i = 0; i < count; i++)
            {
                var img = _images[i];
                var sprite = spritesByPaymentOffset[i];
                if (img && sprite)
                {
                    img.sprite = sprite;
                }
            }
        }

        public void Initialize(int countProgress)
        {
            // Previous indicators are destroyed so the list starts over.
            if (_images != null)
            {
                foreach (var image in _images)
                {
                    Destroy(image.gameObject);
                }
            }

            var original = _gridLayout.transform.GetChild(0).GetComponent<Image>();
            original.gameObject.SetActive(false);
            _images = new List<Image>(countProgress);
            // With a count of zero or less the list stays empty, so Progress does nothing.
            if (countProgress <= 0) return;

            // A sprite chosen earlier is kept; otherwise the source image's sprite is used.
            _currentSprite = _currentSprite ? _currentSprite : _imageSyncFrom.sprite;
            original.sprite = _currentSprite;
            for (var i = 0; i < countProgress; i++)
            {
                var img = original.CreateDisplay(_gridLayout.transform);
                _images.Add(img);
                img.gameObject.SetActive(true);
            }
        }
    }
}
