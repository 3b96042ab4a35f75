using UI;
using UnityEngine;
using UnityEngine.UI;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// 現在の alpha を変更せず RGB だけを描画対象へ適用する補助メソッド群。
    /// </summary>
    internal static class MapObjectDiscoveryColorUtility
    {
        /// <summary>
        /// SpriteRenderer の alpha を保ったまま RGB を適用する。
        /// </summary>
        public static void ApplyTo(SpriteRenderer renderer, Color color)
        {
            // A destroyed or missing renderer is ignored, so callers can pass optional fields as
            // they are.
            if (!renderer) { return; }
            renderer.color = PreserveAlpha(renderer.color, color);
        }

        /// <summary>
        /// Graphic の alpha を保ったまま RGB を適用する。
        /// </summary>
        public static void ApplyTo(Graphic graphic, Color color)
        {
            if (!graphic) { return; }
            graphic.color = PreserveAlpha(graphic.color, color);
        }

        /// <summary>
        /// 表示 RGB だけを反映し、透明度の変更は現行の表示状態へ委ねる。
        /// </summary>
        public static Color PreserveAlpha(Color current, Color color)
        {
            // Only RGB is copied, so fades or hidden states held in alpha stay as they are when
            // the discovery tint changes.
            current.r = color.r;
            current.g = color.g;
            current.b = color.b;
            return current;
        }
    }
}
