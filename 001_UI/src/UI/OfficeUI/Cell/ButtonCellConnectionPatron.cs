/*
 * Portrait button for one patron in a connection list. Initialize stores the patron, sets the face
 * and hidden-face sprites and wires the unlock-perk hover to a content callback. RefreshUI then
 * uses membership in Patrons.CAN_CONTACT_PATRONS to choose between the unlocked and locked
 * portrait and to decide whether the button can be clicked. ConfigureInput hands the button to the
 * input view, with this cell as its operation context owner.
 */
using System;
using BaseSystem;
using UI.Interaction;
using UI.Perks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.OfficeUI.Cell
{
    public class ButtonCellConnectionPatron : MonoBehaviour, IUIOperationContextOwner
    {
        [SerializeField] private Image _image;
        [SerializeField] private Image _selected;
        [SerializeField] private Image _imageInvalid;
        [SerializeField] private UIOperationButton _button;
        [SerializeField] private UnlockPerkHoverTrigger _unlockPerkHoverTrigger;
        /// <summary>
        /// The object's identity serves as the operation context, and Initialize replaces it, so
        /// each initialization yields a distinct context.
        /// </summary>
        private object _inputContext = new object();
        public Button Button => _button;
        public object OperationContext => _inputContext;

        private Patron _patron;
        private PatronLockedPortraitVisual _lockedPortraitVisual;
        private bool _isSelected;
        
        public void ConfigureInput(UIInputView view)
        {
            _button.InitializeDynamic(view, this);
        }

        public void Initialize(Patron patron, UnlockPerkHoverPresenter unlockPerkHoverPresenter)
        {
            _inputContext = new object();
            _patron = patron;
            _unlockPerkHoverTrigger?.Configure(
                unlockPerkHoverPresenter,
                GetUnlockPerkHoverContent);
            _image.sprite = Patrons.GetFaceIcon(patron);
            // Created on the first Initialize and reused afterwards; later calls refresh only the
            // hidden sprite.
            _lockedPortraitVisual ??= new PatronLockedPortraitVisual(_imageInvalid);
            _lockedPortraitVisual.SetHiddenSprite(Patrons.GetHiddenFaceIcon(patron));

            RefreshUI();
            
            // パトロンボタン
            Button.onClick.AddListener(() =>
            {
                Select(true);
            });
            // New cells start without the highlight. A click turns it on, but nothing here turns
            // it off, so callers clear it through Select(false).
            Select(false);
        }

        private void RefreshUI()
        {
            var canShowUnlockedPortrait =
                Patrons.CAN_CONTACT_PATRONS.Contains(_patron);
                
            if (_image)
            {
                _image.gameObject.SetActive(canShowUnlockedPortrait);
            }

            if (_imageInvalid)
            {
                _imageInvalid.gameObject.SetActive(!canShowUnlockedPortrait);
            }

            // A patron outside the contactable set gets a non-interactable button, so the click
            // listener cannot fire for it.
            Button.interactable = canShowUnlockedPortrait;
            _unlockPerkHoverTrigger?.Refresh();
        }

        private UnlockPerkHoverContent GetUnlockPerkHoverContent()
        {
            // The hover trigger calls this when it needs content, so contact state is read then
            // rather than at Initialize.
            return UnlockPerkHoverContentResolver.ResolveLockedPatron(
                _patron,
                Patrons.CAN_CONTACT_PATRONS.Contains(_patron));
        }

        public void Select(bool isSelected)
        {
            _selected.gameObject.SetActive(isSelected);
        }
    }
}
