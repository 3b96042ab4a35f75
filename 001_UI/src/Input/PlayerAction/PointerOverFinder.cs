/*
 * Each frame this raycasts the UI at the pointer position and publishes a static flag saying
 * whether the pointer is over a non-physics hit. It also tells the cursor view whether the top hit
 * is an interactable Selectable. In gamepad operation the position comes from the game's cursor
 * object instead of the mouse. GetPointerOverButton runs the same capture on demand. The flag is
 * shared by all instances and is cleared on disable.
 */
using UI.Cursor;
using UI.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Input.PlayerAction
{
    public class PointerOverFinder : MonoBehaviour
    {
        [SerializeField, HideInInspector] private GraphicRaycaster _raycaster;
        [SerializeField] private CursorViewSwitcher _cursorViewSwitcher;
        private readonly UIPointerRaycastQuery _query = new UIPointerRaycastQuery();
        public static bool IsPointerOverUI { get; private set; }

        void Update()
        {
            UIPointerSnapshot snapshot = Capture();
            // Physics raycaster hits are world objects, so they do not count as UI. Any state
            // other than NoHit counts here, while GetTopSelectable requires exactly Hit.
            IsPointerOverUI = snapshot.State != UIPointerRaycastState.NoHit && snapshot.TopUiHit.module is not PhysicsRaycaster;
            Selectable selectable = GetTopSelectable(snapshot);
            _cursorViewSwitcher.SetInteractable(selectable && selectable.IsInteractable());
        }

        private UIPointerSnapshot Capture()
        {
            var mouse = Mouse.current;
            // With no mouse the result is no hit, even in gamepad mode, since this returns before
            // the cursor lookup; the mouse also supplies the device and display used in the
            // sample.
            if (mouse == null) return new UIPointerSnapshot(UIPointerRaycastState.NoHit, default);
            Vector2 position = mouse.position.ReadValue();
            if (GameState.GameStateManager.Instance && Scene.ZalraliaSceneManager.GetNowOperateType() ==
                Scene.ZalraliaSceneManager.OperateType.Gamepad)
                position = GameState.GameStateManager.Instance.GetCursorPointer().transform.position;
            return _query.Capture(new UIPointerSample(position, mouse.deviceId, mouse.displayIndex.ReadValue()));
        }

        private static Selectable GetTopSelectable(in UIPointerSnapshot snapshot)
        {
            if (snapshot.State != UIPointerRaycastState.Hit || snapshot.TopUiHit.module is PhysicsRaycaster)
                return null;
            GameObject hit = snapshot.TopUiHit.gameObject;
            // A missing, inactive or disabled Selectable yields null.
            return hit && hit.TryGetComponent(out Selectable selectable) && selectable.isActiveAndEnabled ? selectable : null;
        }

        public Button GetPointerOverButton()
        {
            UIPointerSnapshot snapshot = Capture();
            Selectable selectable = GetTopSelectable(snapshot);
            // The cast yields null for an interactable Selectable that is not a Button.
            return selectable && selectable.IsInteractable() ? selectable as Button : null;
        }

        void OnDisable() => IsPointerOverUI = false;
    }
}
