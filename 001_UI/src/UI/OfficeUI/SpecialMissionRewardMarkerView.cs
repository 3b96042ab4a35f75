/*
 * Makes a mission marker respond to pointer hover with its special mission rewards. Configure
 * stores the snapshot, the shared hover presenter and the alignment target, and tints the marker
 * image. On hover the presenter lists unacquired rewards; when there are none, a local no-rewards
 * description appears instead. Pointer exit, disabling and reconfiguring close both.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.OfficeUI
{
    [DisallowMultipleComponent]
    public sealed class SpecialMissionRewardMarkerView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] Image _markerImage;
        [SerializeField] Shadow _markerShadow;
        [SerializeField] GameObject _descriptionRoot;
        [SerializeField] TextMeshProUGUI _descriptionText;

        /// <summary>
        /// Captured once, before any tint is applied, so later Configure calls can restore the
        /// original color.
        /// </summary>
        Color _defaultMarkerColor;
        bool _hasDefaultMarkerColor;
        SpecialMissionRewardSnapshot _snapshot;
        SpecialMissionRewardHoverPresenter _hoverPresenter;
        RectTransform _alignmentTarget;

        void Awake()
        {
            CaptureDefaultMarkerColor();
            HideDescriptionFromPresenter();
        }

        public void Configure(
            SpecialMissionRewardSnapshot snapshot,
            SpecialMissionRewardHoverPresenter hoverPresenter,
            RectTransform alignmentTarget)
        {
            CaptureDefaultMarkerColor();
            // Releases the presenter and closes the description before the snapshot is replaced.
            Hide();
            _snapshot = snapshot;
            _hoverPresenter = hoverPresenter;
            _alignmentTarget = alignmentTarget;
            if (_markerImage)
            {
                _markerImage.raycastTarget = true;
                // Default color when rewards remain or no shadow is assigned; otherwise the
                // shadow's effect color marks the mission as fully rewarded.
                _markerImage.color = snapshot?.HasUnacquiredRewards == true || !_markerShadow
                    ? _defaultMarkerColor
                    : _markerShadow.effectColor;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Unconfigured markers ignore hover.
            if (_snapshot == null)
            {
                return;
            }

            HideDescriptionFromPresenter();
            if (_snapshot.HasUnacquiredRewards)
            {
                _hoverPresenter?.Show(this, _snapshot, _alignmentTarget);
                return;
            }

            // Clears the panel regardless of which marker owns it, so only the description is
            // visible.
            _hoverPresenter?.HideAll();
            if (_descriptionText)
            {
                _descriptionText.text = _snapshot.GetNoRewardsDescriptionText();
            }
            if (_descriptionRoot)
            {
                _descriptionRoot.SetActive(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Hide();
        }

        public void Hide()
        {
            if (_descriptionRoot)
            {
                _descriptionRoot.SetActive(false);
            }
            _hoverPresenter?.Hide(this);
        }

        /// <summary>
        /// Touches only the description, never the presenter, so the presenter can call it from
        /// Show and HideAll without calling back into itself.
        /// </summary>
        internal void HideDescriptionFromPresenter()
        {
            if (_descriptionRoot)
            {
                _descriptionRoot.SetActive(false);
            }
        }

        void CaptureDefaultMarkerColor()
        {
            if (_hasDefaultMarkerColor || !_markerImage)
            {
                return;
            }
            _defaultMarkerColor = _markerImage.color;
            _hasDefaultMarkerColor = true;
        }

        /// <summary>
        /// Disabling the marker also releases the presenter if this marker owned it.
        /// </summary>
        void OnDisable()
        {
            Hide();
        }
    }
}
