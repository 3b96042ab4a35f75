/*
 * Manages one row of the key-binding screen, capturing a new keyboard/mouse or gamepad binding for
 * a single game action. Initialize stores the action, the mode and the capture host, builds
 * candidate control lists from the devices present at that moment, and shows the saved binding. A
 * click asks the host for a capture session, and Update polls it every frame; keyboard capture
 * builds Alt/Ctrl/Shift modifiers up across frames before a main key arrives. Each captured input
 * is either saved and redisplayed or rejected with a timed warning, and both outcomes pass through
 * the session's TryBeginCommit along with the controls still held. A static field makes a newly
 * shown warning close the previous row's warning.
 */
using Input;
using Sounds;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using System.Linq;
using System;
using Utility.Localization;
using Utility.SaveData;
using Utility.StringFormatter;
using UnityEngine.Localization.Components;
using UI.Interaction;
using UtageExtensions;

namespace UI
{
    public class KeyConfigItem : MonoBehaviour
    {
        /// <summary>
        /// 現在警告を出している行。同時に出せる警告は1つだけにする。
        /// 別の行を操作したら、ここに残っている警告は自動で閉じる。
        /// </summary>
        private static KeyConfigItem _warningItem;
        /// <summary>
        /// Shown when a movement action receives a modifier key.
        /// </summary>
        private const string ModifierInputDeniedMessageKey = "WarningAccentKeyDenied";
        /// <summary>
        /// Shown whenever KeyConfigBindingUtility.CanAssignKeyboardInput refuses the captured path,
        /// so it covers keyboard keys as well as mouse buttons.
        /// </summary>
        private const string MouseInputDeniedMessageKey = "WarningMouseInputDenied";

        [SerializeField]
        private GameObject _warningWindow;
        [SerializeField]
        private LocalizeStringEvent _warningLocalizer;

        [SerializeField]
        private TextMeshProUGUI _actionNameText;

        [SerializeField]
        private Button _button;
        [SerializeField]
        private TextMeshProUGUI _buttonText;
        [SerializeField]
        private Image _maskImage;

        private GameActions _trgGameAction;
        private KeyConfigMode _keyConfigMode;

        private bool _bIsWarning;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the warning still expires while
        /// Time.timeScale is zero.
        /// </summary>
        private float _showWarningStartedAtRealtime;
        private const float SHOW_WARNING_TIME = 2f;
        private bool _bIsSetting;

        /// <summary>
        /// このキー設定行が「新しい入力を受け付け中」かどうか。
        /// </summary>
        public bool IsSettingInput => _bIsSetting;

        /// <summary>
        /// The binding text saved last; restored after a reject or when waiting ends.
        /// </summary>
        private string _nowKeyConfigText;

        private string _textWaitingInput;
        /// <summary>
        /// Non-synthetic keyboard keys minus the six modifiers, so a modifier press never counts as
        /// the main key.
        /// </summary>
        private List<KeyControl> _enableKeys = new List<KeyControl>();
        /// <summary>
        /// The six left/right Alt, Ctrl and Shift keys, filled in MakeEnableKeyList.
        /// </summary>
        private List<KeyControl> _enableAssistKeys = new List<KeyControl>();
        private List<ButtonControl> _enableGamepadButtons = new List<ButtonControl>();
        /// <summary>
        /// Normalized modifier paths currently held, in press order and without duplicates; entry 0
        /// becomes the binding for modifier-only actions.
        /// </summary>
        private readonly List<string> _nowPressAssistKeyPaths = new List<string>();
        /// <summary>
        /// Grants capture sessions; while it is null, clicks on this row do nothing.
        /// </summary>
        private IKeyConfigInputCaptureHost _inputCaptureHost;
        private IKeyConfigInputCaptureSession _inputCaptureSession;

        /// <summary>
        /// The serialized button must be a UIOperationButton, or this throws before anything is
        /// wired.
        /// </summary>
        public void ConfigureInput(UIInputView view)
        {
            if (_button is not UIOperationButton operationButton)
            {
                throw new InvalidOperationException("Key Config item requires its authored input Button.");
            }

            operationButton.InitializeDynamic(view, null);
        }

