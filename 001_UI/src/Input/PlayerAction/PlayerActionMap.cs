/*
 * Builds one shared player input map that creates every gameplay, menu, digit and debug action up
 * front and hands each out through getters, plus helpers that read the placement modifier keys.
 * PlayerActionMap is reached only through Instance, whose first read runs the private constructor
 * that registers all actions and a few fixed bindings. Callers then switch groups of actions
 * through SetActionRequestedEnabled or an IDisposable block, and can limit the whole map to
 * keyboard or gamepad bindings with a binding mask. PlacementModifierInput reads two of these
 * actions directly to build a keyboard modifier mask. Its yes/no queries go through
 * PlayerMapInteractionInputRouter held values instead.
 */
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using UnityEngine;
using Utility.SaveData;

namespace Input.PlayerAction
{
    /// <summary>
    /// Every action is a readonly field set once in the constructor, so the set of actions cannot
    /// change after Instance is first read. Because the constructor is private, Instance is the
    /// only way to reach the map.
    /// </summary>
    public class PlayerActionMap : InputActionMapBase
    {
        private static PlayerActionMap _instance;
        /// <summary>
        /// Created lazily with ??= on first read; every later caller shares that object and the
        /// actions it registered.
        /// </summary>
        public static PlayerActionMap Instance => _instance ??= new();
        /// <summary>
        /// Built once with a null argument when the instance is created; the property is get-only,
        /// so it cannot be replaced afterwards.
        /// </summary>
        public CancelInputRouter CancelInput { get; } = new CancelInputRouter(null);

        /// <summary>
        /// Group names passed to InputBinding.MaskByGroups by SetKeyboardMouseOnly and
        /// SetGamepadOnly; a binding survives such a mask only if its groups contain the matching
        /// string, so the spelling must agree with the groups on the bindings.
        /// </summary>
        public const string GROUP_KEYBOARD = "Keyboard";
        public const string GROUP_GAMEPAD = "Gamepad";

        /// <summary>
        /// The three device-activity actions are bound to any keyboard key, the left mouse button
        /// and any gamepad control, so each reports activity from a kind of device rather than a
        /// specific command.
        /// </summary>
        private readonly InputAction _anyKeyboardAction;
        private readonly InputAction _anyMouseAction;
        private readonly InputAction _anyGamepadAction;

        private readonly InputAction _moveAction;
        private readonly InputAction _mainAction;
        private readonly InputAction _subAction;
        /// <summary>
        /// Registered under the action name "Time", not "Pause"; lookups by name must use that
        /// string.
        /// </summary>
        private readonly InputAction _pauseAction;
        private readonly InputAction _sleepAction;
        /// <summary>
        /// Registered as "SelectLeft" and "SelectRight" and returned by GetSelectLeftAction and
        /// GetSelectRightAction, so back pairs with left and next with right.
        /// </summary>
        private readonly InputAction _selectBackAction;
        private readonly InputAction _selectNextAction;
        private readonly InputAction _copyAction;
        private readonly InputAction _pasteAction;
        private readonly InputAction _cancelAction;
        private readonly InputAction _rollAction;
        private readonly InputAction _cancelSubAction;
        private readonly InputAction _confirmAction;
        private readonly InputAction _openPactHistoryAction;
        private readonly InputAction _openMapAction;
        private readonly InputAction _openStatsAction;
        private readonly InputAction _toggleMapTabAction;
        private readonly InputAction _toggleAssetsTabAction;
        private readonly InputAction _toggleReservedTabAction;
        private readonly InputAction _toggleHintsTabAction;
        private readonly InputAction _rotateClockwiseAction;
        private readonly InputAction _rotateAntiClockWiseAction;
        private readonly InputAction _suppressSnapAction;
        private readonly InputAction _suppressConveyorDragAction;
        private readonly InputAction _showConveyorFlowAction;
        private readonly InputAction _straightPlacementAction;
        private readonly InputAction _switchOverwriteAction;
        private readonly InputAction _connectToLastTransporterExitAction;
        private readonly InputAction _switchModeAction;
        private readonly InputAction _dropMomokoAction;
        private readonly InputAction _encyclopediaAction;
        private readonly InputAction _meetingAdvanceAction;
        private readonly InputAction _meetingSkipAction;
        private readonly InputAction _meetingBacklogAction;
        private readonly InputAction _menuAction;

