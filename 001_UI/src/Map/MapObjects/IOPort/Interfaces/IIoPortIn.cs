/*
 * An input port that can be connected and also acts as an IOPort-fed conveyor puller, accepting an
 * item count.
 */
using JetBrains.Annotations;
using Items.ValueCountSettings;
using Map.FieldItem;
using Map.MapObjects.PureClass;

namespace Map.MapObjects.IOPort.Interfaces
{
    /// <summary> 資源を引き取るポートのうちの1種類 </summary>
    public interface IIoPortIn : IIoPort, IConveyorSlotPullerIOConnection
    {
        bool TryReceive(ItemCount itemCount);
        
    }
}