        public void Initialize(GameActions action, KeyConfigMode mode, IKeyConfigInputCaptureHost inputCaptureHost)
        {
            // 親画面が行生成時に渡し、以後は共有状態ではなく行インスタンスのフィールドで持つ。
            // 同じ設定パネルを閉じて開き直しても、古い入力待ち状態や警告参照を再利用しない。
            _inputCaptureHost = inputCaptureHost;
            _trgGameAction = action;
            _keyConfigMode = mode;
            _button.onClick.AddListener(ButtonPushed);
            _warningWindow.SetActive(false);
            _bIsWarning = false;
            _showWarningStartedAtRealtime = 0f;
            _bIsSetting = false;
            _nowKeyConfigText = "";
            _nowPressAssistKeyPaths.Clear();

            // Fetched once here and reused each time the row enters waiting.
            _textWaitingInput = LocalizedTextGetter.GetMessageData("WaitingInput");

            // Candidate controls come from Keyboard.current and Gamepad.current as they are at
            // this call.
            MakeEnableKeyList();
            SetupText();

        }

        /// <summary>
        /// The warning timer is checked before the setting guard, so warnings expire even when the
        /// row is idle.
        /// </summary>
        private void Update()
        {
            if (_bIsWarning && Time.realtimeSinceStartup - _showWarningStartedAtRealtime >= SHOW_WARNING_TIME)
            {
                HideWarning();
            }

            if (!_bIsSetting || _inputCaptureSession == null)
            {
                return;
            }

            // FinishInputWait is only called from here, so commit, reject and cancel all return
            // the row to idle once the session reports it is inactive.
            if (!_inputCaptureSession.IsActive)
            {
                FinishInputWait();
                return;
            }

            // Input is read only on frames where the session agrees to enter capturing.
            if (!_inputCaptureSession.TryEnterCapturing())
            {
                return;
            }

            if (_keyConfigMode == KeyConfigMode.Keyboard)
            {
                HandleKeyboardInput();
                return;
            }

            HandleGamepadInput();
        }

        private void ButtonPushed()
        {
            // 前の行の警告を閉じてから、入力待ちを始める。
            // これで、警告が残ったままボタンテキストだけ「入力待ち」になることを防ぐ。
            if (_warningItem != null)
            {
                _warningItem.HideWarning();
            }

            // If the host refuses, nothing changes: no mask, no waiting text and no session
            // stored.
            if (_inputCaptureHost == null ||
                !_inputCaptureHost.TryBegin(this, out var captureSession))
            {
                return;
            }

            _inputCaptureSession = captureSession;
            // An opaque mask marks the row as waiting; FinishInputWait sets it back to 0.
            _maskImage.SetAlpha(1);
            _bIsSetting = true;
            _nowPressAssistKeyPaths.Clear();

            _buttonText.SetText(_textWaitingInput);
        }

        /// <summary>
        /// Modifiers are handled first; when they already committed or rejected, the main key is
        /// skipped. For example, holding Ctrl and then pressing A produces the display string
        /// modifier-name + " + " + A, and a save path with A's normalized path first, followed by
        /// ",ctrl-path".
        /// </summary>
        private void HandleKeyboardInput()
        {
            if (HandlePressedAssistKeys())
            {
                return;
            }

            // Released modifiers leave the pending list before the main key is built, so only
            // modifiers still held join the binding.
            RemoveReleasedAssistKeys();
            UpdateKeyboardSettingText();

            // Keyboard mode also covers mouse buttons and the scroll wheel.
            var (keyName, keyPath, keyControl) = GetPressedKeyboardKey();
            if (string.IsNullOrEmpty(keyName))
            {
                return;
            }

            if (!KeyConfigBindingUtility.CanAssignKeyboardInput(_trgGameAction, keyPath))
            {
                RejectCurrentInput(MouseInputDeniedMessageKey, keyControl);
                return;
            }

            CompleteKeyboardConfig(BuildKeyboardDisplayString(keyName), BuildKeyboardSavePath(keyPath), keyControl);
        }

        /// <summary>
        /// Clears the held-modifier list even when the session refused the commit.
        /// </summary>
        private void CompleteKeyboardConfig(string displayString, string savePath, ButtonControl capturedControl)
        {
            OnCompleteKeySetting(_trgGameAction, displayString, savePath, KeyConfigMode.Keyboard, capturedControl);
            _nowPressAssistKeyPaths.Clear();
        }

        private void HandleGamepadInput()
        {
            var (keyName, keyPath, buttonControl) = GetPressedGamepadButton();
            // An empty name means no usable button this frame; the row keeps waiting.
            if (keyName == "")
            {
                return;
            }

            // ゲームパッドには補助キーがないため、単一ボタンをそのまま記録する。
            OnCompleteKeySetting(_trgGameAction, keyName, keyPath, KeyConfigMode.Gamepad, buttonControl);
        }

