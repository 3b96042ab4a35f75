/*
 * Base class for rotation inputs. It subscribes to the router's clockwise and anticlockwise events
 * and ignores them unless a game is being played. Otherwise it passes +1 or -1 to the subclass's
 * Rotate and then raises OnRotatePerformed with the same step. Subclasses reach the preview
 * manager's current direction through putDirection.
 */
using System;
using GameState;
using UI.Cursor.Preview;
using UI.Interaction;

namespace Input.PlayerAction
{
    public abstract class RotationInputBase
    {
        private readonly Action<UIOperationRequest> _rotateActionHandler;
        private readonly Action<UIOperationRequest> _rotateReverseActionHandler;
        private readonly PutPreviewManager _putPreviewManager;

        private bool _isRotationSubscribed;

        public event Action<int> OnRotatePerformed;

        protected PutDirection putDirection => _putPreviewManager.PutDirection;

        protected RotationInputBase(PutPreviewManager putPreviewManager)
        {
            _putPreviewManager = putPreviewManager;
            // The delegates are stored once, so unsubscribing removes the same instances that were
            // added.
            _rotateActionHandler = OnRotate;
            _rotateReverseActionHandler = OnRotateReverse;
        }

        public void SubscribeRotation()
        {
            // The flag makes repeated subscribe or unsubscribe calls harmless, so the handlers are
            // never attached twice.
            if (_isRotationSubscribed) return;

            PlayerMapInteractionInputRouter router = PlayerMapInteractionInputRouter.Instance;
            router.RotateClockwisePerformed += _rotateActionHandler;
            router.RotateAntiClockWisePerformed += _rotateReverseActionHandler;
            _isRotationSubscribed = true;
        }

        public void UnsubscribeRotation()
        {
            if (!_isRotationSubscribed) return;

            PlayerMapInteractionInputRouter router = PlayerMapInteractionInputRouter.Instance;
            router.RotateClockwisePerformed -= _rotateActionHandler;
            router.RotateAntiClockWisePerformed -= _rotateReverseActionHandler;
            _isRotationSubscribed = false;
        }

        protected abstract void Rotate(int clockwiseSteps);

        private void OnRotate(UIOperationRequest ctx)
        {
            // The Unity null test on the state manager also fails for a destroyed one, and in
            // either case the input is dropped.
            if (!GameStateManager.Instance || !GameStateManager.Instance.IsPlayingGame()) return;
            Rotate(1);
            // Raised only after Rotate returns, with +1 for clockwise and -1 for anticlockwise.
            OnRotatePerformed?.Invoke(1);
        }

        private void OnRotateReverse(UIOperationRequest ctx)
        {
            if (!GameStateManager.Instance || !GameStateManager.Instance.IsPlayingGame()) return;
            Rotate(-1);
            OnRotatePerformed?.Invoke(-1);
        }
    }
}