        /// <summary>
        /// Registered as "CameraMoveModifier" with the Modifier role and bound to left Ctrl in the
        /// constructor.
        /// </summary>
        private readonly InputAction _cameraMoverAction;

        /// <summary>ゲームパッドのカーソル移動</summary>
        private readonly InputAction _gamepadCursorMoveAction;

        // 数字バインディング
        private readonly InputAction _digitAction1;
        private readonly InputAction _digitAction2;
        private readonly InputAction _digitAction3;
        private readonly InputAction _digitAction4;
        private readonly InputAction _digitAction5;
        private readonly InputAction _digitAction6;
        private readonly InputAction _digitAction7;
        private readonly InputAction _digitAction8;
        private readonly InputAction _digitAction9;
        private readonly InputAction _digitAction0;

        /// <summary>
        /// Kept apart from the ten digit fields, with its own getter; it is not one of DigitAction0
        /// to DigitAction9.
        /// </summary>
        private readonly InputAction _digitActionEx1;

        // デバッグ用のアクション
        private readonly InputAction _funcAction1;
        private readonly InputAction _funcAction2;
        private readonly InputAction _funcAction3;
        private readonly InputAction _funcAction4;
        private readonly InputAction _funcAction5;
        private readonly InputAction _funcAction6;
        private readonly InputAction _funcAction7;
        private readonly InputAction _funcAction8;
        private readonly InputAction _funcAction9;
        private readonly InputAction _funcAction10;
        private readonly InputAction _funcAction11;
        private readonly InputAction _funcAction12;

