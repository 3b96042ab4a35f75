/*
 * Immutable pointer input for a raycast query: screen position, pointer id and target display
 * index.
 */
using UnityEngine;

namespace UI.Interaction
{
    public readonly struct UIPointerSample
    {
        public UIPointerSample(Vector2 position, int pointerId, int displayIndex)
        {
            Position = position;
            PointerId = pointerId;
            DisplayIndex = displayIndex;
        }

        public Vector2 Position { get; }
        public int PointerId { get; }
        public int DisplayIndex { get; }
    }
}
