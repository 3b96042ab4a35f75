/*
 * Immutable pair of local scale and local position that PortalPresentationDefinition computes for
 * placing one reward sprite.
 */
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public readonly struct PortalRewardTransform
    {
        public PortalRewardTransform(Vector3 localScale, Vector3 localPosition)
        {
            LocalScale = localScale;
            LocalPosition = localPosition;
        }

        public Vector3 LocalScale { get; }
        public Vector3 LocalPosition { get; }
    }
}