        /// <summary>
        /// Passes the class name to the base as the map name. Each AddAction call assigns one
        /// readonly field with a type and a role; only Move and GamepadCursorMove are Value
        /// actions, all others are Button. The call order differs from the field order, so identify
        /// actions by their string names.
        /// </summary>
        private PlayerActionMap() : base(nameof(PlayerActionMap))
        {
            // 入力受信専用
            _anyKeyboardAction = AddAction("AnyKeyboard", InputActionType.Button, InputActionRole.DeviceActivity);
            _anyMouseAction = AddAction("AnyMouse", InputActionType.Button, InputActionRole.DeviceActivity);
            _anyGamepadAction = AddAction("AnyGamepad", InputActionType.Button, InputActionRole.DeviceActivity);

            _moveAction = AddAction("Move", InputActionType.Value, InputActionRole.Command);
            _mainAction = AddAction("UseItem", InputActionType.Button, InputActionRole.Command);
            _subAction = AddAction("UseVacuum", InputActionType.Button, InputActionRole.Command);
            _sleepAction = AddAction("Sleep", InputActionType.Button, InputActionRole.Command);
            _rollAction = AddAction("Roll", InputActionType.Button, InputActionRole.Command);
            _pauseAction = AddAction("Time", InputActionType.Button, InputActionRole.Command);
            _copyAction = AddAction("Copy", InputActionType.Button, InputActionRole.Command);
            _pasteAction = AddAction("Paste", InputActionType.Button, InputActionRole.Command);
            _selectBackAction = AddAction("SelectLeft", InputActionType.Button, InputActionRole.Command);
            _selectNextAction = AddAction("SelectRight", InputActionType.Button, InputActionRole.Command);
            _rotateClockwiseAction = AddAction("RotateClockwise", InputActionType.Button, InputActionRole.Command);
            _rotateAntiClockWiseAction = AddAction("RotateAntiClockWise", InputActionType.Button, InputActionRole.Command);
            // The six placement modifiers use the Modifier role; StraightPlacement and
            // SuppressSnap are the two that PlacementModifierInput.GetActiveKeyboardModifierMask
            // reads.
            _suppressSnapAction = AddAction("SuppressSnap", InputActionType.Button, InputActionRole.Modifier);
            _suppressConveyorDragAction = AddAction("SuppressConveyorDrag", InputActionType.Button, InputActionRole.Modifier);
            _showConveyorFlowAction = AddAction("ShowConveyorFlow", InputActionType.Button, InputActionRole.Modifier);
            _straightPlacementAction = AddAction("StraightPlacement", InputActionType.Button, InputActionRole.Modifier);
            _switchOverwriteAction = AddAction("SwitchOverwrite", InputActionType.Button, InputActionRole.Modifier);
            _connectToLastTransporterExitAction = AddAction("ConnectToLastTransporterExit", InputActionType.Button, InputActionRole.Modifier);
            _switchModeAction = AddAction("SwitchMode", InputActionType.Button, InputActionRole.Command);
            _dropMomokoAction = AddAction("DropMomoko", InputActionType.Button, InputActionRole.Command);
            _encyclopediaAction = AddAction("Encyclopedia", InputActionType.Button, InputActionRole.Command);
            _meetingAdvanceAction = AddAction("MeetingAdvance", InputActionType.Button, InputActionRole.Presentation);
            _meetingSkipAction = AddAction("MeetingSkip", InputActionType.Button, InputActionRole.Presentation);
            _meetingBacklogAction = AddAction("MeetingBacklog", InputActionType.Button, InputActionRole.Presentation);
            _menuAction = AddAction("Menu", InputActionType.Button, InputActionRole.Command);
            _cancelAction = AddAction("Cancel", InputActionType.Button, InputActionRole.Command);
            _cancelSubAction = AddAction("CancelSub", InputActionType.Button, InputActionRole.Command);
            _openPactHistoryAction = AddAction("OpenPactHistory", InputActionType.Button, InputActionRole.Command);
            _openMapAction = AddAction("OpenMap", InputActionType.Button, InputActionRole.Command);
            _openStatsAction = AddAction("OpenStats", InputActionType.Button, InputActionRole.Command);
            _toggleMapTabAction = AddAction("ToggleMapTab", InputActionType.Button, InputActionRole.Presentation);
            _toggleAssetsTabAction = AddAction("ToggleAssetsTab", InputActionType.Button, InputActionRole.Presentation);
            _toggleReservedTabAction = AddAction("ToggleReservedTab", InputActionType.Button, InputActionRole.Presentation);
            _toggleHintsTabAction = AddAction("ToggleHintsTab", InputActionType.Button, InputActionRole.Presentation);
            _confirmAction = AddAction("Confirm", InputActionType.Button, InputActionRole.Command);
            _cameraMoverAction = AddAction("CameraMoveModifier", InputActionType.Button, InputActionRole.Modifier);
            _gamepadCursorMoveAction = AddAction("GamepadCursorMove", InputActionType.Value, InputActionRole.ContinuousControl);

            // 数字バインディング
            _digitAction1 = AddAction("DigitAction1", InputActionType.Button, InputActionRole.Command);
            _digitAction2 = AddAction("DigitAction2", InputActionType.Button, InputActionRole.Command);
            _digitAction3 = AddAction("DigitAction3", InputActionType.Button, InputActionRole.Command);
            _digitAction4 = AddAction("DigitAction4", InputActionType.Button, InputActionRole.Command);
            _digitAction5 = AddAction("DigitAction5", InputActionType.Button, InputActionRole.Command);
            _digitAction6 = AddAction("DigitAction6", InputActionType.Button, InputActionRole.Command);
            _digitAction7 = AddAction("DigitAction7", InputActionType.Button, InputActionRole.Command);
            _digitAction8 = AddAction("DigitAction8", InputActionType.Button, InputActionRole.Command);
            _digitAction9 = AddAction("DigitAction9", InputActionType.Button, InputActionRole.Command);
            _digitAction0 = AddAction("DigitAction0", InputActionType.Button, InputActionRole.Command);

            _digitActionEx1 = AddAction("DigitActionEx1", InputActionType.Button, InputActionRole.Command);

            // Func1 to Func12 carry the Debug role and get their bindings from the loop at the end
            // of the constructor.
            _funcAction1 = AddAction("Func1", InputActionType.Button, InputActionRole.Debug);
            _funcAction2 = AddAction("Func2", InputActionType.Button, InputActionRole.Debug);
            _funcAction3 = AddAction("Func3", InputActionType.Button, InputActionRole.Debug);
            _funcAction4 = AddAction("Func4", InputActionType.Button, InputActionRole.Debug);
            _funcAction5 = AddAction("Func5", InputActionType.Button, InputActionRole.Debug);
            _funcAction6 = AddAction("Func6", InputActionType.Button, InputActionRole.Debug);
            _funcAction7 = AddAction("Func7", InputActionType.Button, InputActionRole.Debug);
            _funcAction8 = AddAction("Func8", InputActionType.Button, InputActionRole.Debug);
            _funcAction9 = AddAction("Func9", InputActionType.Button, InputActionRole.Debug);
            _funcAction10 = AddAction("Func10", InputActionType.Button, InputActionRole.Debug);
            _funcAction11 = AddAction("Func11", InputActionType.Button, InputActionRole.Debug);
            _funcAction12 = AddAction("Func12", InputActionType.Button, InputActionRole.Debug);

            // Only these six actions and the twelve Func actions receive bindings here; every
            // other action is created without a binding in this constructor.
            _anyKeyboardAction.AddBinding("<Keyboard>/anyKey");
            _anyMouseAction.AddBinding("<Mouse>/leftButton");
            // The wildcard path matches every control on a gamepad, so any stick, trigger or
            // button activates this action.
            _anyGamepadAction.AddBinding("<Gamepad>/*");
            _menuAction.AddBinding("<Mouse>/rightButton");
            _cameraMoverAction.AddBinding("<Keyboard>/leftCtrl");
            _gamepadCursorMoveAction.AddBinding("<Gamepad>/rightStick");

            // Func1～Func12の設定
            for (int i = 1; i <= 12; i++)
            {
                // i runs from 1 to 12, so GetFuncAction never returns null here. Each binding is
                // passed with KeyboardModifierMask.Ctrl and a null last argument. Example: i = 5
                // binds Func5 to the path "<Keyboard>/f5".
                KeyConfigBindingUtility.AddExactKeyboardBinding(GetFuncAction(i), $"<Keyboard>/f{i}", KeyboardModifierMask.Ctrl, null);
            }

        }

