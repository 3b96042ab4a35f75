/*
 * A lazily created singleton that switches between the player, UI and camera-mover action maps.
 * Each Enable method turns its own map on and the other two off, so after a successful call
 * exactly one of the three is enabled. DisableAllMaps turns all three off.
 */
using BaseSystem;

namespace Input
{
    public class ActionMapSwitcher
    {
        private static ActionMapSwitcher _instance;
        public static ActionMapSwitcher Instance => _instance ?? (_instance = new ActionMapSwitcher());

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        private ActionMapSwitcher()
        {
        }

        public void EnablePlayerMap()
        {
            PlayerAction.PlayerActionMap.Instance.Enable();
            UIAction.UIActionMap.Instance.Disable();
            CameraMoverAction.CameraMoverActionMap.Instance.Disable();
        }

        public void EnableUIMap()
        {
            UIAction.UIActionMap.Instance.Enable();
            PlayerAction.PlayerActionMap.Instance.Disable();
            CameraMoverAction.CameraMoverActionMap.Instance.Disable();
        }

        public void EnableDebugMap()
        {
            // When debug commands are off for this build, the method returns before touching any
            // map, so whichever map was enabled before stays enabled.
            if (!BuildDefinition.IsDebugCommandEnabled())
                return;

            CameraMoverAction.CameraMoverActionMap.Instance.Enable();
            UIAction.UIActionMap.Instance.Disable();
            PlayerAction.PlayerActionMap.Instance.Disable();
        }

        public void DisableAllMaps()
        {
            CameraMoverAction.CameraMoverActionMap.Instance.Disable();
            UIAction.UIActionMap.Instance.Disable();
            PlayerAction.PlayerActionMap.Instance.Disable();
        }
    }
}
