using Cysharp.Threading.Tasks;
using Map.Directions;
using Map.MapObjects.PureClass;

namespace Map.MapObjects.IOPort.Interfaces
{
    /// <summary> IOPort、コンベアなどの足下に敷くポートのインターフェース </summary>
    public interface IIoPort
    {
        /// <summary> ポート接続処理 </summary>
        UniTask Connect(Direction4 myDir, ConnectableObject neighbourObj, IOType neighbourIo);
    
        /// <summary> ポート切断処理 </summary>
        void Disconnect(Direction4 dir);
    
    }
}
