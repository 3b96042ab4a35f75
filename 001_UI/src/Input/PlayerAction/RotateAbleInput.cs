/*
 * Rotates whichever IRotateAble is currently set when a rotate input arrives. It then copies the
 * target's new facing into the put preview's direction so the preview matches.
 */
using System;
using Map.Directions;
using Map.MapObjects.Mono;
using UI.Cursor.Preview;

namespace Input.PlayerAction
{
    public class RotateAbleInput : RotationInputBase
    {
        private IRotateAble _rotateAble;
        private readonly Action _refreshRotateTarget;

        public RotateAbleInput(PutPreviewManager putPreviewManager, Action refreshRotateTarget)
            : base(putPreviewManager)
        {
            // Required because it runs at the start of every rotation, before the target is used.
            // That gives the caller a chance to call SetRotateObject or ResetRotateObject first.
            _refreshRotateTarget = refreshRotateTarget ?? throw new ArgumentNullException(nameof(refreshRotateTarget));
        }

        protected override void Rotate(int clockwiseSteps)
        {
            _refreshRotateTarget();
            _rotateAble?.RotateDirection(clockwiseSteps);

            // No direction is copied when no target is set or the target reports none.
            Direction4? dir = _rotateAble?.GetCurrentDirection();
            if (dir != null)
            {
                putDirection.SetNewDirection((Direction4)dir);
            }
        }

        public void SetRotateObject(IRotateAble rotateAble)
        {
            _rotateAble = rotateAble;
        }

        public void ResetRotateObject()
        {
            _rotateAble = null;
        }
    }
}
