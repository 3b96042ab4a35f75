/*
 * Raises ExitPauseRequested when the player moves or uses a map interaction, and each path is
 * gated by its own saved setting. While enabled, the component subscribes to the singleton
 * router's movement stream and to two interaction events, and it drops all three on disable. The
 * movement path is skipped in bird's-eye view and for a zero vector. The plain interaction path is
 * skipped while the pointer is over UI, but the ignoring-UI path is not.
 */
using System;
using Cysharp.Threading.Tasks;
using R3;
using UI.Interaction;
using UnityEngine;
using UnityEngine.InputSystem;
using Utility.SaveData;

namespace Input.PlayerAction
{
    public class ExitPlayerPauseInputNotifier : MonoBehaviour
    {
        /// <summary>
        /// Optional. While it is null, the bird's-eye check counts the view as inactive.
        /// </summary>
        Func<bool> _isOnBirdsEyeView;
        IDisposable _movementSubscription;

        public event Action ExitPauseRequested;

        public void SetIsOnBirdsEyeView(Func<bool> isOnBirdsEyeView)
        {
            // The delegate is invoked again on each movement event, so it can be replaced at any
            // time.
            _isOnBirdsEyeView = isOnBirdsEyeView;
        }
        void OnEnable()
        {
            SubscribeExitPauseActions(true);
        }
        void SubscribeExitPauseActions(bool isEnabled)
        {
            var router = PlayerMapInteractionInputRouter.Instance;
            if (isEnabled)
            {
                // The stream subscription is kept so that disable can dispose it. The events are
                // removed through the same method-group handlers.
                _movementSubscription = router.CompositeMovementPerformed.Subscribe(OnMovementExitPausePerformed);
                router.MapInteractionPerformed += OnMapInteractionExitPausePerformed;
                router.MapInteractionPerformedIgnoringUI += OnMapInteractionExitPausePerformedIgnoringUI;
            }
            else
            {
                _movementSubscription?.Dispose();
                // Cleared so that a repeated disable skips the dispose call.
                _movementSubscription = null;
                router.MapInteractionPerformed -= OnMapInteractionExitPausePerformed;
                router.MapInteractionPerformedIgnoringUI -= OnMapInteractionExitPausePerformedIgnoringUI;
            }
        }
        void OnDisable()
        {
            SubscribeExitPauseActions(false);
        }
        void OnMapInteractionExitPausePerformed(UIOperationRequest ctx)
        {
            if (!ZalraliaSaveDataAccessor.GetExitPauseBySummonActions()) return;
            // A press landing on UI does not exit pause through this path.
            if (PointerOverFinder.IsPointerOverUI) return;
            Notify();
        }
        void OnMapInteractionExitPausePerformedIgnoringUI(UIOperationRequest ctx)
        {
            if (!ZalraliaSaveDataAccessor.GetExitPauseBySummonActions()) return;
            Notify();
        }
        void OnMovementExitPausePerformed(UIOperationRequest ctx)
        {
            if (!ZalraliaSaveDataAccessor.GetExitPauseByMovement()) return;
            // A null delegate yields false, so movement still notifies.
            if (_isOnBirdsEyeView?.Invoke() ?? false) return;
            var value = ctx.Value;
            // Ignores a value whose squared length is about zero, such as (0,0).
            if (Mathf.Approximately(value.sqrMagnitude, 0f)) return;
            Notify();
        }
        void Notify()
        {
            ExitPauseRequested?.Invoke();
        }
    }

}
