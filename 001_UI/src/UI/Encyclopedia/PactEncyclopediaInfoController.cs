/*
 * Owns one lazily built tooltip for pact info references on the encyclopedia page. Show fills the
 * tooltip for a reference and places it at the cursor, and skips the work when that same reference
 * is already visible. RequestHide only stamps a time. LateUpdate clears the tooltip once a short
 * grace period has passed, unless a Show in between cancelled the request. The tooltip is created
 * through UIInputFactory under a generation owner: the injected one if InitializeGenerationOwner
 * ran, otherwise the one from _generationView. Harvestable references also show a name view found
 * inside the tooltip.
 */
using System;
using Harvestable;
using UI.Information;
using UI.Information.Hover;
using UI.Interaction;
using UnityEngine;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Owns the only tooltip instance created by the Patron information page.
    /// Description links and descendant icons call back into this controller.
    /// </summary>
    public sealed class PactEncyclopediaInfoController : MonoBehaviour, IUIInputGeneratedOwner
    {
        /// <summary>
        /// Fallback source of the generation owner when none was injected.
        /// </summary>
        [SerializeField]
        private UIInputView _generationView;

        private UIInputOwner _generatedOwner;

        /// <summary>
        /// Measured against unscaled time, so a zero timeScale does not stall hiding.
        /// </summary>
        private const double HideGraceSeconds = 0.05;

        [SerializeField] private RectTransform _canvasRoot;
        [SerializeField] private GameObject _tooltipPrefab;

        private InfoPrefabController _tooltipInstance;
        private EncyclopediaHarvestableNameView _harvestableNameView;
        /// <summary>
        /// The reference currently shown. Show compares it to skip rebuilding, and Clear resets it
        /// to null.
        /// </summary>
        private Pact.PactInfoReference? _activeReference;
        private double _hideRequestedAt;
        private bool _hideRequested;

        /// <summary>
        /// The injected owner wins; otherwise _generationView must be assigned before the tooltip
        /// is first created.
        /// </summary>
        private UIInputOwner GenerationOwner => _generatedOwner ?? _generationView.GenerationOwner;

        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            if (owner == null) throw new System.ArgumentNullException(nameof(owner));
            owner.Validate();
            _generatedOwner = owner;
        }

        public bool IsConfigured => _canvasRoot && _tooltipPrefab;

        public void Initialize()
        {
            if (!IsConfigured)
                throw new InvalidOperationException("PactEncyclopediaInfoController dependencies are not assigned.");
            // Builds the tooltip eagerly; Clear then leaves it hidden.
            EnsureTooltipInstance();
            Clear();
        }

        public void Show(Pact.PactInfoReference reference, Vector2 cursorPosition)
        {
            EnsureTooltipInstance();
            // Cancelling a pending hide first means a repeated Show for the same reference keeps
            // the tooltip open.
            _hideRequested = false;

            // Same reference already visible: no refill and no reposition, so the tooltip does not
            // jump while the pointer stays on one link.
            if (_activeReference.HasValue &&
                _activeReference.Value.Equals(reference) &&
                _tooltipInstance.gameObject.activeSelf)
            {
                return;
            }

            // If the tooltip rejects the reference, it is hidden and the active reference is
            // dropped instead of showing old content.
            if (!_tooltipInstance.SetTypedInfo(reference, InfoDisplayContext.Catalog))
            {
                Clear();
                return;
            }

            BindHarvestableName(reference);
            _activeReference = reference;
            // Last sibling, so it draws above the other children of its parent.
            _tooltipInstance.transform.SetAsLastSibling();
            _tooltipInstance.SetActive(true);
            _tooltipInstance.PositionSetting(cursorPosition);
        }

        /// <summary>
        /// Small hover gaps are normal between an icon and the tooltip below it.
        /// A delayed arbiter lets the other surface request a new tooltip first, so the
        /// window never blinks while moving the pointer between child surfaces.
        /// </summary>
        public void RequestHide()
        {
            // Does nothing when no tooltip exists or it is already hidden, so no request lingers.
            if (!_tooltipInstance || !_tooltipInstance.gameObject.activeSelf)
                return;
            _hideRequested = true;
            // Example: a request at 10.00 s is ignored by LateUpdate at 10.03 s and acted on at
            // 10.06 s; a Show at 10.02 s would reset _hideRequested and keep it open.
            _hideRequestedAt = Time.unscaledTimeAsDouble;
        }

        public void Clear()
        {
            _hideRequested = false;
            _activeReference = null;
            if (_harvestableNameView)
                _harvestableNameView.SetVisible(false);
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

            if (Time.unscaledTimeAsDouble - _hideRequestedAt < HideGraceSeconds)
                return;

            // If AllowClose is false, the request stays pending and is checked again every frame.
            if (_tooltipInstance.AllowClose)
                Clear();
        }

        private void EnsureTooltipInstance()
        {
            if (_tooltipInstance)
                return;
            if (!IsConfigured)
                throw new InvalidOperationException("PactEncyclopediaInfoController dependencies are not assigned.");

            var instance = UIInputFactory.Create(GenerationOwner, _tooltipPrefab, _canvasRoot, false);
            instance.name = "PactEncyclopediaInfoTooltip";
            _tooltipInstance = instance.GetComponent<InfoPrefabController>();
            // A prefab without InfoPrefabController is destroyed before throwing, so no stray
            // object is left.
            if (!_tooltipInstance)
            {
                DestroyRuntime(instance);
                throw new InvalidOperationException(
                    "The PagePact tooltip prefab has no InfoPrefabController.");
            }
            // Searches inactive children too; the name view may be missing, and every use checks
            // for it.
            _harvestableNameView = instance.GetComponentInChildren<EncyclopediaHarvestableNameView>(true);
            _tooltipInstance.SetParams(_canvasRoot);
            _tooltipInstance.SetActive(false);
        }

        private void BindHarvestableName(Pact.PactInfoReference reference)
        {
            if (!_harvestableNameView)
                return;

            // The name view is visible only for Harvestable references. It is rebound only when
            // StableID parses with Enum.TryParse, which is case-sensitive here and also accepts
            // numeric strings.
            bool authored = reference.Kind == Pact.PactInfoReferenceKind.Harvestable;
            _harvestableNameView.SetVisible(authored);
            if (authored &&
                System.Enum.TryParse(reference.StableID, out HarvestableType type))
            {
                _harvestableNameView.Bind(type);
            }
        }

        private static void DestroyRuntime(GameObject instance)
        {
            if (!instance)
                return;
            // Deactivated first because Destroy is deferred to the end of the frame.
            // DestroyImmediate is used outside play mode.
            instance.SetActive(false);
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(instance);
            else
                UnityEngine.Object.DestroyImmediate(instance);
        }

        /// <summary>
        /// Hides the tooltip but keeps the instance for reuse.
        /// </summary>
        private void OnDisable() => Clear();

        private void OnDestroy()
        {
            // Destroys the tooltip this controller created and drops both cached references.
            if (_tooltipInstance)
                DestroyRuntime(_tooltipInstance.gameObject);
            _tooltipInstance = null;
            _harvestableNameView = null;
        }

    }
}
