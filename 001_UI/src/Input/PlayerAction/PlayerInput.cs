/*
 * Each frame, this reads the routed movement vector and turns it into four direction flags. It
 * then drives the mover and the idle or dash animation, and times how long the main action is held
 * before switching to the hold animation. Movement can be suspended by counted leases from
 * AcquireMovementBlock or by the world input policy; while it is suspended, the vector and flags
 * are zeroed every frame. Main-action press, release and pause-cancel events come from the router
 * singleton, subscribed in OnEnable and removed in OnDisable, and they start or stop the hold
 * timer that Update advances. The animation controller reads isAnyInput through a delegate set in
 * Awake.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Animator.Spine;
using Animator.Spine.Momoko;
using Cysharp.Threading.Tasks;
using GameState;
using Input.CameraMoverAction;
using Map.Directions;
using Player;
using R3;
using R3.Triggers;
using R3.Unity;
using UI.Cursor;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.SaveData;

namespace Input.PlayerAction
{
    public class PlayerInput : MonoBehaviour
    {
        [SerializeField] private PlayerAnimationController _anim;
        [SerializeField] private SleepingAnimationController _sleepingAnim;
        [SerializeField] private PlayerMover _mover = default!;

        [FormerlySerializedAs("_directionController")] [SerializeField]
        private PlayerSkinSetter _skinSetter = null!;

        [SerializeField] private CameraPositionMover _cameraPositionMover = default!;

        /// <summary>
        /// Seconds of unscaled time since the main action was performed; compared with
        /// HoldThreshold only while isCountingHold is set.
        /// </summary>
        private float _holdCounter;

        /// <summary>
        /// キーを押し続けたと判定するまでの時間(秒)
        /// </summary>
        private const float HoldThreshold = 0.5f;

        /// <summary>
        /// Number of leases not yet disposed; movement counts as blocked while it is above zero.
        /// Example: two callers acquire, one disposes, the count is 1 and movement stays blocked.
        /// </summary>
        private int _movementBlockCount;
        internal bool IsMovementBlocked => _movementBlockCount > 0 || GameplayWorldInputPolicy.IsBlocked;

        /// <summary>
        /// Input is cleared at once only on the 0-to-1 transition, so the flags already read false
        /// before the next Update runs; later acquisitions just raise the count. The returned lease
        /// releases this block when disposed.
        /// </summary>
        public IDisposable AcquireMovementBlock()
        {
            _movementBlockCount++;
            if (_movementBlockCount == 1) ClearMovementInput();
            return new MovementBlockLease(this);
        }

        private void ReleaseMovementBlock()
        {
            // Guards against an unmatched release driving the count below zero.
            if (_movementBlockCount <= 0) return;
            _movementBlockCount--;
        }

        private void Awake()
        {
            // The controller pulls the moving state through this delegate, so it sees whatever the
            // latest Update or ClearMovementInput left.
            _anim.getIsMoving = () => isAnyInput;
        }

        private void Update()
        {
            // Clearing on every blocked frame keeps stale flags from moving the player or holding
            // the dash animation; the early return also freezes hold counting.
            if (IsMovementBlocked)
            {
                ClearMovementInput();
                return;
            }
            // At a time scale of zero or below, this returns before reading input, so the flags
            // keep last frame's values and the hold timer does not advance.
            if (Time.timeScale <= 0)
                return;
            // The router builds this as right minus left and up minus down held values, so
            // opposing keys on one axis cancel to zero.
            _moveInput = PlayerMapInteractionInputRouter.Instance.MoveValue;

            // Only the sign of each axis is used. Example: (0.3, -1) sets East and South and
            // leaves North and West false.
            isInputNorth = _moveInput.y > 0;
            isInputWest = _moveInput.x < 0f;

            isInputSouth = _moveInput.y < 0;
            isInputEast = _moveInput.x > 0f;
            
            if (_sleepingAnim)
            {
                _sleepingAnim.SetVerticalInput(isInputSouth ? VerticalInput.South :
                    isInputNorth ? VerticalInput.North : VerticalInput.Neutral);
                _sleepingAnim.SetHorizontalInput(isInputWest ? HorizontalInput.West :
                    isInputEast ? HorizontalInput.East : HorizontalInput.Neutral);
            }

            isAnyInput = isInputWest ||
                         isInputEast ||
                         isInputSouth ||
                         isInputNorth;

            if (isAnyInput)
                MovePlayer(_moveInput,
                    _speed);

            // Skin and animation are driven only while the animation controller is active. Facing
            // is updated only for a nonzero x, so pure vertical movement keeps the last left or
            // right facing.
            if (_anim.isActiveAndEnabled)
            {
                _skinSetter.ReceiveInput(_moveInput);
                Animator.Spine.Momoko.PlayerAnimationController.PlayerSpineTrack track = PlayerAnimationController.PlayerSpineTrack.Walk;
                string anim = "act_idle";
                if (isAnyInput)
                {
                    anim = "act_dash";
                }

                if (_moveInput.x != 0)
                {
                    _anim.SetLR(_moveInput.x > 0);
                }

                _anim.SetAnim(track, anim, _anim.IsBack);
            }

            // With the player action map disabled, any hold in progress is dropped so it cannot
            // trigger later.
            if (!PlayerActionMap.Instance.IsEnable())
            {
                isCountingHold = false;
                _holdCounter = 0;
            }

            if (!isCountingHold) return;

            // The counter is checked before it is increased, so the hold animation starts on the
            // first frame after more than 0.5 s has accumulated. Clearing isCountingHold makes
            // SetAnimHold(true) run only once per press.
            if (_holdCounter > HoldThreshold)
            {
                _anim.SetAnimHold(true);
                isCountingHold = false;
            }
            else
            {
                _holdCounter += Time.unscaledDeltaTime;
            }
        }

        /// <summary>
        /// Horizontal and vertical movement are applied as separate mover calls. East is checked
        /// before West and North before South, though one vector never sets both flags of an axis.
        /// </summary>
        private void MovePlayer(Vector2 input, float speed)
        {
            // The product is nonzero only when both axes are nonzero, which is the diagonal case.
            if (Mathf.Abs(input.x * input.y) > 0)
            {
                //斜めに移動する際はスピードを計算上速くなってしまうので、補正する
                speed = _mover.NormalizeDiagonalMove(speed);
            }

            if (isInputEast)
            {
                _mover.MoveEast(speed);
            }
            else if (isInputWest)
            {
                _mover.MoveWest(speed);
            }

            if (isInputNorth)
            {
                _mover.MoveNorth(speed);
            }
            else if (isInputSouth)
            {
                _mover.MoveSouth(speed);
            }
        }

        private void EnableActions()
        {
            var r = PlayerMapInteractionInputRouter.Instance;
            r.MainPerformed += OnMainActionPerformed;
            r.MainCanceled += OnMainActionCanceled;
            r.MapInteractionsCanceledByPause += OnMapInteractionsCanceledByPause;
            PlayerActionMap.Instance.GetMenuAction().performed += OnMenuActionPerformed;
        }

        /// <summary>
        /// Mirrors EnableActions, and also disables the whole player action map.
        /// </summary>
        private void DisableActions()
        {
            var r = PlayerMapInteractionInputRouter.Instance;
            r.MainPerformed -= OnMainActionPerformed;
            r.MainCanceled -= OnMainActionCanceled;
            r.MapInteractionsCanceledByPause -= OnMapInteractionsCanceledByPause;
            PlayerActionMap.Instance.GetMenuAction().performed -= OnMenuActionPerformed;
            PlayerActionMap.Instance.Disable();
        }

        private void OnEnable()
        {
            EnableActions();
        }

        private void OnDisable()
        {
            DisableActions();
        }

        #region action
        /// <summary>
        /// Resets every movement output together, so Update and the animation delegate never see a
        /// vector and flags that disagree.
        /// </summary>
        private void ClearMovementInput()
        {
            _moveInput = Vector2.zero;
            isInputNorth = false;
            isInputWest = false;
            isInputSouth = false;
            isInputEast = false;
            isAnyInput = false;
        }

        /// <summary>
        /// Only the Performed phase counts. A pointer press over UI is ignored so a click on UI
        /// does not also trigger the player action. A new press restarts the hold timer from zero.
        /// </summary>
        private void OnMainActionPerformed(UIOperationRequest context)
        {
            if (context.Phase != UIOperationPhase.Performed) return;
            if (context.Kind == UIOperationKind.Pointer && PointerOverFinder.IsPointerOverUI) return;
            _anim.SetAnimAction();
            isCountingHold = true;

            _holdCounter = 0f;
        }

        private void OnMainActionCanceled(UIOperationRequest context)
        {
            // A release always ends the hold animation, whether or not the threshold was reached.
            _anim.SetAnimHold(false);
            isCountingHold = false;
        }

        // マップ操作がポーズでキャンセルされた際は入力を初期化する
        private void OnMapInteractionsCanceledByPause()
        {
            _anim.SetAnimHold(false);
            isCountingHold = false;
            _holdCounter = 0f;
        }

        private void OnMenuActionPerformed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // The menu action is subscribed directly, not through the router, so the world input
            // policy is checked here.
            if (GameplayWorldInputPolicy.IsBlocked) return;
            _anim.SetAnimMenu();
        }
        #endregion

        public bool isCountingHold;
        public bool isAnyInput;

        /// <summary>
        /// Dispose releases the block once and then drops the owner, so further Dispose calls do
        /// nothing. The Unity object check skips the release if the component has been destroyed.
        /// </summary>
        private sealed class MovementBlockLease : IDisposable
        {
            private PlayerInput _owner;
            internal MovementBlockLease(PlayerInput owner) => _owner = owner;

            public void Dispose()
            {
                if (_owner) _owner.ReleaseMovementBlock();
                _owner = null;
            }
        }

        #region can move...

        [SerializeField] private float _speed;

        public bool isInputNorth;
        public bool isInputWest;
        public bool isInputSouth;
        public bool isInputEast;

        float _horizontalInput;

        float _verticalInput;

        private Vector2 _moveInput;

        #endregion
    }
}
