using Cysharp.Threading.Tasks;

namespace Map.FieldItem
{
    /// <summary>コンベアの送る側インターフェース</summary>
    public interface IConveyorSlotPusher
    {
        /// <summary>アイテムをConveyorへ渡す。</summary>
        PushResult Push(bool isPullerEmpty, float movementAmount);
    }
}
