/*
 * One selectable patron entry in a selection list. Initialize stores the patron and a selection
 * callback, wires the unlock-perk hover to the locked portrait, fills the embedded summary cell
 * and connects every select button to OnClick, then calls RefreshAvailability. A patron is
 * selectable only if CanSelectPatron passes, and clicks on other patrons are dropped before the
 * callback. The caller owns the selection state and reports it back through SetSelected, while
 * OnChangeLand pushes the demand-tag flag into the summary toggle.
 */
using System;
using BaseSystem;
using UI.Information;
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI.Cell
{
    public class PatronSelectionCell : MonoBehaviour
    {
        [SerializeField] private GameObject _canSelect;
        [SerializeField] private GameObject _invalid;
        [SerializeField] private GameObject _imageLimit;
        [SerializeField] private PatronSummaryCell _patronSummaryCell;
        [SerializeField] private Image _lockedPortrait;
        [SerializeField] private Image _lockedPointerReceiver;
        [SerializeField] private UnlockPerkHoverTrigger _unlockPerkHoverTrigger;
        private PatronLockedPortraitVisual _lockedPortraitVisual;
        private Func<bool> _canShowUnlockHint;
        /// <summary>
        /// Last value passed to OnChangeLand; every RefreshAvailability reapplies it to the summary
        /// toggle.
        /// </summary>
        private bool _hasDemandTag;
        [SerializeField] private Button[] _buttonSelect;
        [SerializeField] private GameObject _selected;
        public Patron Patron { get; private set; }
        private Action<Patron> _onSwitchSelected;
        private bool _isSelected;

        public void Initialize(
            Patron patron,
            Action<Patron> onSwitchSelected,
            UnlockPerkHoverPresenter presenter,
            Func<bool> canShowUnlockHint)
        {
            Patron = patron;
            _onSwitchSelected = onSwitchSelected;
            _canShowUnlockHint = canShowUnlockHint;
            // Created only on the first Initialize, so repeated initialization reuses the same
            // visual.
            _lockedPortraitVisual ??= new PatronLockedPortraitVisual(_lockedPortrait);
            _unlockPerkHoverTrigger.ConfigurePointerReceiver(_lockedPointerReceiver);
            _unlockPerkHoverTrigger.Configure(
                presenter,
                GetUnlockPerkHoverContent);
            _patronSummaryCell.SetPatron(Patron);
            foreach (var button in _buttonSelect)
            {
                button.onClick.AddListener(OnClick);
            }

            RefreshAvailability();
        }

        public void OnChangeLand(bool hasDemandTag)
        {
            _hasDemandTag = hasDemandTag;
            RefreshAvailability();
        }

        public bool GetToggleState()
        {
            return _patronSummaryCell.GetToggleState();
        }

        private void OnClick()
        {
            // The rule is re-checked at click time because it reads shared patron state that may
            // have changed since the last RefreshAvailability.
            if (!CanSelectPatron(Patron))
            {
                return;
            }

            // The cell does not mark itself selected; the callback's owner decides and calls
            // SetSelected.
            _onSwitchSelected?.Invoke(Patron);
        }

        public void SetSelected(bool isSelected)
        {
            _isSelected = isSelected;
            RefreshSelectedView();
        }

        private void RefreshSelectedView()
        {
            _selected.SetActive(_isSelected);
        }

        public void SetImageLimit(bool isLimit)
        {
            // Reads _isSelected as it stands at call time, so the selected cell hides the limit
            // marker even at the limit: isLimit true with _isSelected true leaves the marker
            // inactive.
            _imageLimit.SetActive(isLimit && !_isSelected);
        }

        // 共通建築範囲に含まれない項目には条件を成立させない。
        public static bool CanSelectPatron(Patron patron)
        {
            // All three checks must hold, and evaluation stops at the first false one.
            return BuildContentPolicy.IsPatronIncluded(patron)
                   && Patrons.IsImplementedContactPatron(patron)
                   && Patrons.CAN_CONTACT_PATRONS.Contains(patron);
        }

        public void RefreshAvailability()
        {
            var canSelect = CanSelectPatron(Patron);

            _canSelect.SetActive(canSelect);
            _invalid.SetActive(!canSelect);
            // Null-conditional because the visual exists only after Initialize, while this method
            // is public.
            _lockedPortraitVisual?.SetHiddenSprite(
                Patrons.GetHiddenFaceIcon(Patron));
            _patronSummaryCell.SetHasDemandTagToggleState(_hasDemandTag);
            RefreshSelectedView();
            _unlockPerkHoverTrigger.Refresh();
        }

        private UnlockPerkHoverContent GetUnlockPerkHoverContent()
        {
            // With no hint callback, or when the callback returns false, the hover shows no
            // content whatever the lock state.
            if (_canShowUnlockHint == null || !_canShowUnlockHint())
            {
                return UnlockPerkHoverContent.None;
            }

            return UnlockPerkHoverContentResolver.ResolveLockedPatron(
                Patron,
                Patrons.CAN_CONTACT_PATRONS.Contains(Patron));
        }
    }
}
