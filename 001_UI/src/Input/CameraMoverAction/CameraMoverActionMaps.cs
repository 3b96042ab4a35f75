/*
 * Provides a debug camera. CameraMoverActionMap defines the keyboard and mouse actions, and
 * CameraPositionMover moves the main camera's local position with them. The mover subscribes to
 * the shared map's actions while it is enabled, but only responds between Activate and Inactivate;
 * Activate requires debug commands to be enabled and switches to the debug map. WASD pans
 * continuously in Update, the scroll wheel shifts depth once per event, and space restores the
 * transform cached at Awake. All movement is clamped to a box around that cached position.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input.CameraMoverAction
{
    public class CameraMoverActionMap : InputActionMapBase
    {
        private static CameraMoverActionMap _instance;

        private readonly InputAction _moveXYAction;
        private readonly InputAction _moveZAction;
        private readonly InputAction _resetAction;
        private readonly InputAction _deactivateAction;

        /// <summary>
        /// Created on first access and then shared, so every mover attaches its handlers to the
        /// same action objects.
        /// </summary>
        public static CameraMoverActionMap Instance => _instance ??= new CameraMoverActionMap();

        private CameraMoverActionMap() : base(nameof(CameraMoverActionMap))
        {
            _moveXYAction = AddAction("MoveXY", InputActionType.Value, InputActionRole.Command);
            // The 2DVector composite gives a Vector2 with components from -1 to 1. By default it
            // is normalized, so W+D reads roughly (0.71, 0.71).
            _moveXYAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");

            _moveZAction = AddAction("MoveZ", InputActionType.Value, InputActionRole.Command);
            // The scroll value arrives as one float per scroll event, and its size depends on the
            // device.
            _moveZAction.AddBinding("<Mouse>/scroll/y");

            _resetAction = AddAction("Reset", InputActionType.Button, InputActionRole.Command);
            _resetAction.AddBinding("<Keyboard>/space");

            _deactivateAction = AddAction("Deactivate", InputActionType.Button, InputActionRole.Command);
            _deactivateAction.AddBinding("<Keyboard>/escape");
        }

        public InputAction GetMoveXYAction() => _moveXYAction;
        public InputAction GetMoveZAction() => _moveZAction;
        public InputAction GetResetAction() => _resetAction;
        /// <summary>
        /// Returns the escape-bound Deactivate action, which OnEnable wires to Inactivate.
        /// </summary>
        public InputAction GetEndDebugAction() => _deactivateAction;
    }

    public class CameraPositionMover : MonoBehaviour
    {
        [SerializeField] private Camera _mainCamera;
        [SerializeField] private GameObject _controllerUI;
        [SerializeField] private UI.ManualUI.ManualCommandCell _scrollUpCommand;
        [SerializeField] private UI.ManualUI.ManualCommandCell _scrollDownCommand;

        [Header("Move Sensitivity")]
        [SerializeField] private float _xSensitivity = 5.0f;
        [SerializeField] private float _ySensitivity = 5.0f;
        [SerializeField] private float _zSensitivity = 2f;

        [Header("Move Limit")]
        private readonly float _xLimit = 10f;
        private readonly float _yLimit = 5.0f;
        private readonly float _zForwardLimit = 18f;
        private readonly float _zBackwardLimit = 110f;

        private Vector2 _moveXYInput;
        private bool _isActive;
        private Vector3 _initialLocalPosition;
        private Quaternion _initialLocalRotation;
        /// <summary>
        /// Stays false until caching runs with a camera assigned. While it is false, reset does
        /// nothing and positions pass unclamped.
        /// </summary>
        private bool _hasInitialTransform;

        private void Awake()
        {
            CacheInitialTransform();
        }

        /// <summary>
        /// The map is a singleton that outlives this component, so every handler added here has to
        /// be removed in OnDisable.
        /// </summary>
        private void OnEnable()
        {
            CameraMoverActionMap inputActionMap = CameraMoverActionMap.Instance;
            InputAction moveXYAction = inputActionMap.GetMoveXYAction();
            moveXYAction.performed += OnMoveXY;
            moveXYAction.canceled += OnMoveXYCanceled;

            InputAction moveZAction = inputActionMap.GetMoveZAction();
            moveZAction.performed += OnMoveZ;

            InputAction resetAction = inputActionMap.GetResetAction();
            resetAction.performed += OnReset;

            InputAction endDebugAction = inputActionMap.GetEndDebugAction();
            endDebugAction.performed += Inactivate;

            if (_controllerUI != null)
            {
                _controllerUI.SetActive(false);
            }
        }

        private void OnDisable()
        {
            CameraMoverActionMap inputActionMap = CameraMoverActionMap.Instance;
            InputAction moveXYAction = inputActionMap.GetMoveXYAction();
            moveXYAction.performed -= OnMoveXY;
            moveXYAction.canceled -= OnMoveXYCanceled;

            InputAction moveZAction = inputActionMap.GetMoveZAction();
            moveZAction.performed -= OnMoveZ;

            InputAction resetAction = inputActionMap.GetResetAction();
            resetAction.performed -= OnReset;

            InputAction endDebugAction = inputActionMap.GetEndDebugAction();
            endDebugAction.performed -= Inactivate;
        }

        private void Update()
        {
            // Input is only applied while active, and the Unity null test also catches a destroyed
            // camera.
            if (!_isActive || !_mainCamera) return;

            // For example, holding D at 60 fps moves x by 1 × 5 × (1/60) ≈ 0.083 per frame.
            Vector3 moveDelta = new Vector3(_moveXYInput.x * _xSensitivity, _moveXYInput.y * _ySensitivity, 0f) * Time.deltaTime;
            if (moveDelta.sqrMagnitude > 0f)
            {
                Transform cameraTransform = _mainCamera.transform;
                Vector3 targetLocalPos = cameraTransform.localPosition + moveDelta;
                cameraTransform.localPosition = ClampLocalPosition(targetLocalPos);
            }
        }

        private void CacheInitialTransform()
        {
            if (_mainCamera == null)
            {
                return;
            }

            _initialLocalPosition = _mainCamera.transform.localPosition;
            _initialLocalRotation = _mainCamera.transform.localRotation;
            _hasInitialTransform = true;
        }

        public void Activate(InputAction.CallbackContext context)
        {
            // Returns early when debug commands are disabled, so _isActive stays false and every
            // handler stays inert.
            if (!BaseSystem.BuildDefinition.IsDebugCommandEnabled())
                return;

            ActionMapSwitcher.Instance?.EnableDebugMap();
            _isActive = true;
            
            if (_controllerUI != null)
            {
                RefreshControllerCommands();
                _controllerUI.SetActive(true);
            }

            // Retries the cache in case the camera was null at Awake. Clamping and reset then work
            // from the position at first activation.
            if (!_hasInitialTransform)
            {
                CacheInitialTransform();
            }
        }

        internal void RefreshControllerCommands()
        {
            // Fills both command cells with the scroll bindings' display text. Unlike the
            // null-checked controller UI, both cells have to be assigned.
            _scrollUpCommand.SetCommand(Utility.StringFormatter.BindingDisplayFormatter.Format("<Mouse>/scroll/up", string.Empty, false));
            _scrollDownCommand.SetCommand(Utility.StringFormatter.BindingDisplayFormatter.Format("<Mouse>/scroll/down", string.Empty, false));
        }

        /// <summary>
        /// Also handles escape. It always switches back to the player map, even if this camera was
        /// never activated.
        /// </summary>
        public void Inactivate(InputAction.CallbackContext context)
        {
            ActionMapSwitcher.Instance?.EnablePlayerMap();
            _isActive = false;
            // Clears held input so the next activation does not resume an old pan.
            _moveXYInput = Vector2.zero;

            if (_controllerUI != null)
            {
                _controllerUI.SetActive(false);
            }
        }

        private void OnMoveXY(InputAction.CallbackContext context)
        {
            // New input is ignored while inactive. OnMoveXYCanceled clears without that check, so
            // a key released while inactive still stops motion.
            if (!_isActive) return;
            _moveXYInput = context.ReadValue<Vector2>();
        }

        private void OnMoveXYCanceled(InputAction.CallbackContext context)
        {
            _moveXYInput = Vector2.zero;
        }

        private void OnMoveZ(InputAction.CallbackContext context)
        {
            if (!_isActive || _mainCamera == null) return;
            float zDelta = context.ReadValue<float>();

            Transform cameraTransform = _mainCamera.transform;
            Vector3 target = cameraTransform.localPosition;
            // Each scroll event moves z by its value times 2, with no Time.deltaTime. For example,
            // a value of 1 moves 2 units toward +z.
            target.z += zDelta * _zSensitivity;
            cameraTransform.localPosition = ClampLocalPosition(target);
        }

        private void OnReset(InputAction.CallbackContext context)
        {
            // Restores both the local position and the local rotation to the cached values.
            if (!_isActive || _mainCamera == null || !_hasInitialTransform) return;

            Transform cameraTransform = _mainCamera.transform;
            cameraTransform.localPosition = _initialLocalPosition;
            cameraTransform.localRotation = _initialLocalRotation;
        }

        /// <summary>
        /// Clamps the offset rather than the absolute position. With an initial position of (0, 2,
        /// -20), a target of (15, 2, -200) has offset (15, 0, -180), which clamps to (10, 0, -110)
        /// and gives (10, 2, -130).
        /// </summary>
        private Vector3 ClampLocalPosition(Vector3 localPos)
        {
            if (!_hasInitialTransform)
            {
                return localPos;
            }

            Vector3 offset = localPos - _initialLocalPosition;
            offset.x = Mathf.Clamp(offset.x, -_xLimit, _xLimit);
            offset.y = Mathf.Clamp(offset.y, -_yLimit, _yLimit);
            float minZ = -_zBackwardLimit;
            float maxZ = _zForwardLimit;
            offset.z = Mathf.Clamp(offset.z, minZ, maxZ);
            return _initialLocalPosition + offset;
        }
    }
}
