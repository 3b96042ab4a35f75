/*
 * Blocks EventSystem navigation whenever application focus changes. It releases the block only
 * after an input update in which move, submit and cancel are enabled and at rest, and have then
 * been reset. A generation counter is bumped on enable, disable and each focus change, which lets
 * recovery notice a focus event that arrived while the actions were being reset. The state runs
 * Inactive while disabled, Unfocused while focus is lost, Recovering after focus returns, and
 * Focused once the block is released.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;

namespace Input
{
    /// <summary>
    ///     Suppresses stale Command navigation and resets UI input after application focus changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UIFocusNavigationGuard : MonoBehaviour
    {
        private enum FocusNavigationState
        {
            Inactive,
            Focused,
            Unfocused,
            Recovering
        }

        [SerializeField] private EventSystem _eventSystem;
        [SerializeField] private InputSystemUIInputModule _inputModule;
        private FocusNavigationState _state = FocusNavigationState.Inactive;
        private IEventSystemNavigationBlock _navigationBlock;
        /// <summary>
        /// TryCompleteRecovery saves this value before resetting the actions and compares it
        /// afterwards.
        /// </summary>
        private int _focusGeneration;
        private bool _hasFocus;
        private bool _isSubscribed;

        private void OnEnable()
        {
            if (!HasValidConfiguration())
            {
                // An invalid setup turns the component off before any subscription or navigation
                // block is taken.
                enabled = false;
                return;
            }

            SubscribeInputUpdate();
            _hasFocus = Application.isFocused;
            _focusGeneration++;
            EnsureNavigationBlock();
            // Even when focus is already present, enabling starts in Recovering with navigation
            // blocked, so input held across the enable is not treated as navigation.
            _state = _hasFocus ? FocusNavigationState.Recovering : FocusNavigationState.Unfocused;
        }

        private void OnDisable()
        {
            UnsubscribeInputUpdate();
            _focusGeneration++;
            _hasFocus = false;
            _state = FocusNavigationState.Inactive;
            ReleaseNavigationBlock();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            HandleApplicationFocusChanged(hasFocus);
        }

        public void HandleApplicationFocusChanged(bool hasFocus)
        {
            // Repeated focus values and events while inactive are ignored. For example, losing
            // focus gives Unfocused with the block held; regaining it gives Recovering, and the
            // block already held is kept.
            if (_state == FocusNavigationState.Inactive || _hasFocus == hasFocus)
            {
                return;
            }

            _hasFocus = hasFocus;
            _focusGeneration++;
            EnsureNavigationBlock();
            _state = hasFocus ? FocusNavigationState.Recovering : FocusNavigationState.Unfocused;
        }

        private void OnAfterInputUpdate()
        {
            TryCompleteRecovery(InputState.currentUpdateType);
        }

        private void TryCompleteRecovery(InputUpdateType updateType)
        {
            if (_state != FocusNavigationState.Recovering || !_hasFocus)
            {
                return;
            }

            // Only dynamic, fixed and manual updates count; other update types leave the guard in
            // Recovering.
            if (!IsPlayerInputUpdate(updateType))
            {
                return;
            }

            if (!_eventSystem || !_inputModule || !_inputModule.isActiveAndEnabled)
            {
                return;
            }

            var move = _inputModule.move?.action;
            var submit = _inputModule.submit?.action;
            var cancel = _inputModule.cancel?.action;
            // For example, a stick still tilted or a submit still held keeps navigation blocked
            // until it is released.
            if (!AreActionsReady(move, submit, cancel) || !AreActionsNeutral(move, submit, cancel))
            {
                return;
            }

            var generation = _focusGeneration;
            ResetNavigationActions();
            // Rechecked after Reset, because focus may have changed during it or an action may
            // have become active again; either case leaves the block in place until a later
            // update.
            if (_state != FocusNavigationState.Recovering || !_hasFocus || generation != _focusGeneration
                || !AreActionsNeutral(move, submit, cancel))
            {
                return;
            }

            ReleaseNavigationBlock();
            _state = FocusNavigationState.Focused;
        }

        private bool HasValidConfiguration()
        {
            if (!_eventSystem || !_inputModule)
            {
                Debug.LogError("UIFocusNavigationGuard requires serialized EventSystem and InputSystemUIInputModule references.", this);
                return false;
            }

            // Both references must live on the same GameObject.
            if (_eventSystem.gameObject != _inputModule.gameObject)
            {
                Debug.LogError("UIFocusNavigationGuard references must belong to the same EventSystem GameObject.", this);
                return false;
            }

            if (_inputModule.move?.action == null || _inputModule.submit?.action == null
                                                  || _inputModule.cancel?.action == null)
            {
                Debug.LogError("UIFocusNavigationGuard requires Move, Submit, and Cancel actions.", this);
                return false;
            }

            return true;
        }

        private void EnsureNavigationBlock()
        {
            // At most one block is held, so calls while already blocked do nothing.
            if (_navigationBlock != null || !_eventSystem)
            {
                return;
            }

            _navigationBlock = EventSystemNavigationGate.AcquireBlock(_eventSystem);
        }

        private void ReleaseNavigationBlock()
        {
            _navigationBlock?.Dispose();
            _navigationBlock = null;
        }

        private void ResetNavigationActions()
        {
            _inputModule?.move?.action?.Reset();
            _inputModule?.submit?.action?.Reset();
            _inputModule?.cancel?.action?.Reset();
        }

        private static bool AreActionsReady(
            UnityEngine.InputSystem.InputAction moveAction,
            UnityEngine.InputSystem.InputAction submitAction,
            UnityEngine.InputSystem.InputAction cancelAction)
        {
            return moveAction != null && submitAction != null && cancelAction != null
                   && moveAction.enabled && submitAction.enabled && cancelAction.enabled;
        }

        private static bool AreActionsNeutral(
            UnityEngine.InputSystem.InputAction moveAction,
            UnityEngine.InputSystem.InputAction submitAction,
            UnityEngine.InputSystem.InputAction cancelAction)
        {
            var moveValue = moveAction.ReadValue<Vector2>();
            return Mathf.Approximately(moveValue.x, 0f)
                   && Mathf.Approximately(moveValue.y, 0f)
                   && !submitAction.IsPressed()
                   && !cancelAction.IsPressed();
        }

        private static bool IsPlayerInputUpdate(InputUpdateType updateType)
        {
            return (updateType & (InputUpdateType.Dynamic | InputUpdateType.Fixed | InputUpdateType.Manual)) != 0;
        }

        private void SubscribeInputUpdate()
        {
            // The flag prevents a second handler on the static update event; OnDisable removes it.
            if (_isSubscribed)
            {
                return;
            }

            InputSystem.onAfterUpdate += OnAfterInputUpdate;
            _isSubscribed = true;
        }

        private void UnsubscribeInputUpdate()
        {
            if (!_isSubscribed)
            {
                return;
            }

            InputSystem.onAfterUpdate -= OnAfterInputUpdate;
            _isSubscribed = false;
        }
    }
}
