/*
 * Receives pointer enter and exit on a Perk cell and asks the shared presenter to show or hide
 * content from a configured provider. Refresh makes the decision: it shows only when the component
 * is active, the pointer is inside and not occluded, and the provider returns showable content,
 * and it hides otherwise. When a pointer receiver is configured, Update re-checks occlusion each
 * frame while the pointer is inside and calls Refresh when the result flips. Nothing is shown
 * until Configure supplies a provider, because Refresh hides while the provider is null.
 */
using System;
using Sounds;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UI.Interaction;

namespace UI.Perks
{
    /// <summary>
    /// Hover receiver for unlock Perk cells.
    /// It requests content from the shared UnlockPerkHoverPresenter and never moves its owner.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UnlockPerkHoverTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private UnlockPerkHoverPresenter _presenter;

        /// <summary>
        /// Disabled in Awake; the hover sound is played by OnPointerEnter instead.
        /// </summary>
        [SerializeField]
        private EventTrigger _legacyHoverSoundTrigger;

        /// <summary>
        /// When unset, the trigger's own RectTransform is passed as the alignment target.
        /// </summary>
        [SerializeField]
        private RectTransform _horizontalAlignmentTarget;

        [SerializeField]
        private UnlockPerkHoverHorizontalAlignment _horizontalAlignment;

        [SerializeField]
        [Min(0f)]
        private float _horizontalGap;

        private readonly UIPointerRaycastQuery _pointerQuery = new UIPointerRaycastQuery();
        private Func<UnlockPerkHoverContent> _contentProvider;
        private bool _isPointerInside;
        private Graphic _pointerReceiver;
        private UIHoverRaycastScope _pointerScope;
        private PointerEventData _pointerEventData;
        /// <summary>
        /// Last occlusion result, compared in Update so Refresh runs only when it changes instead
        /// of every frame.
        /// </summary>
        private bool _wasPointerAllowed;

        private void Awake()
        {
            if (_legacyHoverSoundTrigger)
            {
                _legacyHoverSoundTrigger.enabled = false;
            }
        }

        private void Update()
        {
            if (!_pointerReceiver || !_isPointerInside)
            {
                return;
            }

            var isAllowed = IsPointerAllowed();
            if (isAllowed != _wasPointerAllowed)
            {
                Refresh();
            }
        }

        public void ConfigurePointerReceiver(Graphic receiver)
        {
            _pointerReceiver = receiver;
            _pointerScope = receiver ? UIHoverRaycastScope.ForGraphic(receiver) : null;
        }

        public bool ContainsContent(Transform target)
        {
            return _presenter && _presenter.ContainsContent(target);
        }

        /// <summary>
        /// Without a receiver there is no occlusion check and hover counts as allowed. Otherwise
        /// the current Pointer device is sampled when present, falling back to the last enter
        /// event's position, pointer id and display; with neither, hover is refused.
        /// </summary>
        private bool IsPointerAllowed()
        {
            if (!_pointerReceiver)
            {
                return true;
            }

            var pointer = Pointer.current;
            if (pointer == null && _pointerEventData == null)
            {
                return false;
            }

            var sample = pointer != null
                ? new UIPointerSample(pointer.position.ReadValue(), pointer.deviceId, pointer.displayIndex.ReadValue())
                : new UIPointerSample(_pointerEventData.position, _pointerEventData.pointerId, _pointerEventData.displayIndex);
            var snapshot = _pointerQuery.Capture(sample);
            // Hover is allowed only when UIHoverOcclusionPolicy returns Allowed for the captured
            // raycast snapshot within this receiver's scope.
            return UIHoverOcclusionPolicy.Evaluate(snapshot, _pointerScope) == UIHoverDecision.Allowed;
        }

        private void OnDisable()
        {
            _isPointerInside = false;
            // Hide is owner-checked, so disabling this trigger leaves another trigger's panel
            // alone.
            _presenter?.Hide(this);
        }

        /// <summary>
        /// Initializes the presenter first, so its content is hidden and its positions are cached
        /// before this Refresh may call Show.
        /// </summary>
        public void Configure(Func<UnlockPerkHoverContent> contentProvider)
        {
            _contentProvider = contentProvider;
            if (_presenter)
            {
                _presenter.Initialize();
            }

            Refresh();
        }

        public void Configure(UnlockPerkHoverPresenter presenter, Func<UnlockPerkHoverContent> contentProvider)
        {
            _presenter = presenter;
            Configure(contentProvider);
        }

        public void Refresh()
        {
            _wasPointerAllowed = IsPointerAllowed();
            if (!isActiveAndEnabled || !_isPointerInside || !_wasPointerAllowed || _contentProvider == null)
            {
                _presenter?.Hide(this);
                return;
            }

            var content = _contentProvider();
            if (!content.CanShow)
            {
                _presenter?.Hide(this);
                return;
            }

            // Show replaces whatever another trigger had showing, because the presenter keeps only
            // one owner.
            _presenter?.Show(
                this,
                content,
                _horizontalAlignmentTarget ? _horizontalAlignmentTarget : transform as RectTransform,
                _horizontalAlignment,
                _horizontalGap);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _pointerEventData = eventData;
            _isPointerInside = true;
            UISoundPlayer.Instance?.PlaySnapSE(true);
            Refresh();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // If another trigger has already taken over the presenter, this Hide is ignored, so
            // exit and enter events between neighbouring cells can arrive in either order without
            // hiding the newer panel.
            _isPointerInside = false;
            _presenter?.Hide(this);
        }

    }
}