        /// <summary>
        /// Public entry that forwards to SetEditActionRequests. Passing false switches off the edit
        /// and placement actions but leaves movement, menu, cancel, digit and open actions as they
        /// were.
        /// </summary>
        public void SetEditAction(bool isEnable)
        {
            SetEditActionRequests(isEnable);
        }

        private void SetEditActionRequests(bool isEnabled)
        {
            // Seventeen actions are switched together: use, sub and confirm; roll, both rotations
            // and the six placement modifiers; mode switching; copy, paste, pause and sleep. A new
            // edit action has to be added to this list, or it stays on when editing is turned off.
            SetActionRequestedEnabled(_mainAction, isEnabled);
            SetActionRequestedEnabled(_subAction, isEnabled);
            SetActionRequestedEnabled(_confirmAction, isEnabled);

            SetActionRequestedEnabled(_rollAction, isEnabled);
            SetActionRequestedEnabled(_rotateClockwiseAction, isEnabled);
            SetActionRequestedEnabled(_rotateAntiClockWiseAction, isEnabled);
            SetActionRequestedEnabled(_suppressSnapAction, isEnabled);
            SetActionRequestedEnabled(_suppressConveyorDragAction, isEnabled);
            SetActionRequestedEnabled(_showConveyorFlowAction, isEnabled);
            SetActionRequestedEnabled(_straightPlacementAction, isEnabled);
            SetActionRequestedEnabled(_switchOverwriteAction, isEnabled);
            SetActionRequestedEnabled(_connectToLastTransporterExitAction, isEnabled);
            SetActionRequestedEnabled(_switchModeAction, isEnabled);

            SetActionRequestedEnabled(_copyAction, isEnabled);
            SetActionRequestedEnabled(_pasteAction, isEnabled);
            SetActionRequestedEnabled(_pauseAction, isEnabled);
            SetActionRequestedEnabled(_sleepAction, isEnabled);
        }

