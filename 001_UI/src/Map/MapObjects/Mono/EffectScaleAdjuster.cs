/*
 * Scales this effect's GameObject once in Awake through the grid-size measure helper.
 */
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// エフェクトのスケール調整を行うクラスです。
    /// </summary>
    public class EffectScaleAdjuster : MonoBehaviour
    {
        private void Awake()
        {
            GridSizeMeasure.AdjustScale(gameObject);
        }
    }
}
