using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// MapObject本体モノの見た目だけを白黒化する契約。
    /// </summary>
    public interface IMapObjectDiscoveryColorTarget
    {
        /// <summary>
        /// 白黒決定済みRGBを描画Materialへ設定する。
        /// </summary>
        void SetDiscoveryColorRgb(Color color);
    }
}