        /// <summary>
        /// キーボード・マウスのみ有効にするための処理
        /// </summary>
        public void SetKeyboardMouseOnly()
        {
            // Replaces any earlier mask on the underlying map. Only bindings whose groups include
            // "Keyboard" stay active, so mouse bindings count only if they are in that group too.
            GetActionMap().bindingMask = InputBinding.MaskByGroups(GROUP_KEYBOARD);
        }

        /// <summary>
        /// ゲームパッドのみ有効にするための処理
        /// </summary>
        public void SetGamepadOnly()
        {
            // Keeps only bindings in the "Gamepad" group. This and SetKeyboardMouseOnly overwrite
            // each other rather than combining.
            GetActionMap().bindingMask = InputBinding.MaskByGroups(GROUP_GAMEPAD);
        }

        /// <summary>
        /// すべて有効にするための処理
        /// </summary>
        public void SetAllDevicesEnabled()
        {
            // Clearing the mask to null lets every binding in the map resolve again, whatever its
            // group.
            GetActionMap().bindingMask = null;
        }

        /// <summary>
        /// The getters below return fields assigned in the constructor, so none of them returns
        /// null.
        /// </summary>
        public InputAction GetCopyAction() => _copyAction;

        public InputAction GetPasteAction() => _pasteAction;

        public InputAction GetAnyKeyboardAction() => _anyKeyboardAction;

        public InputAction GetAnyMouseAction() => _anyMouseAction;

        public InputAction GetAnyGamepadAction() => _anyGamepadAction;

        public InputAction GetMoveAction() => _moveAction;

        public InputAction GetMainAction() => _mainAction;

        public InputAction GetSubAction() => _subAction;

        public InputAction GetPauseAction() => _pauseAction;

        public InputAction GetSleepAction() => _sleepAction;

        public InputAction GetSelectLeftAction() => _selectBackAction;
        public InputAction GetSelectRightAction() => _selectNextAction;

        public InputAction GetRollAction() => _rollAction;

        public InputAction GetRotateClockwiseAction() => _rotateClockwiseAction;

        public InputAction GetRotateAntiClockWiseAction() => _rotateAntiClockWiseAction;

        public InputAction GetSuppressSnapAction() => _suppressSnapAction;

        public InputAction GetSuppressConveyorDragAction() => _suppressConveyorDragAction;

        public InputAction GetShowConveyorFlowAction() => _showConveyorFlowAction;

        public InputAction GetStraightPlacementAction() => _straightPlacementAction;

        public InputAction GetSwitchOverwriteAction() => _switchOverwriteAction;

        public InputAction GetConnectToLastTransporterExitAction() => _connectToLastTransporterExitAction;

        public InputAction GetSwitchModeAction() => _switchModeAction;

        public InputAction GetDropMomokoAction() => _dropMomokoAction;

        public InputAction GetEncyclopediaAction() => _encyclopediaAction;

        public InputAction GetMenuAction() => _menuAction;

        public InputAction GetCancelAction() => _cancelAction;

        public InputAction GetCancelSubAction() => _cancelSubAction;

        public InputAction GetConfirmAction() => _confirmAction;

        public InputAction GetOpenPactHistoryAction() => _openPactHistoryAction;

        public InputAction GetOpenMapAction() => _openMapAction;

