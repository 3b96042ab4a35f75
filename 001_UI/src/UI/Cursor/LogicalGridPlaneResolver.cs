/*
 * Maps a camera ray to a grid cell. It intersects the ray with the horizontal plane through the
 * world origin and asks a supplied lookup which child grid contains that point; the result carries
 * the point and both grid levels.
 */
using System;
using UnityEngine;

namespace UI.Cursor
{
    public sealed class LogicalGridPlaneResolver
    {
        /// <summary>
        /// The plane at y = 0, facing up; cells are found where the ray meets this plane, not where
        /// it hits scene geometry.
        /// </summary>
        private static readonly Plane GridPlane = new Plane(Vector3.up, Vector3.zero);

        private readonly Func<Vector3, Map.ChildGrid> _getChildGridFromWorldPosition;

        public LogicalGridPlaneResolver(Func<Vector3, Map.ChildGrid> getChildGridFromWorldPosition)
        {
            // A null lookup is rejected here, so TryResolve never has to check it.
            _getChildGridFromWorldPosition = getChildGridFromWorldPosition ?? throw new ArgumentNullException(nameof(getChildGridFromWorldPosition));
        }

        public bool TryResolve(Ray ray, out LogicalGridPlaneHit hit)
        {
            hit = default;
            // Fails when the ray runs parallel to the plane or the plane lies behind the ray's
            // origin.
            if (!GridPlane.Raycast(ray, out float rayDistance))
            {
                return false;
            }

            Vector3 worldPosition = ray.GetPoint(rayDistance);
            Map.ChildGrid childGrid = _getChildGridFromWorldPosition(worldPosition);
            Map.ParentGrid parentGrid = childGrid?.ParentGrid;
            // Fails when the point lies in no child grid or that child grid has no parent; hit
            // then stays default.
            if (parentGrid == null)
            {
                return false;
            }

            hit = new LogicalGridPlaneHit(worldPosition, parentGrid, childGrid);
            return true;
        }
    }

    public readonly struct LogicalGridPlaneHit
    {
        public LogicalGridPlaneHit(
            Vector3 worldPosition,
            Map.ParentGrid parentGrid,
            Map.ChildGrid childGrid)
        {
            WorldPosition = worldPosition;
            ParentGrid = parentGrid;
            ChildGrid = childGrid;
        }

        public Vector3 WorldPosition { get; }
        public Map.ParentGrid ParentGrid { get; }
        public Map.ChildGrid ChildGrid { get; }
    }
}
