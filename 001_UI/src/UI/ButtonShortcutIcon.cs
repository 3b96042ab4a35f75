/*
 * Drives a button shown as a shortcut icon. Initialize checks the required references and fixes
 * whether the button can be used. ConnectInput binds a game action to a command through the input
 * view's shortcut button. SetSelected and SetShortcut update the highlight object and the key
 * label without null checks, so calling Initialize first turns a missing reference into a clear
 * exception.
 */
using System;
using Input;
using TMPro;
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public sealed class ButtonShortcutIcon : MonoBehaviour
    {
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private Button _button;
        [SerializeField] private GameObject _selected;
        [SerializeField] private TMP_Text _shortcut;

        public Observable<Unit> Clicked => _button.OnClickAsObservable();
        /// <summary>
        /// Shortcut input counts only while this component is active and enabled and the button is
        /// both active and interactable; ConnectInput passes this as the gate.
        /// </summary>
        public bool CanInteract => isActiveAndEnabled && _button.IsActive() && _button.IsInteractable();

        /// <summary>
        /// Opt で決まった利用可否をそのまま固定する。
        /// </summary>
        public void Initialize(bool available)
        {
            if (_button == null || _selected == null || _shortcut == null)
            {
                throw new InvalidOperationException(
                    $"{name}: Button, Selected and Shortcut references are required.");
            }

            enabled = true;
            _button.enabled = true;
            _button.interactable = available;
            SetSelected(false);
        }

        public void ConnectInput(GameActions action, Action command)
        {
            // The view's shortcut button must already carry the same action id as the one passed
            // in; otherwise this throws instead of rebinding it.
            if (_inputView == null
                || _inputView.Router == null
                || _inputView.ShortcutButton == null
                || _inputView.ShortcutButton.ActionId != action)
            {
                throw new InvalidOperationException(
                    "Button shortcut action and view dependencies must be assigned.");
            }

            _inputView.ShortcutButton.Initialize(_inputView.Router, command, () => CanInteract, null, true);
        }

        public void SetSelected(bool selected)
        {
            _selected.SetActive(selected);
        }

        public void SetShortcut(string shortcut)
        {
            _shortcut.SetText(shortcut);
        }
    }
}
