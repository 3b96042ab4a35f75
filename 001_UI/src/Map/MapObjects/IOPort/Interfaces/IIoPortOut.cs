namespace Map.MapObjects.IOPort.Interfaces
{
    /// <summary> 資源を外に吐き出すポートのうちの1種類 </summary>
    public interface IIoPortOut : IIoPort, Map.FieldItem.IConveyorSlotPusher
    {
        /// <summary> 全部出す </summary>
        bool TryOutputAny(IIoPortIn outPutTo);
        
        /// <summary> itemIDに合致する資源を送り出せる場合はtrue その他失敗時はfalse </summary>
        bool TryOutputByID(IIoPortIn outPutTo,string itemID);

        /// <summary>
        /// With a null sprite, only the color is set.
        /// </summary>
        void SetOutPortPreview(UnityEngine.Color color, UnityEngine.Sprite sprite = null);

        /// <summary>IoPort とコンベアの入出力はスロット管理なので、それが入ってるか判定する</summary>
        bool HasAny();
    }
}
