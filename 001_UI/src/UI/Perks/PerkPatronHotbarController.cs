/*
 * Builds one hotbar button per displayed patron from a template and keeps each button's highlight
 * and availability in step with a selected patron and a selectability predicate. Each Initialize
 * overload sets either a PerkUIManager or a selection callback, along with the displayed list and
 * the predicate, and then calls BuildButtons. Buttons are created only on the first successful
 * build. Later Initialize calls reuse them, re-evaluating availability and highlight and hiding
 * buttons whose patron is no longer displayed. A button click goes through SelectForPerk, which
 * notifies the manager and the callback, while the public Select only moves the highlight and
 * notifies nobody.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using UI.Interaction;
using UI.Perk;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Perks
{
    public sealed class PerkPatronHotbarController : MonoBehaviour
    {
        [SerializeField]
        private UIInputView _generationView;
        [SerializeField]
        private LayoutGroup _layoutGroup;
        [SerializeField]
        private PerkPatronHotbarButtonBase _buttonTemplate;

        /// <summary>
        /// Filled only by the first BuildButtons that gets past its reference check, so its keys
        /// are the patrons _displayPatrons held at that moment.
        /// </summary>
        private readonly Dictionary<Patron, PerkPatronHotbarButtonBase> _buttons = new Dictionary<Patron, PerkPatronHotbarButtonBase>();
        private PerkUIManager _perkUIManager;
        private IReadOnlyList<Patron> _displayPatrons = Patrons.ALL_PATRONS;
        /// <summary>
        /// Starting selection; RefreshSelection highlights it only while the predicate allows it.
        /// </summary>
        private Patron _selectedPatron = Patron.Gehenna;
        private Action<Patron> _onSelected;
        private Func<Patron, bool> _canSelectPatron = AlwaysSelectable;

        public void Initialize(PerkUIManager perkUIManager)
        {
            _perkUIManager = perkUIManager;
            _onSelected = null;
            _displayPatrons = Patrons.ALL_PATRONS;
            _canSelectPatron = AlwaysSelectable;
            BuildButtons();
        }

        public void Initialize(Action<Patron> onSelected)
        {
            _perkUIManager = null;
            _onSelected = onSelected;
            _displayPatrons = Patrons.ALL_PATRONS;
            _canSelectPatron = AlwaysSelectable;
            BuildButtons();
        }

        public void Initialize(Action<Patron> onSelected, IReadOnlyList<Patron> displayPatrons)
        {
            Initialize(onSelected, displayPatrons, AlwaysSelectable);
        }

        public void Initialize(Action<Patron> onSelected, IReadOnlyList<Patron> displayPatrons, Func<Patron, bool> canSelectPatron)
        {
            _perkUIManager = null;
            _onSelected = onSelected;
            // A null or empty list falls back to all patrons, and duplicates are dropped so each
            // patron gets at most one button; for example [A, B, A] becomes [A, B].
            _displayPatrons = displayPatrons is { Count: > 0 } ? displayPatrons.Distinct().ToArray() : Patrons.ALL_PATRONS;
            // A null predicate is treated as always selectable.
            _canSelectPatron = canSelectPatron ?? AlwaysSelectable;
            BuildButtons();
        }

        public void RefreshUI()
        {
            foreach ((Patron patron, PerkPatronHotbarButtonBase button) in _buttons)
            {
                button.SetContextAvailability(CanSelectPatron(patron));
            }

            RefreshSelection();
        }

        public bool Select(Patron patron)
        {
            // Patrons that are not displayed or are blocked by the predicate return false and
            // leave the selection unchanged. Unlike SelectForPerk, a successful call notifies
            // neither the manager nor the callback.
            if (!_displayPatrons.Contains(patron) || !CanSelectPatron(patron))
            {
                return false;
            }

            _selectedPatron = patron;
            RefreshSelection();
            return true;
        }

        private void BuildButtons()
        {
            // With no template or layout group nothing is built and _buttons stays empty, so the
            // next Initialize tries again.
            if (!_buttonTemplate || !_layoutGroup)
            {
                return;
            }

            // Existing buttons are reused, and patrons newly added to _displayPatrons get no
            // button here; buttons for patrons no longer listed are only hidden.
            if (_buttons.Count > 0)
            {
                RefreshUI();
                RefreshVisibility();
                return;
            }

            // The template is active only while its clones are created and is hidden again once
            // the loop ends.
            _buttonTemplate.gameObject.SetActive(true);

            foreach (Patron patron in _displayPatrons)
            {
                PerkPatronHotbarButtonBase button = UIInputFactory.Create(_generationView.GenerationOwner, _buttonTemplate, _layoutGroup.transform, false);
                // Button clicks come back through SelectForPerk.
                button.Initialize(patron, SelectForPerk);
                button.SetContextAvailability(CanSelectPatron(patron));
                _buttons[patron] = button;
            }

            _buttonTemplate.gameObject.SetActive(false);
            RefreshSelection();
        }

        private void SelectForPerk(Patron patron)
        {
            if (!CanSelectPatron(patron))
            {
                return;
            }

            _selectedPatron = patron;
            // The first Initialize overload sets the manager and clears the callback, and the
            // others do the reverse. As a result, usually only one of these two notifications
            // fires.
            _perkUIManager?.SelectPatron(patron);
            _onSelected?.Invoke(patron);
            RefreshSelection();
        }

        private void RefreshSelection()
        {
            foreach ((Patron patron, PerkPatronHotbarButtonBase button) in _buttons)
            {
                // A highlight needs the predicate too, so a selected patron that has become
                // unselectable shows no highlight even though _selectedPatron still holds it.
                button.Select(patron == _selectedPatron && CanSelectPatron(patron));
            }
        }

        private void RefreshVisibility()
        {
            foreach ((Patron patron, PerkPatronHotbarButtonBase button) in _buttons)
            {
                button.gameObject.SetActive(_displayPatrons.Contains(patron));
            }
        }

        private bool CanSelectPatron(Patron patron)
        {
            return _canSelectPatron(patron);
        }

        private static bool AlwaysSelectable(Patron patron)
        {
            return true;
        }
    }
}
