/*
 * Receiving side of conveyor transfer. An empty marker interface groups two pullers. One pulls
 * from a conveyor route by a distance fraction. The other is fed by an IOPort: it takes the
 * pushing side plus a fraction that defaults to 1.0, and keeps a per-direction flag array that a
 * separate call sets up.
 */
using Cysharp.Threading.Tasks;

namespace Map.FieldItem
{
    /// <summary>コンベア進捗の末端受け取り側インターフェース</summary>
    public interface IConveyorSlotPuller
    {
    }
    
    /// <summary>コンベアパイプからの受け取り用</summary>
    public interface IConveyorSlotPullerRoute : IConveyorSlotPuller
    {
        /// <summary>プーラー側で回収する</summary>
        /// <param name="pullDistance">回収の割合</param>
        void Pull(float pullDistance);
    }

    /// <summary>IOPortからの受け取り用</summary>
    public interface IConveyorSlotPullerIOConnection : IConveyorSlotPuller
    {
        void SetPullDirections();
        bool[] PullDirections { get; }
        /// <summary>プッシャーから回収する</summary>
        /// <param name="pullSource">プッシャー</param>
        /// <param name="pullDistance">回収の割合</param>
        void Pull(IConveyorSlotPusher pullSource, float pullDistance = 1.0f);
        
    }
}
