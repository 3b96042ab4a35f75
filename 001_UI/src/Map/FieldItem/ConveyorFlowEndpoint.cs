/*
 * All three values are fixed at construction. Because this is a readonly struct copied by value,
 * edges that hold the same endpoint never alias one another.
 */
using UnityEngine;

namespace Map.FieldItem
{
    /// <summary>搬送経路の端点。種別・グローバルアドレス・描画用のワールド座標を持つ。</summary>
    public readonly struct ConveyorFlowEndpoint
    {
        public ConveyorFlowEndpoint(ConveyorFlowEndpointType type, Vector2Int address, Vector3 worldPosition)
        {
            Type = type;
            Address = address;
            WorldPosition = worldPosition;
        }

        public ConveyorFlowEndpointType Type { get; }
        public Vector2Int Address { get; }
        public Vector3 WorldPosition { get; }
    }
}
