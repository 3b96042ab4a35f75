/*
 * Builds a singleton input map holding seven named actions with fixed roles. It adds one
 * Presentation-role button for every GameActions value apart from two skipped values, and stores
 * each in a dictionary. Four enum values reuse named actions, so a getter and its dictionary entry
 * return the same InputAction. Keyboard and gamepad bindings are attached only to the Close,
 * Rotate, Move and Confirm actions. AcquireConfiguredSources passes every dictionary action to a
 * single presentation request.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Input.UIAction
{
    public class UIActionMap : InputActionMapBase
    {
        /// <summary>
        /// Holds one entry for each GameActions value except SwitchScreenModeAction and
        /// OpenPactAction; GetConfiguredAction throws KeyNotFoundException for those two.
        /// </summary>
        private readonly Dictionary<GameActions, InputAction> _configuredActions = new();
        private static UIActionMap _instance;

        private readonly InputAction _closeAction;
        private readonly InputAction _rotateAction;
        private readonly InputAction _moveAction;
        private readonly InputAction _confirmAction;
        private readonly InputAction _meetingAdvanceAction;
        private readonly InputAction _meetingSkipAction;
        private readonly InputAction _meetingBacklogAction;

        /// <summary>
        /// Created on first access and reused afterwards; the constructor is private, so this is
        /// the only way to get an instance.
        /// </summary>
        public static UIActionMap Instance => _instance ??= new UIActionMap();

        public IReadOnlyDictionary<GameActions, InputAction> ConfiguredActions => _configuredActions;

        public InputAction GetConfiguredAction(GameActions action) => _configuredActions[action];

        public IDisposable AcquireConfiguredSources() => AcquirePresentationRequest(_configuredActions.Values);

        private UIActionMap() : base("UIActionMap")
        {
            _closeAction = AddAction("Close", type: InputActionType.Button, role: InputActionRole.Command);
            _rotateAction = AddAction("Rotate", type: InputActionType.Button, role: InputActionRole.Command);
            _moveAction = AddAction("Move", type: InputActionType.Value, role: InputActionRole.Command);
            _confirmAction = AddAction("Confirm", type: InputActionType.Button, role: InputActionRole.Command);
            _meetingAdvanceAction = AddAction("MeetingAdvance", type: InputActionType.Button, role: InputActionRole.Presentation);
            _meetingSkipAction = AddAction("MeetingSkip", type: InputActionType.Button, role: InputActionRole.Presentation);
            _meetingBacklogAction = AddAction("MeetingBacklog", type: InputActionType.Button, role: InputActionRole.Presentation);

            // 自动生成 InGameUI 所有动作
            var actionValues = Enum.GetValues(typeof(GameActions));
            foreach (GameActions actionEnum in actionValues)
            {
                if (actionEnum == GameActions.SwitchScreenModeAction || actionEnum == GameActions.OpenPactAction)
                {
                    continue; // 跳过由其他 InputActionMap 处理的动作
                }

                var actionName = actionEnum.ToString();
                InputAction action;

                // For example, ConfirmAction maps to the existing "Confirm" action, which carries
                // the F key and gamepad A bindings. A new action is named after its enum value.
                switch (actionEnum)
                {
                    case GameActions.ConfirmAction:
                        action = _confirmAction;
                        break;
                    case GameActions.MeetingAdvanceAction:
                        action = _meetingAdvanceAction;
                        break;
                    case GameActions.MeetingSkipAction:
                        action = _meetingSkipAction;
                        break;
                    case GameActions.MeetingBacklogAction:
                        action = _meetingBacklogAction;
                        break;
                    // The fallback creates a Presentation-role button that receives no bindings in
                    // this constructor.
                    default:
                        // 创建新 Action（Button 类型表示离散事件）
                        action = AddAction(actionName, type: InputActionType.Button, role: InputActionRole.Presentation);
                        break;
                }

                _configuredActions.Add(actionEnum, action);
            }


            // 配置按键绑定
            _closeAction.AddBinding("<Keyboard>/x");
            // Close ends up with three bindings, X, Escape and gamepad B, which are added on
            // either side of Rotate's single R binding.
            _rotateAction.AddBinding("<Keyboard>/r");
            _closeAction.AddBinding("<Keyboard>/escape");
            _closeAction.AddBinding("<Gamepad>/B");

            _confirmAction.AddBinding("<Keyboard>/f");
            _confirmAction.AddBinding("<Gamepad>/A");

            // 方向选择（WASD + 左摇杆）
            _moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");

            // The left stick is added as a second composite on the same Move action, so keyboard
            // and stick produce one Vector2 value. This composite uses a mode parameter that the
            // keyboard composite leaves unset.
            _moveAction.AddCompositeBinding("2DVector(mode=2)")
                .With("Up", "<Gamepad>/leftStick/up")
                .With("Down", "<Gamepad>/leftStick/down")
                .With("Left", "<Gamepad>/leftStick/left")
                .With("Right", "<Gamepad>/leftStick/right");
        }

        #region 提供访问接口

        public InputAction GetCloseAction() => _closeAction;

        public InputAction GetRotateAction() => _rotateAction;

        public InputAction GetMoveAction() => _moveAction;

        public InputAction GetConfirmAction() => _confirmAction;

        public InputAction GetMeetingAdvanceAction() => _meetingAdvanceAction;

        public InputAction GetMeetingSkipAction() => _meetingSkipAction;

        public InputAction GetMeetingBacklogAction() => _meetingBacklogAction;

        #endregion
    }
}
