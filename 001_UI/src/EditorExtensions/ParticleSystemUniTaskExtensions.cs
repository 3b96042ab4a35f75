/*
 * Async extension that activates a particle system's GameObject, plays it together with its
 * children, and then waits until neither it nor any child has live particles, or until the token
 * cancels.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using UnityEngine;

namespace EditorExtensions
{
    public static class ParticleSystemUniTaskExtensions
    {
        /// <summary>
        /// パーティクルシステムを再生し、パーティクルが子孫を含めて全て停止した直後まで待機する。
        /// </summary>
        /// <param name="particle">再生・監視するパーティクルシステム。</param>
        /// <param name="token">途中でキャンセルするためのトークン。</param>
        public static async UniTask PlayAndAwait(this ParticleSystem particle, CancellationToken token = default)
        {
            // A null system, by Unity's equality, returns at once and nothing is played.
            if (particle == null) return;

            particle.gameObject.SetActive(true);
            particle.Play(withChildren: true);

            // 再再生直後の古い粒子もまだ生存している状態を成功条件にしない。
            await UniTask.WaitUntil(() => !particle.IsAlive(true), PlayerLoopTiming.Update, token);
        }
    }
}
