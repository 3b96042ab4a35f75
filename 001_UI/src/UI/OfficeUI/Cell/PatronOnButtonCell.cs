/*
 * Button with a patron face that alternates between a filled look and a missing look. Each click
 * flips the internal flag and then calls the remove callback given to Initialize; SetPatronSprite
 * only swaps the face sprite.
 */
using System;
using BaseSystem;
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI.Cell
{
    public class PatronOnButtonCell : MonoBehaviour
    {
        [SerializeField] private GameObject _missing;
        [SerializeField] private Image _face;
        [SerializeField] private Button _button;

        private bool _isSelected;

        public void Initialize(Action removeAction)
        {
            _button.onClick.AddListener(() =>
            {
                SwitchIsSelected();
                removeAction();
            });
        }

        public void SetPatronSprite(Patron patron)
        {
            _face.sprite = Patrons.GetFaceIcon(patron);
        }

        private void SwitchIsSelected()
        {
            // The flag starts false, so the first click makes it true: the missing marker is
            // hidden, the face is shown and the button is interactable. A second click reverts all
            // three.
            _isSelected = !_isSelected;
            _missing.SetActive(_isSelected == false);
            _face.enabled = _isSelected;
            _button.interactable = _isSelected;
        }
    }
}
