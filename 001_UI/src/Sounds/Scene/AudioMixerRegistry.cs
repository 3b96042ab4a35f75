/*
 * Holds one shared AudioMixer reference for other code to read. Register replaces it and ignores
 * null, and Unregister clears it only when given the mixer currently held.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Sounds.Scene
{
    public static class AudioMixerRegistry
    {
        private static AudioMixer _audioMixer;

        public static AudioMixer AudioMixer => _audioMixer;

        public static void Register(AudioMixer audioMixer)
        {
            if (audioMixer == null) return;
            _audioMixer = audioMixer;
        }

        /// <summary>
        /// 登録解除
        /// </summary>
        public static void Unregister(AudioMixer audioMixer)
        {
            if (audioMixer == null) return;
            // An earlier owner unregistering cannot clear a mixer that a later Register replaced.
            if (_audioMixer != audioMixer) return;
            _audioMixer = null;
        }

        public static AudioMixer GetAudioMixer()
        {
            return _audioMixer;
        }
    }
}
