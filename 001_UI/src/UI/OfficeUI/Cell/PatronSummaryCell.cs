/*
 * Base cell that renders a patron's info panels, portrait and demand tag, each only when its
 * serialized reference is assigned. SetPatron uses the face icon catalog with the "normal"
 * expression and falls back to the plain face icon when no catalog is set. Start hides the info
 * panels until something shows them, and subclasses override SetPatron and call HideInfo for empty
 * states.
 */
using BaseSystem;
using UI.Information;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI.Cell
{
    public class PatronSummaryCell : MonoBehaviour
    {
        [SerializeField] private FamPatronInfo _patronInfo;
        [SerializeField] private FamPatronInfo _famInfo;
        [SerializeField] private Image _patronPortrait;
        [SerializeField] private FaceIconCatalog _faceIconCatalog;
        [SerializeField] private Toggle _toggleHasDemandTag;
        [SerializeField] private Image _imageDemandTag;

        private void Start()
        {
            HideInfo();
        }

        protected void HideInfo()
        {
            if (_patronInfo)
            { 
                // Deactivates the parent rather than the info itself, so the whole panel, siblings
                // included, disappears.
                _patronInfo.transform.parent.gameObject.SetActive(false);
            }

            if (_famInfo)
            {
                _famInfo.transform.parent?.gameObject.SetActive(false);
            }
        }

        public virtual void SetPatron(Patron patron)
        {
            if (_patronInfo)
            {
                _patronInfo.SetPatron(patron);
            }

            if (_famInfo)
            {
                _famInfo.SetFam(Patrons.FAM[patron]);
            }

            if (_faceIconCatalog)
            {
                FaceIconImagePresenter.Set(
                    _patronPortrait,
                    _faceIconCatalog,
                    FaceIconName.Create(patron, "normal"));
            }
            else
            {
                var sprite = Patrons.GetFaceIcon(patron);
                _patronPortrait.sprite = sprite;
                // The sprite converts to bool through Unity's object check, so a missing face icon
                // disables the image instead of drawing it with no sprite.
                _patronPortrait.enabled = sprite;
            }

            if (_imageDemandTag)
            {
                var sprite = Items.Tag.TagParamGetter.GetSprite(Patrons.TAG[patron]);
                _imageDemandTag.sprite = sprite;
            }
        }

        public void SetHasDemandTagToggleState(bool hasDemandTag)
        {
            // A missing toggle makes this a no-op; GetToggleState has no such check and needs the
            // toggle assigned.
            if (!_toggleHasDemandTag)
            {
                return;
            }
            _toggleHasDemandTag.isOn = hasDemandTag;
        }

        public bool GetToggleState()
        {
            return _toggleHasDemandTag.isOn;
        }
    }
}
