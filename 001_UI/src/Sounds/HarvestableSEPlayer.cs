/*
 * Plays the critical-hit sound for a harvestable object and shakes it through a child
 * TransformShaker. As an IAudioDistanceTarget, it registers with AudioDistanceController in
 * Initialize and unregisters in OnDestroy, and the controller can silence it through
 * SetAudioEnabled.
 */
using System;
using Animator;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Sounds
{
    [RequireComponent(typeof(AudioSource))]
    public class HarvestableSEPlayer : MonoBehaviour, IAudioDistanceTarget
    {
        private AudioSource _audioSource;
        [SerializeField] AudioClip _criticalAttackClip;
        [SerializeField] AudioSource[] _otherOnAwakeSources;
        private TransformShaker _shaker;

        private Func<Vector2Int> _getGridAddress;
        private bool _isAudioEnabled = true;

        public int AudioPriority { get; private set; }
        /// <summary>
        /// The direction is fixed at 1, so ties in distance and priority among these targets are
        /// not broken any further.
        /// </summary>
        public int AudioDirection => 1;
        public Vector2Int GridAddress => _getGridAddress?.Invoke() ?? Vector2Int.zero;

        public void SetAudioEnabled(bool enabled)
        {
            _isAudioEnabled = enabled;
            if (!enabled)
            {
                _audioSource?.Stop();
            }
        }

        private void Awake()
        {
            _audioSource = GetComponent<AudioSource>();
            _shaker = GetComponentInChildren<TransformShaker>(true);
        }

        private void OnDestroy()
        {
            AudioDistanceController.Instance?.Unregister(this);
        }

        public void Initialize(Func<Vector2Int> getGridAddress, int priority)
        {
            _getGridAddress = getGridAddress;
            AudioPriority = priority;
            AudioDistanceController.Instance?.Register(this);
        }

        public void PlayCriticalSound()
        {
            if (!_isAudioEnabled)
            {
                return;
            }
            if (!_audioSource)
            {
                return;
            }

            // Stopping first restarts the clip from the beginning on every hit instead of leaving
            // the previous sound running.
            _audioSource.Stop();
            _audioSource.clip = _criticalAttackClip;
            // The shake is not awaited, and it is cancelled when this object is destroyed.
            _shaker.ShakePosition(destroyCancellationToken).Forget();
            _audioSource.Play();
        }
    }
}
