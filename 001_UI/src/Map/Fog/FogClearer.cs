using UnityEngine;
using VolumetricFogAndMist2;

namespace Map.Fog
{
    /// <summary>
    /// 自分の位置を中心に、結び付いたフォグボリュームのフォグオブウォーを晴らす。
    /// </summary>
    public class FogClearer : MonoBehaviour
    {
        /// <summary>
        /// Seconds a fading clear takes to reach full transparency.
        /// </summary>
        private const float FadeDuration = 1f;

        [SerializeField] private VolumetricFog _fogVolume;

        public void Initialize(VolumetricFog fogVolume)
        {
            _fogVolume = fogVolume;
        }

        /// <summary>
        /// Clears the fog within radius of this object: fading over FadeDuration when fade is
        /// set, at once otherwise. Does nothing without a fog volume.
        /// </summary>
        public void ClearFog(bool fade, float radius)
        {
            if (!_fogVolume) return;
            _fogVolume.SetFogOfWarAlpha(transform.position, radius, 0f, fade ? FadeDuration : 0f);
        }
    }
}
