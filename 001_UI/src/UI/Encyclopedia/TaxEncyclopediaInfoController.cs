/*
 * Manages a single tooltip for the tax encyclopedia, created lazily under the canvas root. Show
 * fills the tooltip for a link ID and moves it to the cursor, while RequestHide only records the
 * time of the request. LateUpdate clears the tooltip once the grace period has passed with no
 * later Show and the tooltip allows closing. Clear, which also runs on disable, hides the tooltip
 * and forgets the link, and OnDestroy destroys the created instance.
 */
using System;
using UI.Information.Hover;
using UI.Interaction;
using UnityEngine;

namespace UI.Encyclopedia
{
    public sealed class TaxEncyclopediaInfoController : MonoBehaviour, IUIInputGeneratedOwner
    {
        /// <summary>
        /// A hide request must be at least this many unscaled seconds old before LateUpdate acts on
        /// it, and a Show within that window cancels the request.
        /// </summary>
        [SerializeField] UIInputView _generationView; private UIInputOwner _generatedOwner;        private const double HideGraceSeconds = 0.05d;

        [SerializeField] private RectTransform _canvasRoot;
        [SerializeField] private GameObject _tooltipPrefab;

        private InfoPrefabController _tooltipInstance;
        private string _activeLinkID;
        private double _hideRequestedAt;
        private bool _hideRequested;

        /// <summary>
        /// A generation owner supplied through InitializeGenerationOwner takes priority, and the
        /// serialized view's owner is used only as a fallback.
        /// </summary>
        UIInputOwner GenerationOwner => _generatedOwner == null ? _generationView.GenerationOwner : _generatedOwner;
        public void InitializeGenerationOwner(UIInputOwner owner) { if (owner == null) throw new ArgumentNullException(nameof(owner)); owner.Validate(); _generatedOwner = owner; }
        public bool IsConfigured =>
            _canvasRoot && _tooltipPrefab;

        public void Initialize()
        {
            if (!IsConfigured)
            {
                throw new InvalidOperationException(
                    "TaxEncyclopediaInfoController dependencies are not assigned.");
            }

            Clear();
        }

        public void Show(string linkID, Vector2 cursorPosition)
        {
            // A blank link ID counts as leaving the link, so it starts a delayed hide rather than
            // showing anything.
            if (string.IsNullOrWhiteSpace(linkID))
            {
                RequestHide();
                return;
            }

            EnsureTooltipInstance();
            // Cancels any pending hide, so moving straight from one link to another does not close
            // the tooltip.
            _hideRequested = false;
            // Content is reloaded only for a different link or a hidden tooltip, so repeated Show
            // calls for the same link only reposition it.
            if (!string.Equals(_activeLinkID, linkID, StringComparison.Ordinal) ||
                !_tooltipInstance.gameObject.activeSelf)
            {
                _tooltipInstance.SetInfo(
                    linkID,
                    Information.InfoDisplayContext.Catalog);
                _activeLinkID = linkID;
                // Moving the tooltip to the last sibling draws it above the canvas root's other
                // children.
                _tooltipInstance.transform.SetAsLastSibling();
                _tooltipInstance.SetActive(true);
            }

            _tooltipInstance.PositionSetting(cursorPosition);
        }

        public void RequestHide()
        {
            // With no tooltip, or a hidden one, there is nothing to hide, so no timestamp is
            // recorded.
            if (!_tooltipInstance ||
                !_tooltipInstance.gameObject.activeSelf)
            {
                return;
            }

            _hideRequested = true;
            _hideRequestedAt = Time.unscaledTimeAsDouble;
        }

        public void Clear()
        {
            _hideRequested = false;
            _activeLinkID = null;
            if (_tooltipInstance)
                _tooltipInstance.SetActive(false);
        }

        private void LateUpdate()
        {
            if (!_hideRequested ||
                !_tooltipInstance ||
                !_tooltipInstance.gameObject.activeSelf)
            {
                return;
            }

            // For example, a request at 10.00 s waits at 10.03 s, because 0.03 is less than 0.05,
            // and is acted on at 10.06 s.
            if (Time.unscaledTimeAsDouble - _hideRequestedAt <
                HideGraceSeconds)
            {
                return;
            }

            // If AllowClose is false, the request stays pending and is checked again every frame.
            if (_tooltipInstance.AllowClose)
                Clear();
        }

        private void EnsureTooltipInstance()
        {
            if (_tooltipInstance)
                return;
            if (!IsConfigured)
            {
                throw new InvalidOperationException(
                    "TaxEncyclopediaInfoController dependencies are not assigned.");
            }

            var instance = UIInputFactory.Create(GenerationOwner,_tooltipPrefab,_canvasRoot,worldPositionStays:false);
            instance.name = "TaxEncyclopediaInfoTooltip";
            _tooltipInstance =
                instance.GetComponent<InfoPrefabController>();
            // A prefab without InfoPrefabController leaves no stray instance, because the instance
            // is destroyed before the exception is thrown.
            if (!_tooltipInstance)
            {
                DestroyRuntime(instance);
                throw new InvalidOperationException(
                    "The PageTax tooltip prefab has no " +
                    "InfoPrefabController.");
            }

            _tooltipInstance.SetParams(_canvasRoot);
            // The tooltip starts hidden, and only Show activates it.
            _tooltipInstance.SetActive(false);
        }

        private static void DestroyRuntime(GameObject instance)
        {
            if (!instance)
                return;
            instance.SetActive(false);
            // Destroy is used in play mode, while edit mode needs DestroyImmediate because
            // deferred destruction is not available outside play mode.
            if (Application.isPlaying)
                Destroy(instance);
            else
                DestroyImmediate(instance);
        }

        /// <summary>
        /// Disabling the controller hides the tooltip and drops any pending hide, so nothing
        /// lingers when the page is switched off.
        /// </summary>
        private void OnDisable() => Clear();

        private void OnDestroy()
        {
            if (_tooltipInstance)
                DestroyRuntime(_tooltipInstance.gameObject);
            _tooltipInstance = null;
        }
    }
}
