/*
 * Plays a test clip through a mixer group when its volume slider moves, keyed by the volume
 * parameter name. Initialize stores the usable definitions and finds or adds one AudioSource that
 * all previews share. PlayPreview asks AudioMixerMuteController to lift a mute temporarily; when
 * it does, ReapplyMute is scheduled for when the clip ends. Pending coroutines are tracked per
 * name, so a new preview replaces the old timer and OnDisable can reapply every outstanding mute.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Sounds
{
    /// <summary>
    /// 音量スライダー操作時に、対応グループのテスト音をその音量で鳴らす。
    /// </summary>
    public class MixerPreviewPlayer : MonoBehaviour
    {
        /// <summary>
        /// Keyed by VolumeParamName. MixerVolumeController looks up names such as "MasterVolume",
        /// so only definitions using that form are found.
        /// </summary>
        private readonly Dictionary<string, MixerPreviewDefinition> _definitions = new();
        /// <summary>
        /// Pending reapply timer per name. An entry exists only between a lifted mute and its
        /// reapply.
        /// </summary>
        private readonly Dictionary<string, Coroutine> _reapplyMuteCoroutines = new();
        private AudioSource _oneShotSource;

        public void Initialize(IEnumerable<MixerPreviewDefinition> defs)
        {
            _definitions.Clear();
            foreach (var def in defs)
            {
                // Entries without a name or a clip are dropped, and a later entry with the same
                // name replaces an earlier one.
                if (string.IsNullOrEmpty(def.VolumeParamName) || def.PreviewClip == null)
                {
                    continue;
                }

                _definitions[def.VolumeParamName] = def;
            }

            // An AudioSource already on the object is reused before a new one is added.
            _oneShotSource = GetComponent<AudioSource>();
            if (_oneShotSource == null)
            {
                _oneShotSource = gameObject.AddComponent<AudioSource>();
            }
        }

        public void PlayPreview(string volumeParamName)
        {
            if (!_definitions.TryGetValue(volumeParamName, out var def))
            {
                return;
            }

            if (def.PreviewClip == null)
            {
                return;
            }

            if (def.OutputGroup == null)
            {
                return;
            }

            // Example: a 1.5 s clip previewed at 0 s and again at 1 s stops the first timer, so
            // the mute is reapplied at 2.5 s instead of 1.5 s.
            if (AudioMixerMuteController.TemporarilyRestoreMuted(volumeParamName))
            {
                if (_reapplyMuteCoroutines.TryGetValue(volumeParamName, out var existing))
                {
                    StopCoroutine(existing);
                }

                _reapplyMuteCoroutines[volumeParamName] =
                    StartCoroutine(ReapplyMuteAfterPreview(volumeParamName, def.PreviewClip.length));
            }

            // Routing is set on the shared source for each call, so each preview plays through its
            // own group.
            _oneShotSource.outputAudioMixerGroup = def.OutputGroup;
            _oneShotSource.PlayOneShot(def.PreviewClip);
        }

        /// <summary>
        /// Reapplies every mute still pending, so a preview cut short here does not leave a group
        /// audible, then forgets the timers.
        /// </summary>
        private void OnDisable()
        {
            foreach (var volumeParamName in _reapplyMuteCoroutines.Keys)
            {
                AudioMixerMuteController.ReapplyMute(volumeParamName);
            }

            _reapplyMuteCoroutines.Clear();
        }

        private IEnumerator ReapplyMuteAfterPreview(string volumeParamName, float delaySeconds)
        {
            // The wait uses real time, so a timeScale of 0 does not keep the mute lifted.
            yield return new WaitForSecondsRealtime(delaySeconds);
            AudioMixerMuteController.ReapplyMute(volumeParamName);
            _reapplyMuteCoroutines.Remove(volumeParamName);
        }
    }
}
