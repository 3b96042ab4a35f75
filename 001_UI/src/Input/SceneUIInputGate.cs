/*
 * Connects a scene's EventSystem and UI input module to the shared input gate. Initialize points
 * the module at a runtime copy of its actions asset, disables both components and registers them
 * with the gate. OnDestroy releases the registration and destroys the copy.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Input
{
    /// <summary>UIシーン固有のEventSystem/UI入力媒体を共有入力層へ接続する。</summary>
    public sealed class SceneUIInputGate : MonoBehaviour
    {
        [SerializeField] private EventSystem _eventSystem;
        [SerializeField] private InputSystemUIInputModule _inputModule;

        private InputActionAsset _runtimeActions;
        private IDisposable _registration;

        public void Initialize()
        {
            // Calls after a successful registration do nothing.
            if (_registration != null) return;
            if (!_eventSystem || !_inputModule || !_inputModule.actionsAsset)
            {
                throw new InvalidOperationException("Scene UI input dependencies must be assigned.");
            }

            // シーンAssetを直接Enableせず、複製した個体を使う。
            _runtimeActions = Instantiate(_inputModule.actionsAsset);
            // The module now uses the copy, so later enabling or disabling of actions leaves the
            // scene asset untouched.
            _inputModule.actionsAsset = _runtimeActions;
            _inputModule.enabled = false;
            _eventSystem.enabled = false;
            _registration = EventSystemInputGate.Register(_eventSystem, _inputModule);
        }

        private void OnDestroy()
        {
            _registration?.Dispose();
            _registration = null;
            // The copy is disabled before it is destroyed. DestroyImmediate is used outside play
            // mode, where Destroy is not allowed.
            if (_runtimeActions)
            {
                _runtimeActions.Disable();
                if (Application.isPlaying) Destroy(_runtimeActions);
                else DestroyImmediate(_runtimeActions);
            }
        }
    }
}
