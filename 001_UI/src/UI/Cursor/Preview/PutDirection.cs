/*
 * Holds the put direction as a base value plus an optional temporary override, and GetDirection
 * returns the override when one is set. Changes are pushed through an R3 subject. Every setter
 * except Override publishes only when the effective direction actually changes.
 */
using System;
using Map.Directions;
using R3;

namespace UI.Cursor.Preview
{
    public class PutDirection : IDisposable
    {
        private readonly Subject<Direction4> _onDirectionChanged = new();

        public Observable<Direction4> OnDirectionChanged => _onDirectionChanged;

        private Direction4 _direction ;
        private Direction4? _temporaryOverrideDirection;

        /// <summary>
        /// Always publishes, even when the direction is unchanged, and drops any temporary
        /// override.
        /// </summary>
        public void Override(Direction4 direction)
        {
            _temporaryOverrideDirection = null;
            _direction = direction;
            _onDirectionChanged.OnNext(GetDirection());
        }

        /// <summary>
        /// E.g. with no override and a base equal to the new override, the effective direction
        /// stays the same and nothing is published.
        /// </summary>
        public void SetTemporaryOverride(Direction4 direction)
        {
            var previousDirection = GetDirection();
            _temporaryOverrideDirection = direction;

            if (previousDirection != GetDirection())
            {
                _onDirectionChanged.OnNext(GetDirection());
            }
        }

        /// <summary>
        /// Without an override there is nothing to clear or publish.
        /// </summary>
        public void ClearTemporaryOverride()
        {
            if (!_temporaryOverrideDirection.HasValue)
            {
                return;
            }

            var previousDirection = GetDirection();
            _temporaryOverrideDirection = null;

            if (previousDirection != GetDirection())
            {
                _onDirectionChanged.OnNext(GetDirection());
            }
        }

        public void SetNewDirection(Direction4 nextDir)
        {
            SetBaseDirection(nextDir);
        }

        public Direction4 GetDirection()
        {
            return _temporaryOverrideDirection ?? _direction;
        }

        public Direction4 GetBaseDirection()
        {
            return _direction;
        }

        /// <summary>
        /// Rotates the effective direction, including a temporary override, then stores the result
        /// as the new base and clears the override.
        /// </summary>
        public Direction4 Rotate(int clockwiseSteps)
        {
            var rotatedDirection = DirectionCalc.Rotate(GetDirection(), clockwiseSteps);
            SetBaseDirection(rotatedDirection);
            return GetDirection();
        }

        private void SetBaseDirection(Direction4 nextDir)
        {
            var previousDirection = GetDirection();
            _temporaryOverrideDirection = null;
            _direction = nextDir;

            if (previousDirection != GetDirection())
            {
                _onDirectionChanged.OnNext(GetDirection());
            }
        }

        public void Dispose()
        {
            _onDirectionChanged?.Dispose();
        }
    }
}
