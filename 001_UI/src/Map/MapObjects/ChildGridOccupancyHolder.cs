/*
 * Lets a component claim one child grid cell, marking it occupied and remembering the registration
 * that claimed it. Only that same registration, or the component's own destruction, can mark the
 * cell free again.
 */
using System;
using UnityEngine;

namespace Map.MapObjects
{
    public class ChildGridOccupancyHolder : MonoBehaviour
    {
        private ChildGrid _occupyingGrid;
        private RemovedNotifier.Registration _owner;

        public void SetOccupancy(ChildGrid grid, RemovedNotifier.Registration owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            if (_occupyingGrid != null || grid.IsOccupied)
            {
                throw new InvalidOperationException($"ChildGrid {grid.LocalAddress} already occupied");
            }

            _occupyingGrid = grid;
            _owner = owner;
            grid.SetOccupied(true);
        }

        public void ReleaseOccupancy(RemovedNotifier.Registration owner)
        {
            if (_owner != owner)
            {
                return;
            }

            _occupyingGrid?.SetOccupied(false);
            _occupyingGrid = null;
            _owner = null;
        }

        private void OnDestroy()
        {
            // Passes its own stored owner, so the ownership check in ReleaseOccupancy always
            // matches and the cell is freed. With nothing held, both fields are null and nothing
            // happens.
            ReleaseOccupancy(_owner);
        }
    }
}