        /// <summary>
        /// If the session refuses the commit, nothing is saved, redrawn or played. UpdateText also
        /// rewrites _nowKeyConfigText, so FinishInputWait later restores the new binding rather
        /// than the old one.
        /// </summary>
        private void OnCompleteKeySetting(
            GameActions action,
            string displayString,
            string savePath,
            KeyConfigMode mode,
            ButtonControl capturedControl)
        {
            // 確定成功
            if (_inputCaptureSession == null ||
                !_inputCaptureSession.TryBeginCommit(BuildReleaseControls(capturedControl)))
            {
                return;
            }

            // 押されたキーを設定に適用し保存する
            ZalraliaSaveDataAccessor.SetKeyConfig(action, displayString, savePath, mode);

            //表示更新
            UpdateText();

            // The null-conditional skips the sound when no player instance exists.
            UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        /// <summary>
        /// Keyboard keys are checked first, then mouse buttons in the fixed order left, right,
        /// middle, forward, back, then scroll up and down; the first hit wins.
        /// </summary>
        private (string keyName, string keyPath, ButtonControl keyControl) GetPressedKeyboardKey()
        {
            var type = GetKeyControlType(_enableKeys);

            if (type != null)
            {
                return (type.displayName, type.path, type);
            }

            var mouse = Mouse.current;
            if (mouse == null)
            {
                return ("", "", null);
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                return (mouse.leftButton.displayName, mouse.leftButton.path, mouse.leftButton);
            }

            if (mouse.rightButton.wasPressedThisFrame)
            {
                return (mouse.rightButton.displayName, mouse.rightButton.path, mouse.rightButton);
            }

            if (mouse.middleButton.wasPressedThisFrame)
            {
                return (mouse.middleButton.displayName, mouse.middleButton.path, mouse.middleButton);
            }

            if (mouse.forwardButton.wasPressedThisFrame)
            {
                return (mouse.forwardButton.displayName, mouse.forwardButton.path, mouse.forwardButton);
            }

            if (mouse.backButton.wasPressedThisFrame)
            {
                return (mouse.backButton.displayName, mouse.backButton.path, mouse.backButton);
            }

            // Scroll is read as a value rather than an edge and has no button to wait on, so it
            // returns a fixed name and a null control.
            if (mouse.scroll.up.ReadValue() > 0f)
            {
                return ("scroll/up", mouse.scroll.up.path, null);
            }

            if (mouse.scroll.down.ReadValue() > 0f)
            {
                return ("scroll/down", mouse.scroll.down.path, null);
            }

            return ("", "", null);
        }

        private (string keyName, string keyPath, ButtonControl keyControl) GetPressedGamepadButton()
        {
            var pad = Gamepad.current;
            if (pad == null)
            {
                return ("", "", null);
            }

            // Only the first listed button pressed this frame on an added, enabled device is
            // returned.
            foreach (var button in _enableGamepadButtons)
            {
                if (button.device.added && button.device.enabled &&
                    button.wasPressedThisFrame)
                {
                    return (button.displayName, button.path, button);
                }
            }

            return ("", "", null);
        }

        /// <summary>
        /// Returns true only when the frame's input was consumed, either by a rejection or by a
        /// modifier-only commit. Otherwise it records newly pressed modifiers and returns false so
        /// the caller can still look for a main key.
        /// </summary>
        private bool HandlePressedAssistKeys()
        {
            var pressedAssistKeys = GetPressedKeyControlTypes(_enableAssistKeys);
            if (pressedAssistKeys.Count == 0)
            {
                return false;
            }

            // Movement actions reject any modifier press outright.
            if (_trgGameAction is
                GameActions.UpMoveAction or
                GameActions.DownMoveAction or
                GameActions.LeftMoveAction or
                GameActions.RightMoveAction)
            {
                RejectCurrentInput(ModifierInputDeniedMessageKey, pressedAssistKeys);
                return true;
            }

            foreach (var assistKey in pressedAssistKeys)
            {
                var path = GetAssistKeyPath(assistKey);
                // The Contains check keeps each normalized path only once.
                if (!_nowPressAssistKeyPaths.Contains(path))
                {
                    _nowPressAssistKeyPaths.Add(path);
                }
            }

            if (CanUseAssistKeyOnly())
            {
                // Entry 0 is the earliest modifier still held, which may differ from the key
                // pressed this frame; BuildReleaseControls adds every held modifier regardless.
                var primaryAssistKeyPath = _nowPressAssistKeyPaths[0];
                CompleteKeyboardConfig(GetAssistKeyDisplayName(primaryAssistKeyPath), primaryAssistKeyPath, pressedAssistKeys[0]);
                return true;
            }

            UpdateKeyboardSettingText();

            // 今回の検査対象が修飾キーだけでも、同じフレームで非修飾の主キーが押されているかもしれない。
            // 呼び出し側がその主キーを見落とさないよう、主キーがまだないことだけを返す。
            return false;
        }

        /// <summary>
        /// A null control, as with scroll input, becomes a null collection rather than an array
        /// holding null.
        /// </summary>
        private void RejectCurrentInput(string messageKey, ButtonControl capturedControl)
        {
            RejectCurrentInput(messageKey, capturedControl == null ? null : new[] { capturedControl });
        }

        /// <summary>
        /// Like a commit, the rejection needs TryBeginCommit to succeed. _bIsSetting stays true
        /// until Update sees the session become inactive.
        /// </summary>
        private void RejectCurrentInput(string messageKey, IEnumerable<ButtonControl> capturedControls)
        {
            if (_inputCaptureSession == null ||
                !_inputCaptureSession.TryBeginCommit(capturedControls))
            {
                return;
            }

            _warningLocalizer.SetEntry(messageKey);
            ShowWarning();
            UISoundPlayer.Instance?.PlayFailedSE(true);
            _buttonText.SetText(_nowKeyConfigText);
            _nowPressAssistKeyPaths.Clear();
        }

        /// <summary>
        /// Collects every modifier held right now plus the captured control, with no duplicates; a
        /// null capture adds nothing. For Ctrl held plus A, the list is [leftCtrl, A].
        /// </summary>
        private IEnumerable<ButtonControl> BuildReleaseControls(ButtonControl capturedControl)
        {
            var releaseControls = _enableAssistKeys.Where(control => control != null &&
                control.device.added && control.device.enabled && control.isPressed).Cast<ButtonControl>().ToList();
            if (capturedControl != null && !releaseControls.Contains(capturedControl))
            {
                releaseControls.Add(capturedControl);
            }

            return releaseControls;
        }

        /// <summary>
        /// Only asks the session to cancel; the row's own reset happens in Update through
        /// FinishInputWait.
        /// </summary>
        public void CancelInputWait()
        {
            if (!_bIsSetting)
            {
                return;
            }

            _inputCaptureSession?.CancelAndDrain();
        }

        /// <summary>
        /// Unity null checks keep this from touching components that were already destroyed.
        /// </summary>
        private void FinishInputWait()
        {
            _inputCaptureSession = null;
            _bIsSetting = false;
            if (_buttonText)
            {
                _buttonText.SetText(_nowKeyConfigText);
            }

            _nowPressAssistKeyPaths.Clear();
            if (_maskImage != null)
            {
                _maskImage.SetAlpha(0);
            }
        }

        private void OnDisable()
        {
            CancelInputWait();
        }

        /// <summary>
        /// Clears the static reference so later rows never call HideWarning on a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            if (_warningItem == this)
            {
                _warningItem = null;
            }
        }

