/*
 * Plays a random footstep clip at a random pitch on this object's AudioSource by passing the clip
 * list and fixed pitch settings to GenericSEPlayer.
 */
using UnityEngine;

namespace Sounds
{
    [RequireComponent(typeof(AudioSource))]
    public class FootstepSEPlayer : MonoBehaviour
    {
        private const float PitchOffset = 0.3f;
        private const float PitchDefault = 1;
        private const float PitchRange = 0.5f;


        [SerializeField] AudioClip[] _clips;
        GenericSEPlayer.Audio _audio;
        private AudioSource _source;

        private void Awake()
        {
            _source = GetComponent<AudioSource>();
        }

        public void Play()
        {
            // The resulting pitch lies between 1 - 0.5 + 0.3 = 0.8 and 1 + 0.5 + 0.3 = 1.8.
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
