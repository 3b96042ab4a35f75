/*
 * Plays a random clip from a list on a given AudioSource at a randomized pitch, with the Audio
 * struct bundling the source, the clips and the pitch settings.
 */
using UnityEngine;

namespace Sounds
{
    public static class GenericSEPlayer
    {
        public struct Audio
        {
            public float pitchDefault;
            public float pitchRange;
            public float pitchOffset;
            public AudioClip[] clips;
            public AudioSource source;

            public Audio(float pitchDefault, float pitchRange, float pitchOffset, AudioClip[] clips,
                AudioSource source)
            {
                this.pitchDefault = pitchDefault;
                this.pitchRange = pitchRange;
                this.pitchOffset = pitchOffset;
                this.clips = clips;
                this.source = source;
            }

            public Audio(float pitchDefault, float pitchRange, float pitchOffset, AudioClip clip, AudioSource source)
            {
                this.pitchDefault = pitchDefault;
                this.pitchRange = pitchRange;
                this.pitchOffset = pitchOffset;
                // A single clip is wrapped in a one-element array, so both constructors feed the
                // same list-based playback.
                clips = new AudioClip[1] { clip };
                this.source = source;
            }
        }

        private static float RandomizePitch(float pitchDefault, float pitchRange, float pitchAdjust)
        {
            // The offset is drawn from pitchAdjust - pitchRange to pitchAdjust + pitchRange and
            // added to pitchDefault; a default of 1, range of 0.5 and adjust of 0.3 give 0.8 to
            // 1.8.
            return pitchDefault + Random.Range(-pitchRange + pitchAdjust,
                pitchRange + pitchAdjust);
        }

        /// <summary>
        /// Uses PlayOneShot, so repeated calls overlap instead of cutting each other off. The
        /// random pitch stays on the source, since the source's pitch also governs one-shots
        /// still playing.
        /// </summary>
        public static void PlaySEFromListWithRandomize(Audio audio)
        {
            audio.source.pitch = RandomizePitch(audio.pitchDefault, audio.pitchRange, audio.pitchOffset);
            // Random.Range with int bounds excludes the upper bound, so each index from 0 to
            // clips.Length - 1 is equally likely.
            audio.source.PlayOneShot(audio.clips[Random.Range(0, audio.clips.Length)]);
        }
    }
}