        /// <summary>
        /// Closes another row's warning first and restarts this row's timer.
        /// </summary>
        private void ShowWarning()
        {
            if (_warningItem != null && _warningItem != this)
            {
                _warningItem.HideWarning();
            }

            _warningWindow.SetActive(true);
            _bIsWarning = true;
            _showWarningStartedAtRealtime = Time.realtimeSinceStartup;
            _warningItem = this;
        }

        private void HideWarning()
        {
            _warningWindow.SetActive(false);
            _bIsWarning = false;
            if (_warningItem == this)
            {
                _warningItem = null;
            }
        }

        private void RemoveReleasedAssistKeys()
        {
            foreach (var assistKey in GetReleaseKeyControlTypes(_enableAssistKeys))
            {
                _nowPressAssistKeyPaths.Remove(GetAssistKeyPath(assistKey));
            }
        }

        /// <summary>
        /// The trailing " + " shows that a main key is still expected, for example "Ctrl + Shift +
        /// ".
        /// </summary>
        private void UpdateKeyboardSettingText()
        {
            if (_nowPressAssistKeyPaths.Count == 0)
            {
                _buttonText.SetText(_textWaitingInput);
                return;
            }

            // Display names come from GetModifierDisplayName and fall back to the raw path.
            _buttonText.SetText(string.Join(" + ", _nowPressAssistKeyPaths.Select(GetAssistKeyDisplayName)) + " + ");
        }

        private string BuildKeyboardDisplayString(string keyName)
        {
            if (_nowPressAssistKeyPaths.Count == 0)
            {
                return keyName;
            }

            return string.Join(" + ", _nowPressAssistKeyPaths.Select(GetAssistKeyDisplayName)
                .Append(keyName));
        }

