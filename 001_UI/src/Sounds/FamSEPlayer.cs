/*
 * Plays sound effects for one fam object on its first AudioSource and takes part in distance
 * ranking as an IAudioDistanceTarget. Initialize supplies callbacks for the grid address and
 * direction and registers with AudioDistanceController, which then turns playback on or off
 * through SetAudioEnabled; OnDestroy unregisters. Clips chosen by index from the unique and
 * footstep arrays get a random pitch, while the missing sound plays at the source's current pitch.
 */
using System;
using UnityEngine;

namespace Sounds
{
    [RequireComponent(typeof(AudioSource))]
    public class FamSEPlayer : MonoBehaviour, IAudioDistanceTarget
    {
        [SerializeField] private float _pitchRange = 0.2f;
        [SerializeField] private float _pitchOffset = 0.3f;
        private float _defaultPitch;

        [SerializeField] AudioClip[] _uniqueSounds; // index ごとにある ボタン配置なら押す音とか、植物なら再生する音とかのランダムでない音たち
        AudioSource _source;
        [SerializeField] private AudioClip _missingSound;
        [SerializeField] private AudioClip[] _footstepSound;

        private Func<Vector2Int> _getGridAddress;
        private Func<int> _getDirection;
        private bool _isAudioEnabled = true;
        private int _lastPlayedFrame = -1;

        public int AudioPriority { get; private set; }
        /// <summary>
        /// Before Initialize, the direction reads 0 and the address reads (0, 0).
        /// </summary>
        public int AudioDirection => _getDirection?.Invoke() ?? 0;
        public Vector2Int GridAddress => _getGridAddress?.Invoke() ?? Vector2Int.zero;

        public void SetAudioEnabled(bool enabled)
        {
            _isAudioEnabled = enabled;
            // Disabling also cuts off a sound already playing, and later play calls are ignored
            // until it is enabled again.
            if (!enabled)
            {
                _source?.Stop();
            }
        }

        private void Awake()
        {
            AudioSource[] audioSources = GetComponents<AudioSource>();
            _source = audioSources[0]; // 順序が不確実な為、最上層を取得
            _defaultPitch = _source.pitch;
        }

        private void OnDestroy()
        {
            AudioDistanceController.Instance?.Unregister(this);
        }

        public void Initialize(Func<Vector2Int> getGridAddress, Func<int> getDirection, int priority = 0)
        {
            _getGridAddress = getGridAddress;
            _getDirection = getDirection;
            AudioPriority = priority;
            AudioDistanceController.Instance?.Register(this);
        }

        // Unity イベント由来のメソッド
        public void PlayUniqueSE(int index = 0)
        {
            PlaySEByIndex(_uniqueSounds, index);
        }

        // Animationイベント由来のメソッド
        public void PlayFootstepSE(int index = 0)
        {
            PlaySEByIndex(_footstepSound, index);
        }

        public void PlayMissingSE()
        {
            PlaySE(_missingSound);
        }

        private void PlaySEByIndex(AudioClip[] clips, int index)
        {
            if (!_isAudioEnabled)
            {
                return;
            }

            if (!_source || !_source.isActiveAndEnabled || clips == null)
            {
                return;
            }

            // At most one indexed clip starts per frame, so a second event in the same frame is
            // dropped.
            if (Time.frameCount == _lastPlayedFrame)
            {
                return;
            }
            _lastPlayedFrame = Time.frameCount;

            // The random offset is added to the source's current pitch, which the reset below
            // keeps at _defaultPitch.
            _source.pitch = RandomizePitch(_source.pitch);
            _source.clip = clips[index];
            _source.Play();
            // source のデフォルトの音程をランダムに変化後のデフォルトに変更しない
            _source.pitch = _defaultPitch;
        }

        private void PlaySE(AudioClip clip)
        {
            if (!_isAudioEnabled)
            {
                return;
            }

            if (!_source || !_source.isActiveAndEnabled || !clip)
            {
                return;
            }

            // Unlike indexed clips, this sound has no once-per-frame limit and no pitch change.
            _source.clip = clip;
            _source.Play();
        }

        public float RandomizePitch(float pitch)
        {
            // With the defaults 0.2 and 0.3, the offset lies between 0.1 and 0.5, so a pitch of 1
            // becomes 1.1 to 1.5.
            return pitch + UnityEngine.Random.Range(-_pitchRange + _pitchOffset, _pitchRange + _pitchOffset);
        }
    }
}
