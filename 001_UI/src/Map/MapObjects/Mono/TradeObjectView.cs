/*
 * Displays a trade on the map through one of three templates: a basic reward icon, a recipe
 * thumbnail or a pact sprite. Each Show method activates and fills its template. On the first
 * successful call it destroys the other two templates for good, so later calls can only use the
 * kept one. SetCompleted swaps the active template for a completion icon. SetDiscoveryColorRgb
 * tints sprites gathered lazily from the active template and that icon. Raycast targets are
 * switched off in Awake and in OnValidate.
 */
using System;
using System.Collections.Generic;
using Items.Craft;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;

namespace Map.MapObjects.Mono
{
    public class TradeObjectView : MonoBehaviour, IMapObjectDiscoveryColorTarget
    {
        [SerializeField] private Canvas _previewCanvas;
        [SerializeField] private GameObject _basicTemplate;
        [SerializeField] private Image _basicRewardIcon;
        [SerializeField] private GameObject _recipeTemplate;
        [SerializeField] private CellRecipeThumbnailComponents _recipeThumbnail;
        [SerializeField] private GameObject _pactTemplate;
        [SerializeField] private Image _pactSprite;
        [SerializeField] private GameObject _completeIcon;
        /// <summary>
        /// Extra graphics whose raycast target is switched off together with the two reward images.
        /// </summary>
        [SerializeField] private List<Graphic> _raycastTargets = new();

        /// <summary>
        /// Template chosen by the last Show call, or null after Clear.
        /// </summary>
        private GameObject _activeTemplate;
        /// <summary>
        /// Set once unused templates are destroyed and never reset, so pruning happens at most once
        /// per instance.
        /// </summary>
        private bool _destroyedUnusedTemplates;
        /// <summary>
        /// Cached images for discovery tinting. It is cleared whenever the active template changes,
        /// so the images are collected again.
        /// </summary>
        private Image[] _discoveryImages;

        private void Awake()
        {
            DisableRaycastTargets();
            HideAllTemplates();
            // No template is active yet, so this only hides the complete icon.
            SetCompleted(false);
        }

        private void OnValidate()
        {
            // OnValidate also reapplies the raycast and canvas settings whenever values change in
            // the Inspector.
            DisableRaycastTargets();
        }

        public void ShowBasic(Sprite rewardSprite)
        {
            ShowTemplate(_basicTemplate);
            // A null sprite hides the icon object rather than showing an empty image.
            SetImage(_basicRewardIcon, rewardSprite, rewardSprite != null);
            // After the first Show, the other templates and their fields are nulled, so calling a
            // different Show later activates nothing.
            DestroyUnusedTemplates(_basicTemplate);
        }

        public void ShowRecipe(Recipe recipe)
        {
            ShowTemplate(_recipeTemplate);
            // After pruning, _recipeThumbnail may be null, and the null-conditional then skips it.
            _recipeThumbnail?.SetRecipe(recipe);
            DestroyUnusedTemplates(_recipeTemplate);
        }

        public void ShowPact(Sprite pactSprite)
        {
            ShowTemplate(_pactTemplate);
            SetImage(_pactSprite, pactSprite, pactSprite != null);
            DestroyUnusedTemplates(_pactTemplate);
        }

        public void SetCompleted(bool isCompleted)
        {
            // True hides the active template and shows the complete icon; false reverses that.
            if (_activeTemplate) _activeTemplate.SetActive(!isCompleted);
            if (_completeIcon) _completeIcon.SetActive(isCompleted);
        }

        public void Clear()
        {
            SetImage(_basicRewardIcon, null, false);
            _recipeThumbnail?.Clear();
            SetImage(_pactSprite, null, false);
            // Clear leaves the templates where they are and does not undo an earlier pruning.
            _activeTemplate = null;
            _discoveryImages = null;
            HideAllTemplates();
            SetCompleted(false);
        }

        public void SetDiscoveryColorRgb(Color color)
        {
            // Collected on first use, so the set matches the template that is active at that time.
            if (_discoveryImages == null)
            {
                _discoveryImages = CollectDiscoveryImages();
            }

            foreach (var image in _discoveryImages)
            {
                MapObjectDiscoveryColorUtility.ApplyTo(image, color);
            }
        }

        private void ShowTemplate(GameObject template)
        {
            HideAllTemplates();
            _activeTemplate = template;
            _discoveryImages = null;
            if (_activeTemplate) _activeTemplate.SetActive(true);
            SetCompleted(false);
        }

        private Image[] CollectDiscoveryImages()
        {
            // With no active template the result is empty, so tinting does nothing, not even for
            // the complete icon.
            if (!_activeTemplate) return Array.Empty<Image>();

            var images = _activeTemplate.GetComponentsInChildren<Image>(true);
            // The extra slot leaves room for the complete icon.
            var targets = new List<Image>(images.Length + 1);

            foreach (var image in images)
            {
                // Images without a sprite are not tinted.
                if (image && image.sprite) targets.Add(image);
            }

            if (_completeIcon && _completeIcon.TryGetComponent(out Image completeImage) && completeImage.sprite)
            {
                targets.Add(completeImage);
            }

            return targets.ToArray();
        }

        private void HideAllTemplates()
        {
            if (_basicTemplate) _basicTemplate.SetActive(false);
            if (_recipeTemplate) _recipeTemplate.SetActive(false);
            if (_pactTemplate) _pactTemplate.SetActive(false);
        }

        private static void SetImage(Image image, Sprite sprite, bool isVisible)
        {
            if (!image) return;

            image.sprite = sprite;
            image.preserveAspect = true;
            // Raycast is turned off again each time an image is set.
            image.raycastTarget = false;
            image.gameObject.SetActive(isVisible);
        }

        private void DestroyUnusedTemplates(GameObject keepTemplate)
        {
            if (_destroyedUnusedTemplates) return;
            // With no template to keep, nothing is destroyed and pruning is not marked done, so a
            // later Show can still prune.
            if (!keepTemplate) return;

            if (_basicTemplate && _basicTemplate != keepTemplate)
            {
                DestroyTemplate(_basicTemplate);
                _basicTemplate = null;
                _basicRewardIcon = null;
            }

            if (_recipeTemplate && _recipeTemplate != keepTemplate)
            {
                DestroyTemplate(_recipeTemplate);
                _recipeTemplate = null;
                _recipeThumbnail = null;
            }

            if (_pactTemplate && _pactTemplate != keepTemplate)
            {
                DestroyTemplate(_pactTemplate);
                _pactTemplate = null;
                _pactSprite = null;
            }

            _destroyedUnusedTemplates = true;
        }

        private static void DestroyTemplate(GameObject target)
        {
            if (!target) return;

            // Outside play mode the template is only deactivated, although the caller still nulls
            // its fields.
            if (!Application.isPlaying)
            {
                target.SetActive(false);
                return;
            }

            Destroy(target);
        }

        private void DisableRaycastTargets()
        {
            if (_previewCanvas)
            {
                // The preview canvas is forced into world space with its own sorting order.
                _previewCanvas.renderMode = RenderMode.WorldSpace;
                _previewCanvas.overrideSorting = true;
            }

            SetRaycastTarget(_basicRewardIcon, false);
            SetRaycastTarget(_pactSprite, false);
            foreach (var graphic in _raycastTargets) SetRaycastTarget(graphic, false);
        }

        private static void SetRaycastTarget(Graphic graphic, bool isRaycastTarget)
        {
            if (!graphic) return;
            graphic.raycastTarget = isRaycastTarget;
        }
    }
}
