// CellComponentsクラス

using System;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// Shared base for selectable menu cells: holds the authored visuals, the input target and an
    /// optional Button, and wires click, keyboard shortcut and selection to one select callback.
    /// </summary>
    public class CellComponents : MonoBehaviour
    {
        [SerializeField] GameObject _cell;
        [SerializeField] GameObject _selectedEffect;
        [SerializeField] TextMeshProUGUI _text;
        [SerializeField] Image _image;
        [SerializeField] UIActionTarget _inputShortcut;
        UnityEngine.Events.UnityAction _ownedClick;
        bool _inputConnected;
        [SerializeField] Button _button;
        public UIActionTarget InputShortcut => _inputShortcut;

        /// <summary>
        /// Throws instead of returning false so a wrongly authored cell fails at setup rather than
        /// silently ignoring input. A cell without a Button is valid only when its input target is
        /// not a shortcut button.
        /// </summary>
        public void ValidateSelectableInput()
        {
            if (!_inputShortcut)
            {
                throw new InvalidOperationException("Cell input target must be assigned.");
            }

            if (!_inputShortcut.Surface.Graphic)
            {
                throw new InvalidOperationException("Selectable cell requires its authored operation Graphic.");
            }

            if (!_button)
            {
                if (_inputShortcut is UIShortcutButton)
                {
                    throw new InvalidOperationException("A shortcut Button requires an authored Button.");
                }

                return;
            }

            // A clickable cell must route through one shortcut whose Button is this cell's Button
            // and whose surface draws the Button's target graphic, otherwise click and shortcut
            // would act on different objects.
            if (_inputShortcut is not UIShortcutButton button
                || _button is not UIOperationButton
                || button.Button != _button
                || !_button.targetGraphic
                || button.Surface.Graphic != _button.targetGraphic)
            {
                throw new InvalidOperationException("Clickable cell requires its authored shortcut, operation Button and matching Graphic.");
            }
        }

        /// <summary>
        /// Safe to call again on a reused cell: the previous owned click listener is removed first
        /// so clicks do not fire twice.
        /// </summary>
        public void InitializeInput(UIInputView view,
                                    int index,
                                    Func<bool> selected,
                                    Action select)
        {
            ValidateSelectableInput();
            if (_button && _ownedClick != null) { _button.onClick.RemoveListener(_ownedClick); }

            _inputConnected = true;
            // The surface needs the view's canvas and raycaster before initialization so hit tests
            // run against the right canvas.
            _inputShortcut.Surface.SetRenderContext(view.Canvas, view.Raycaster);
            if (_inputShortcut is UIShortcutButton button)
            {
                button.Initialize(view.Router, select, candidate: selected);
            }
            else
            {
                // Generic targets keep old bindings across reuse, so commands are cleared before
                // rebinding the cell shortcut.
                _inputShortcut.ClearCommands();
                _inputShortcut.Initialize(view.Router, this, selected);
                _inputShortcut.SetPresentation(1, true);
            }

            // The unsigned cast rejects negative indices in one comparison; indices 0 to 10 map to
            // Cell01 onward, e.g. index 2 binds Cell01 + 2, and higher indices get no shortcut
            // key.
            if ((uint)index <= 10)
            {
                _inputShortcut.Bind((Input.GameActions)((int)Input.GameActions.DigitOneAction + index),
                                     UIOperationPhase.Performed,
                                     _ =>
                {
                    select();
                    return UIOperationResult.Executed;
                });
            }
        }

        /// <summary>
        /// Returns false when there is no Button. A connected shortcut button takes the action as
        /// its command; otherwise a wrapper listener is kept so it can be removed on the next
        /// assign or initialize.
        /// </summary>
        public bool AssignAction(System.Action action)
        {
            if (!_button) { return false; }
            if (_button && _ownedClick != null) { _button.onClick.RemoveListener(_ownedClick); }
            if (_inputShortcut is UIShortcutButton button && _inputConnected) { button.SetCommand(action); }
            else
            {
                _ownedClick = () => action();
                _button.onClick.AddListener(_ownedClick);
            }
            return true;
        }

        public Button GetButton()
        {
            return _button;
        }

        public GameObject GetGameObject()
        {
            return _cell;
        }

        public TextMeshProUGUI GetText()
        {
            return _text;
        }

        public Image GetImage()
        {
            return _image;
        }

        /// <summary>
        /// Missing components read as white so callers that capture defaults still get a usable
        /// colour.
        /// </summary>
        public Color GetTextColor()
        {
            if (!_text) { return Color.white; }

            return _text.color;
        }

        public Color GetImageColor()
        {
            if (!_image) { return Color.white; }

            return _image.color;
        }

        public void SetImageColor(Color color)
        {
            if (!_image) { return; }
            _image.color = color;
        }

        public void SetTextColor(Color color)
        {
            if (!_text) { return; }
            _text.color = color;
        }

        public void SetText(string text)
        {
            if (!_text) { return; }
            _text.text = text;
        }

        // Imageにセットしたいimageを仕込む
        public void SetImageSprite(Sprite sprite)
        {
            if (!_image) { return; }
            _image.sprite = sprite;
        }

        // 選択時のエフェクト
        public virtual void HandleSelectedEffect(bool isActive)
        {
            if (!_selectedEffect) { return; }
            _selectedEffect.SetActive(isActive);
            return;
        }
    }
}
