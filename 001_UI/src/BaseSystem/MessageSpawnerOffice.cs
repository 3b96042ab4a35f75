/*
 * Office variant that shows messages only beside a given RectTransform. Every overload without a
 * target returns a completed task and shows nothing, skipping the default-position lookup, the log
 * and the cooldown. The targeted overloads take the same steps as the base ones: a token tied to
 * this component, conversion of the target's position, then the cooldown-gated spawn.
 */
using Utility.Localization;
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;

namespace BaseSystem
{
    public sealed class MessageSpawnerOffice : MessageSpawner
    {
        /// <summary>
        /// Does not even localize the key, so an unknown key goes unnoticed here.
        /// </summary>
        public override UniTask SpawnFailed(string messageKey)
        {
            return UniTask.CompletedTask;
        }

        public override async UniTask SpawnFailed(string messageKey,
                                                  RectTransform spawnTarget)
        {
            await SpawnFailedText(LocalizedTextGetter.GetMessageData(messageKey), spawnTarget);
        }

        public override UniTask SpawnFailedText(string text)
        {
            return UniTask.CompletedTask;
        }

        public override async UniTask SpawnFailedText(string text,
                                                      RectTransform spawnTarget)
        {
            var token = this.GetCancellationTokenOnDestroy();
            token.ThrowIfCancellationRequested();
            await SpawnFailedTextAt(text, GetAnchoredPosition(spawnTarget), token);
        }

        public override UniTask SpawnText(string text)
        {
            return UniTask.CompletedTask;
        }

        public override async UniTask SpawnText(string text,
                                                RectTransform spawnTarget)
        {
            var token = this.GetCancellationTokenOnDestroy();
            token.ThrowIfCancellationRequested();
            await SpawnTextAt(text, GetAnchoredPosition(spawnTarget), token);
        }
    }
}
