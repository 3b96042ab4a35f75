/*
 * Plays one of the assigned thunder clips through the object's first AudioSource by passing them
 * to GenericSEPlayer.PlaySEFromListWithRandomize with fixed pitch settings.
 */
using UnityEngine;

namespace Sounds
{
    [RequireComponent(typeof(AudioSource))]
    public class ThunderSEPlayer : MonoBehaviour
    {
        [SerializeField] private AudioClip[] _clips;

        private GenericSEPlayer.Audio _audio;
        private AudioSource _source;

        private const float PitchOffset = 0.0f;
        private const float PitchDefault = 1.0f;
        private const float PitchRange = 0.0f;

        /// <summary>
        /// RequireComponent ensures at least one AudioSource exists, so index 0 is always present.
        /// </summary>
        void Awake()
        {
            // 第0要素に音が割り当てられている
            _source = GetComponents<AudioSource>()[0];
        }

        public void Play()
        {
            // A new settings object is built on each call, so the current _clips array is what
            // gets passed.
            _audio = new GenericSEPlayer.Audio()
            {
                pitchDefault = PitchDefault,
                pitchRange = PitchRange,
                pitchOffset = PitchOffset,
                clips = _clips,
                source = _source
            };

            GenericSEPlayer.PlaySEFromListWithRandomize(_audio);
        }
    }
}
