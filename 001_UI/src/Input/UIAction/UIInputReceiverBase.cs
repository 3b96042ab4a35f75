/*
 * While enabled, switches input to the UI map and deactivates its own GameObject when Close is
 * performed, unless tips are blocking input. Disabling switches back to the player map and unhooks
 * the handler.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input.UIAction
{
    public class UIInputReceiverBase : MonoBehaviour
    {
        private void OnEnable()
        {
            ActionMapSwitcher.Instance.EnableUIMap();
            UIActionMap.Instance.GetCloseAction().performed += OnClose;
        }
        
        private void OnDisable()
        {
            ActionMapSwitcher.Instance.EnablePlayerMap();
            UIActionMap.Instance.GetCloseAction().performed -= OnClose;
        }
        private void OnClose(InputAction.CallbackContext context)
        {
            if (UI.Tips.TipsInputPolicy.IsBlocked)
            {
                return;
            }

            Debug.Log("UIInputReceiverBase.OnClose");
            // Deactivating runs OnDisable, which restores the player map and removes this handler.
            gameObject.SetActive(false);
        }

        private int OnCursorLeft(InputAction.CallbackContext context) => -1;

        private int OnCursorRight(InputAction.CallbackContext context) => 1;

        private bool OnConfirm(InputAction.CallbackContext context) => true;
    }
}