        /// <summary>
        /// The main key's normalized path goes first, then the held modifier paths comma-joined in
        /// press order; modifier paths are already normalized by GetAssistKeyPath.
        /// </summary>
        private string BuildKeyboardSavePath(string keyPath)
        {
            var normalizedKeyPath = KeyConfigBindingUtility.NormalizeInputPath(keyPath);
            return _nowPressAssistKeyPaths.Count == 0
                ? normalizedKeyPath
                : string.Join(",", _nowPressAssistKeyPaths.Prepend(normalizedKeyPath));
        }

        /// <summary>
        /// Lists the actions that may be bound to a modifier key alone.
        /// </summary>
        private bool CanUseAssistKeyOnly()
        {
            return _trgGameAction is
                GameActions.SuppressSnapAction or
                GameActions.SuppressConveyorDragAction or
                GameActions.ShowConveyorFlowAction or
                GameActions.StraightPlacementAction or
                GameActions.SwitchOverwriteAction or
                GameActions.ConnectToLastTransporterExitAction;
        }

        private static string GetAssistKeyDisplayName(KeyControl keyControl)
        {
            return GetAssistKeyDisplayName(GetAssistKeyPath(keyControl));
        }

        private static string GetAssistKeyDisplayName(string keyPath)
        {
            return KeyConfigBindingUtility.GetModifierDisplayName(keyPath) ?? keyPath;
        }

        private static string GetAssistKeyPath(KeyControl keyControl)
        {
            return KeyConfigBindingUtility.NormalizeKeyboardModifierPath(keyControl.path);
        }

        /// <summary>
        /// Returns the first key in list order pressed this frame on an added, enabled device, or
        /// null.
        /// </summary>
        private static KeyControl GetKeyControlType(List<KeyControl> trgList)
        {
            foreach (var control in trgList)
            {
                if (control.device.added && control.device.enabled && control.wasPressedThisFrame)
                {
                    return control;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike GetKeyControlType, this collects every matching key.
        /// </summary>
        private static List<KeyControl> GetPressedKeyControlTypes(List<KeyControl> trgList)
        {
            var pressedKeys = new List<KeyControl>();
            foreach (var control in trgList)
            {
                if (control.device.added && control.device.enabled && control.wasPressedThisFrame)
                {
                    pressedKeys.Add(control);
                }
            }

            return pressedKeys;
        }

        private static List<KeyControl> GetReleaseKeyControlTypes(List<KeyControl> trgList)
        {
            var releaseKeys = new List<KeyControl>();
            foreach (var control in trgList)
            {
                if (control.device.added && control.device.enabled && control.wasReleasedThisFrame)
                {
                    releaseKeys.Add(control);
                }
            }

            return releaseKeys;
        }

        private void SetupText()
        {
            UpdateText();

            // The lookup key is "KeyConfig_" followed by the enum name, for example
            // "KeyConfig_UpMoveAction".
            var actionNameStr = LocalizedTextGetter.GetMessageData("KeyConfig_" + _trgGameAction);

            _actionNameText.SetText(TableLinkReplacer.ReplaceAllLinks(actionNameStr, false));
        }

        /// <summary>
        /// Reads the binding saved for the row's action and mode, and caches it as the text to
        /// restore.
        /// </summary>
        public void UpdateText()
        {
            var result = ZalraliaSaveDataAccessor.GetKeyConfigDisplayName(_trgGameAction, _keyConfigMode);
            _buttonText.SetText(result);
            _nowKeyConfigText = result;
        }

        /// <summary>
        /// When a device is absent, its list keeps the empty list from field initialization.
        /// </summary>
        private void MakeEnableKeyList()
        {
            if (Keyboard.current != null)
            {
                _enableKeys = Keyboard.current.allControls.OfType<KeyControl>()
                    .Where(k => !k.synthetic).ToList();

                _enableAssistKeys = new List<KeyControl>
                {
                    Keyboard.current.leftAltKey,
                    Keyboard.current.leftCtrlKey,
                    Keyboard.current.leftShiftKey,
                    Keyboard.current.rightAltKey,
                    Keyboard.current.rightCtrlKey,
                    Keyboard.current.rightShiftKey
                };

                // Removing the modifiers from the main key list keeps them handled only by
                // HandlePressedAssistKeys.
                foreach (var key in _enableAssistKeys)
                {
                    _enableKeys.Remove(key);
                }
            }

            if (Gamepad.current != null)
            {
                _enableGamepadButtons = Gamepad.current.allControls.OfType<ButtonControl>()
                    .Where(b => !b.synthetic).ToList();
            }
        }
    }
}
