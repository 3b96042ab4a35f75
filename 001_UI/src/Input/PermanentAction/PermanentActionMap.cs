/*
 * Defines a singleton action map with one action, which toggles the screen mode through the save
 * data accessor. The action's binding is enter combined with a modifier composite built for the
 * Alt mask.
 */
using Utility.SaveData;
using UnityEngine.InputSystem;

namespace Input.PermanentAction
{
    public class PermanentActionMap : InputActionMapBase
    {
        private static PermanentActionMap _instance;

        private readonly InputAction _switchScreenModeAction;

        public static PermanentActionMap Instance => _instance ??= new PermanentActionMap();

        private PermanentActionMap() : base(nameof(PermanentActionMap))
        {
            _switchScreenModeAction = AddAction("SwitchScreenMode", InputActionType.Button, InputActionRole.Command);

            // Runs before AddCompositeBinding, which refers to the composite by the name it
            // registers.
            KeyConfigBindingUtility.EnsureExactKeyboardModifierCompositeRegistered();
            // All three modifiers are supplied while the mask names only Alt; how they are matched
            // is left to the registered composite.
            _switchScreenModeAction.AddCompositeBinding(KeyConfigBindingUtility.GetExactKeyboardModifierCompositeName(KeyboardModifierMask.Alt))
                .With("Binding", "<Keyboard>/enter")
                .With("Modifier1", "<Keyboard>/shift")
                .With("Modifier2", "<Keyboard>/ctrl")
                .With("Modifier3", "<Keyboard>/alt");
            // Subscribed once in the private constructor, so the handler lasts as long as the
            // singleton.
            _switchScreenModeAction.performed += _ => ToggleScreenMode();
        }
        
        public InputAction GetSwitchScreenModeAction()
        {
            return _switchScreenModeAction;
        }

        private void ToggleScreenMode()
        {
            ZalraliaSaveDataAccessor.ToggleScreenModeByShortcut();
        }
    }
}