        public InputAction GetOpenStatsAction() => _openStatsAction;

        public InputAction GetMeetingAdvanceAction() => _meetingAdvanceAction;

        public InputAction GetMeetingSkipAction() => _meetingSkipAction;

        public InputAction GetMeetingBacklogAction() => _meetingBacklogAction;


        /// <summary>
        /// Maps only the four tab-toggle values of GameActions to their actions. Any other value
        /// throws ArgumentOutOfRangeException, so callers must pass one of those four.
        /// </summary>
        public InputAction GetUpperLeftTabAction(GameActions action)
        {
            return action switch
            {
                GameActions.ToggleMapTabAction => _toggleMapTabAction,
                GameActions.ToggleAssetsTabAction => _toggleAssetsTabAction,
                GameActions.ToggleReservedTabAction => _toggleReservedTabAction,
                GameActions.ToggleHintsTabAction => _toggleHintsTabAction,
                _ => throw new ArgumentOutOfRangeException(nameof(action), action, $"Not an upper-left tab action.")
            };
        }

        public InputAction GetDigitAction1() => _digitAction1;
        public InputAction GetDigitAction2() => _digitAction2;
        public InputAction GetDigitAction3() => _digitAction3;
        public InputAction GetDigitAction4() => _digitAction4;
        public InputAction GetDigitAction5() => _digitAction5;
        public InputAction GetDigitAction6() => _digitAction6;
        public InputAction GetDigitAction7() => _digitAction7;
        public InputAction GetDigitAction8() => _digitAction8;
        public InputAction GetDigitAction9() => _digitAction9;
        public InputAction GetDigitAction0() => _digitAction0;
        public InputAction GetDigitActionEx1() => _digitActionEx1;

        public InputAction GetCameraMoverAction() => _cameraMoverAction;
        public InputAction GetGamepadCursorMoveAction() => _gamepadCursorMoveAction;

        /// <summary>
        /// Turns off only the pact history and map open actions; OpenStats is not touched here or
        /// in EnableOpenActions.
        /// </summary>
        public void DisableOpenActions()
        {
            SetActionRequestedEnabled(_openPactHistoryAction, false);
            SetActionRequestedEnabled(_openMapAction, false);
        }

        // 再有効化する
        public void EnableOpenActions()
        {
            SetActionRequestedEnabled(_openPactHistoryAction, true);
            SetActionRequestedEnabled(_openMapAction, true);
        }

        /// <summary>
        /// Passes the same two actions to the base AcquireActionBlock and returns its IDisposable.
        /// The caller holds the block and disposes it when done. DisableOpenActions, by contrast,
        /// needs an explicit EnableOpenActions call to undo it.
        /// </summary>
        public IDisposable AcquireOpenActionBlock()
        {
            return AcquireActionBlock(_openPactHistoryAction, _openMapAction);
        }

        /// <summary>
        /// Move is not in SetEditActionRequests, so this method is the only place in this class
        /// that toggles it.
        /// </summary>
        public void SetMoveActionEnabled(bool isEnabled)
        {
            SetActionRequestedEnabled(_moveAction, isEnabled);
        }

        /// <summary>
        /// Only switches the two cancel actions on; nothing in this class turns them off again.
        /// </summary>
        public void EnableGameMenuCloseActions()
        {
            SetActionRequestedEnabled(_cancelAction, true);
            SetActionRequestedEnabled(_cancelSubAction, true);
        }

        /// <summary>
        /// Maps 1 to 12 onto the Func actions and returns null for any other number, such as 0 or
        /// 13. Callers passing values outside 1 to 12 must handle null.
        /// </summary>
        public InputAction GetFuncAction(int num)
        {
            return num switch
            {
                1 => _funcAction1,
                2 => _funcAction2,
                3 => _funcAction3,
                4 => _funcAction4,
                5 => _funcAction5,
                6 => _funcAction6,
                7 => _funcAction7,
                8 => _funcAction8,
                9 => _funcAction9,
                10 => _funcAction10,
                11 => _funcAction11,
                12 => _funcAction12,
                _ => null
            };
        }

    }

