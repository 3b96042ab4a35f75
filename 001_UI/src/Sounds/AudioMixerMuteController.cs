/*
 * Mutes and restores exposed AudioMixer volume parameters by name, remembering each parameter's
 * level from before it was muted. A name counts as muted exactly while it has an entry in the
 * cache: Mute adds it, and Restore and RestoreAll remove it. TemporarilyRestoreMuted and
 * ReapplyMute switch the mixer between the saved level and the mute level without touching the
 * cache. All mixer access goes through AudioMixerRegistry, and every method that writes to the
 * mixer does nothing when no mixer is returned.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Sounds.Scene;

namespace Sounds
{
    /// <summary>
    /// AudioMixerの音量パラメータを管理するユーティリティ
    /// </summary>
    public static class AudioMixerMuteController
    {
        // ステートフルキャッシュなのでstatic dictionary維持(メソッド単位の引数では保持不可)
        private static readonly Dictionary<string, float> _cachedVolumeMap = new Dictionary<string, float>();

        /// <summary>
        /// Level in decibels written to a parameter while it is muted.
        /// </summary>
        private const float MuteDb = -80f;

        public static void Mute(string volumeParamName)
        {
            AudioMixer audioMixer = AudioMixerRegistry.GetAudioMixer();
            if (!audioMixer)
            {
                return;
            }

            if (string.IsNullOrEmpty(volumeParamName))
            {
                return;
            }

            // The level is saved only on the first mute; muting again keeps it, so Restore returns
            // to the pre-mute level rather than to -80.
            if (!_cachedVolumeMap.ContainsKey(volumeParamName))
            {
                if (audioMixer.GetFloat(volumeParamName, out float originalDb))
                {
                    _cachedVolumeMap[volumeParamName] = originalDb;
                }
                else
                {
                    // A name the mixer does not expose is neither cached nor changed.
                    return;
                }
            }

            audioMixer.SetFloat(volumeParamName, MuteDb);
        }

        public static void Mute(string[] volumeParamNames)
        {
            if (volumeParamNames == null)
            {
                return;
            }

            // foreach で string は参照のみなので GC Allocation なし
            foreach (string param in volumeParamNames)
            {
                Mute(param);
            }
        }

        public static void Restore(string volumeParamName)
        {
            AudioMixer audioMixer = AudioMixerRegistry.GetAudioMixer();
            if (!audioMixer)
            {
                return;
            }

            if (string.IsNullOrEmpty(volumeParamName))
            {
                return;
            }

            if (!_cachedVolumeMap.TryGetValue(volumeParamName, out float originalDb))
            {
                return;
            }

            audioMixer.SetFloat(volumeParamName, originalDb);
            // Dropping the entry makes IsMuted return false and lets a later Mute save a fresh
            // level.
            _cachedVolumeMap.Remove(volumeParamName);
        }

        public static void Restore(IEnumerable<string> volumeParamNames)
        {
            if (volumeParamNames == null)
            {
                return;
            }

            foreach (string param in volumeParamNames)
            {
                Restore(param);
            }
        }

        public static void RestoreAll()
        {
            AudioMixer audioMixer = AudioMixerRegistry.GetAudioMixer();
            if (!audioMixer)
            {
                return;
            }

            foreach (KeyValuePair<string, float> kvp in _cachedVolumeMap)
            {
                // The entries are cleared after the loop because the dictionary cannot change
                // while it is being enumerated; without a mixer the cache is kept.
                audioMixer.SetFloat(kvp.Key, kvp.Value);
            }

            _cachedVolumeMap.Clear();
        }

        /// <summary>
        /// Reads only the cache, so it gives an answer even when no mixer is available.
        /// </summary>
        public static bool IsMuted(string volumeParamName)
        {
            if (string.IsNullOrEmpty(volumeParamName))
            {
                return false;
            }
            return _cachedVolumeMap.ContainsKey(volumeParamName);
        }

        public static bool TemporarilyRestoreMuted(string volumeParamName)
        {
            AudioMixer audioMixer = AudioMixerRegistry.GetAudioMixer();
            if (!audioMixer)
            {
                return false;
            }

            if (string.IsNullOrEmpty(volumeParamName))
            {
                return false;
            }

            if (!_cachedVolumeMap.TryGetValue(volumeParamName, out float originalDb))
            {
                return false;
            }

            // The entry stays, so IsMuted is still true and ReapplyMute or Restore can act on it
            // later.
            audioMixer.SetFloat(volumeParamName, originalDb);
            return true;
        }

        public static void ReapplyMute(string volumeParamName)
        {
            AudioMixer audioMixer = AudioMixerRegistry.GetAudioMixer();
            if (!audioMixer)
            {
                return;
            }

            if (string.IsNullOrEmpty(volumeParamName))
            {
                return;
            }

            // Only names muted through Mute are set back to -80; others are left alone.
            if (!_cachedVolumeMap.ContainsKey(volumeParamName))
            {
                return;
            }

            audioMixer.SetFloat(volumeParamName, MuteDb);
        }

        public static int GetMutedCount()
        {
            return _cachedVolumeMap.Count;
        }

        public static void UpdateRestoreValue(string volumeParamName, float dbValue)
        {
            if (string.IsNullOrEmpty(volumeParamName))
            {
                return;
            }

            // Only changes the level a later restore will write, and only for a name that is
            // currently muted; the mixer itself is not touched.
            if (!_cachedVolumeMap.ContainsKey(volumeParamName))
            {
                return;
            }

            _cachedVolumeMap[volumeParamName] = dbValue;
        }
    }
}
