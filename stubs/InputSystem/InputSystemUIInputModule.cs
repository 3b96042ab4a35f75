// Stand-in for Unity Input System (UnityEngine.InputSystem.UI): the UI input module with its move/submit/cancel action references
// (derives from UIBehaviour: the uGUI stand-in has no BaseInputModule, which the game never names).
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour
    {
        [SerializeField] private InputActionAsset m_ActionsAsset;
        [SerializeField] private InputActionReference m_MoveAction;
        [SerializeField] private InputActionReference m_SubmitAction;
        [SerializeField] private InputActionReference m_CancelAction;

        // Setting the asset re-points the references at the actions of the same name in the new asset, as the module does.
        public InputActionAsset actionsAsset
        {
            get => m_ActionsAsset;
            set
            {
                if (value == m_ActionsAsset) return;
                var active = isActiveAndEnabled;
                if (active) DisableOwnActions();
                m_MoveAction = Rebind(m_MoveAction, value);
                m_SubmitAction = Rebind(m_SubmitAction, value);
                m_CancelAction = Rebind(m_CancelAction, value);
                m_ActionsAsset = value;
                if (active) EnableActions();
            }
        }

        public InputActionReference move { get => m_MoveAction; set => m_MoveAction = value; }
        public InputActionReference submit { get => m_SubmitAction; set => m_SubmitAction = value; }
        public InputActionReference cancel { get => m_CancelAction; set => m_CancelAction = value; }

        private static InputActionReference Rebind(InputActionReference reference, InputActionAsset asset)
        {
            var action = reference?.action;
            if (action == null || asset == null) return reference;
            foreach (var map in asset.actionMaps)
            {
                if (action.actionMap != null && map.name != action.actionMap.name) continue;
                var found = map.FindAction(action.name);
                if (found != null) return InputActionReference.Create(found);
            }
            return reference;
        }

        // Like the module, it enables the actions it references while enabled, and disables those it enabled itself.
        private readonly System.Collections.Generic.List<InputAction> _enabledByModule = new();

        protected override void OnEnable()
        {
            base.OnEnable();
            EnableActions();
        }

        private void EnableActions()
        {
            foreach (var reference in new[] { m_MoveAction, m_SubmitAction, m_CancelAction })
            {
                var action = reference?.action;
                if (action == null || action.enabled) continue;
                action.Enable();
                _enabledByModule.Add(action);
            }
        }

        protected override void OnDisable()
        {
            DisableOwnActions();
            base.OnDisable();
        }

        private void DisableOwnActions()
        {
            foreach (var action in _enabledByModule) action.Disable();
            _enabledByModule.Clear();
        }
    }
}
