/*
 * Plays the attached ParticleSystem each time the object is enabled, then destroys the whole
 * GameObject once the awaited PlayAndAwait extension returns. The await is bound to this
 * component's destroy token.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using EditorExtensions;
using UnityEngine;

namespace Animator.Harvestable
{
    /// <summary>
    /// 一度再生したら自動で削除するマーカーコンポーネント。
    /// ParticleSystem が再生を終了したら自動的に破棄されます。
    /// </summary>
    [RequireComponent(typeof(ParticleSystem))]
    public class AutoDestroyParticle : MonoBehaviour
    {
        private ParticleSystem _ps;

        void Awake()
        {
            _ps = GetComponent<ParticleSystem>();
        }

        /// <summary>
        /// Starts a new play-and-destroy run on every enable without waiting for it to finish.
        /// </summary>
        void OnEnable()
        {
            // 再生終了を検知して破棄（UniTask 使用）
            PlayAndAwait(this.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTaskVoid PlayAndAwait(CancellationToken token)
        {
            if (_ps == null)
                _ps = GetComponent<ParticleSystem>();
            await _ps.PlayAndAwait(this.GetCancellationTokenOnDestroy());
            Destroy(this.gameObject);
        }
    }
}
