/*
 * Endpoint kinds for conveyor flow: a conveyor, or the input or output side of an IOPort.
 */
namespace Map.FieldItem
{
    /// <summary>同期グラフの端点が Conveyor/IOPort入出力のどれかを表す。所有者参照の代替ではない。</summary>
    public enum ConveyorFlowEndpointType
    {
        Conveyor,
        IOPortIn,
        IOPortOut
    }
}