    /// <summary>
    /// Turns the placement modifier actions into keyboard modifier bits and answers questions about
    /// held modifiers. It holds no state and always works on PlayerActionMap.Instance.
    /// </summary>
    public static class PlacementModifierInput
    {
        /// <summary>
        /// ORs the bits from StraightPlacement and SuppressSnap. Example: if StraightPlacement is
        /// held through one modifier key and SuppressSnap is idle, the result is only the bit that
        /// TryGetModifierMask reports for that key.
        /// </summary>
        public static KeyboardModifierMask GetActiveKeyboardModifierMask()
        {
            var playerActionMap = PlayerActionMap.Instance;
            return GetMask(playerActionMap.GetStraightPlacementAction()) | GetMask(playerActionMap.GetSuppressSnapAction());
        }

        /// <summary>
        /// Scans the controls currently resolved for the action. It collects a bit for each pressed
        /// keyboard button whose "&lt;Keyboard&gt;/" path TryGetModifierMask recognises.
        /// </summary>
        private static KeyboardModifierMask GetMask(InputAction action)
        {
            // A disabled action contributes nothing, even if its keys are physically held.
            if (!action.enabled)
            {
                return KeyboardModifierMask.None;
            }

            var mask = KeyboardModifierMask.None;
            foreach (var control in action.controls)
            {
                // Skips non-keyboard controls, non-button controls, released keys and keys with no
                // modifier mapping. The path is rebuilt from the control name: a control named
                // leftShift is looked up as "<Keyboard>/leftShift".
                if (control.device is Keyboard && control is ButtonControl button && button.isPressed && KeyConfigBindingUtility.TryGetModifierMask("<Keyboard>/" + control.name, out var controlMask))
                {
                    // GetBindingIndexForControl returns -1 when no binding matches the control.
                    var bindingIndex = action.GetBindingIndexForControl(control);
                    // A key bound on its own counts as soon as it is pressed. A key inside a
                    // composite, or one with binding index -1, counts only while the whole action
                    // reports pressed. So holding just one part of a two-key composite adds no
                    // bit.
                    if ((bindingIndex >= 0 && !action.bindings[bindingIndex].isPartOfComposite) || action.IsPressed())
                    {
                        // Several held keys add their bits with OR, so seeing the same bit twice
                        // changes nothing.
                        mask |= controlMask;
                    }
                }
            }
            return mask;
        }

        public static bool IsStraightPlacementPressed()
        {
            // 論理アクション状態だけを問い合わせる。
            return IsPressed(GameActions.StraightPlacementAction);
        }

        /// <summary>
        /// Compares the saved default with the held state as an exclusive or. Default true and key
        /// not held gives true. Default true and key held gives false. Default false and key held
        /// gives true. Default false and key not held gives false.
        /// </summary>
        public static bool IsSameTypeConveyorOverwriteAllowed()
        {
            var shiftPressed = IsPressed(GameActions.SwitchOverwriteAction);
            return ZalraliaSaveDataAccessor.GetAllowOverwriteOnDefault() != shiftPressed;
        }

        public static bool IsConnectToLastTransporterExitPressed()
        {
            return IsPressed(GameActions.ConnectToLastTransporterExitAction);
        }

        public static bool IsSnapSuppressed()
        {
            return IsPressed(GameActions.SuppressSnapAction);
        }

        public static bool IsConveyorDragSuppressed()
        {
            return IsPressed(GameActions.SuppressConveyorDragAction);
        }

        /// <summary>
        /// Reads the held value from PlayerMapInteractionInputRouter rather than from the action,
        /// so these checks follow the router's state. A value above zero counts as pressed; zero or
        /// below does not.
        /// </summary>
        private static bool IsPressed(GameActions action)
        {
            return PlayerMapInteractionInputRouter.Instance.GetHeldValue(action) > 0f;
        }
    }
}
