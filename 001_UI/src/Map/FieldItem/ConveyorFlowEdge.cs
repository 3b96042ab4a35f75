/*
 * Immutable pair of conveyor endpoints. From and To are set once in the constructor, and as a
 * readonly value type the whole edge is copied by value.
 */
using Map.Directions;

namespace Map.FieldItem
{
    /// <summary>搬送元から搬送先への1本の流れ。</summary>
    public readonly struct ConveyorFlowEdge
    {
        public ConveyorFlowEdge(
            ConveyorFlowEndpoint from,
            ConveyorFlowEndpoint to,
            Direction4 flowDirection,
            bool isLoop,
            bool isSplitterBranch)
        {
            From = from;
            To = to;
        }

        public ConveyorFlowEndpoint From { get; }
        public ConveyorFlowEndpoint To { get; }
    }
}
