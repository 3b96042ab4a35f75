/*
 * Plays wand sound effects on this object's AudioSource by passing a GenericSEPlayer.Audio to
 * GenericSEPlayer.PlaySEFromListWithRandomize. Wand use passes the clip array, while rebound and
 * charge pass single clips. Each of the three Audio values is built on its first play with the
 * same pitch default, range and offset, then cached in a nullable field and reused.
 */
using UnityEngine;

namespace Sounds
{
    [RequireComponent(typeof(AudioSource))]
    public class WandSEPlayer : MonoBehaviour
    {
        // 音揃えのためにずらす定数
        private const float PitchOffset = 0.3f;

        private const float PitchDefault = 1.0f;
        private const float PitchRange = 0.5f;

        /// <summary>
        /// 反射時に鳴る音（単発）
        /// </summary>
        [SerializeField]
        private AudioClip _reboundedClip;

        /// <summary>
        /// チャージ時に鳴る音（単発）
        /// </summary>
        [SerializeField]
        private AudioClip _chargeClip;

        /// <summary>
        /// 杖使用時に鳴る音（ランダム）
        /// </summary>
        [SerializeField]
        private AudioClip[] _clips;

        private GenericSEPlayer.Audio? _wandAudio;
        private GenericSEPlayer.Audio? _reboundedAudio;
        private GenericSEPlayer.Audio? _chargeAudio;

        private AudioSource _source;

        void Awake()
        {
            // Takes the first AudioSource on the object, and RequireComponent guarantees at least
            // one exists.
            _source = GetComponents<AudioSource>()[0];
        }

        public void PlayWand()
        {
            // The Audio is built from the fields as they are at the first call. Clips assigned in
            // the Inspector afterwards are not picked up by this component instance.
            var audio = _wandAudio ?? (_wandAudio = new(
                PitchDefault,
                PitchRange,
                PitchOffset,
                _clips,
                _source
            )).Value;
            GenericSEPlayer.PlaySEFromListWithRandomize(audio);
        }

        public void PlayRebounded()
        {
            var audio = _reboundedAudio ?? (_reboundedAudio = new(
                PitchDefault,
                PitchRange,
                PitchOffset,
                _reboundedClip,
                _source
            )).Value;
            GenericSEPlayer.PlaySEFromListWithRandomize(audio);
        }

        public void PlayCharge()
        {
            var audio = _chargeAudio ?? (_chargeAudio = new(
                PitchDefault,
                PitchRange,
                PitchOffset,
                _chargeClip,
                _source
            )).Value;
            GenericSEPlayer.PlaySEFromListWithRandomize(audio);
        }
    }
}
