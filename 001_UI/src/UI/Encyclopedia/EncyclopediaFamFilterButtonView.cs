/*
 * Renders one fam filter button in the encyclopedia. It shows a face portrait, or a placeholder
 * when the fam type has no face sprite, plus a selection highlight. Initialize stores the entry's
 * catalyst item ID and a callback, and each click passes that ID back. SetSelected toggles the
 * highlight, and Dispose detaches the click listener and drops the callback.
 */
using System;
using Fams;
using UI.Interaction;
using UI.Perk;
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaFamFilterButtonView : MonoBehaviour
    {
        [SerializeField]
        private Button _button;

        [SerializeField]
        private Image _portrait;

        [SerializeField]
        private Image _selected;

        [SerializeField]
        private Image _missing;

        [SerializeField]
        private PerkPatronHotbarButtonBase _legacyPatronButton;

        [SerializeField]
        private UnlockPerkHoverTrigger _legacyUnlockHover;

        /// <summary>
        /// Catalyst item ID of the shown entry, which is the key the page uses to find the fam.
        /// </summary>
        private string _catalystItemID;
        private Action<string> _clicked;

        public Button Button => _button;

        /// <summary>
        /// Throws when any of the four required references is missing. The two legacy components
        /// are optional, and when assigned they are switched off.
        /// </summary>
        public void Initialize(FamEncyclopediaEntry entry, bool selected, Action<string> clicked)
        {
            if (!_button || !_portrait || !_selected || !_missing)
            {
                throw new InvalidOperationException("Fam filter button dependencies are not assigned.");
            }

            if (_legacyPatronButton)
            {
                _legacyPatronButton.enabled = false;
            }
            if (_legacyUnlockHover)
            {
                _legacyUnlockHover.enabled = false;
            }

            _catalystItemID = entry.CatalystItemID;
            _clicked = clicked;

            // Exactly one of portrait and placeholder is active: a null face icon hides the
            // portrait and shows _missing.
            Sprite icon = FamTypes.GetFaceIcon(entry.FamType);
            _portrait.sprite = icon;
            _portrait.gameObject.SetActive(icon != null);
            _missing.gameObject.SetActive(icon == null);

            SetSelected(selected);
            _button.interactable = true;
            // Removing before adding keeps a single listener when Initialize runs again on the
            // same instance.
            _button.onClick.RemoveListener(HandleClick);
            _button.onClick.AddListener(HandleClick);
        }

        public void SetSelected(bool selected)
        {
            // Checked again because SetSelected is public and can run before Initialize has
            // validated the references.
            if (_selected)
            {
                _selected.gameObject.SetActive(selected);
            }
        }

        public void Dispose()
        {
            if (_button)
            {
                _button.onClick.RemoveListener(HandleClick);
            }
            // With the callback cleared, a later HandleClick does nothing.
            _clicked = null;
        }

        private void HandleClick()
        {
            _clicked?.Invoke(_catalystItemID);
        }
    }
}
