/*
 * Waits frame by frame until an input source has been held for a given number of real seconds. It
 * reports progress between 0 and 1, returns true when the hold completes, and returns false as
 * soon as the hold is broken. One overload checks a UI operation request against the current input
 * coordinator. The other polls an InputAction and gives up when tips input blocking is active or
 * begins during the wait. Both send a final 1 or 0 from a finally block, so a progress listener
 * ends on a settled value even when the wait is cancelled.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using R3;
using UI.Interaction;
using UI.Tips;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input
{
    /// <summary>共有入力アセット上ではなく、現在の要求者から登録された入力源だけを対象に長押しを数える認識器。</summary>
    public static class HoldRecognizer
    {
        public static async UniTask<bool> WaitForHoldAsync(
            UIOperationRequest request,
            float holdSeconds,
            IProgress<float> progress = null,
            CancellationToken token = default)
        {
            var completed = false;
            // realtimeSinceStartup ignores timeScale, so the hold keeps counting while the game is
            // paused.
            var start = Time.realtimeSinceStartup;
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();

                    var coordinator = UIInputCoordinator.Current;
                    // Any failed check ends the wait with false: there is no coordinator, another
                    // request has become current, or the source is missing, disabled or released.
                    if (!coordinator
                        || !coordinator.IsRequestCurrent(request)
                        || request.Source == null
                        || !request.Source.enabled
                        || !request.Source.IsPressed())
                    {
                        return false;
                    }

                    var held = Time.realtimeSinceStartup - start;
                    // With holdSeconds 2 and 0.5 s held, this reports 0.25. A zero or negative
                    // duration reports 1 and completes on the first pass, because held >=
                    // holdSeconds.
                    progress?.Report(holdSeconds > 0f ? Mathf.Clamp01(held / holdSeconds) : 1f);
                    if (held >= holdSeconds)
                    {
                        completed = true;
                        return true;
                    }

                    await UniTask.Yield(PlayerLoopTiming.Update, token);
                }
            }
            finally
            {
                // Cancellation throws through here, so progress drops back to 0 instead of staying
                // at a partial value.
                progress?.Report(completed ? 1f : 0f);
            }
        }

        public static async UniTask<bool> WaitForHoldAsync(
            InputAction action,
            float holdSeconds,
            IProgress<float> progress = null,
            CancellationToken token = default)
        {
            var completed = false;
            var interrupted = false;
            if (TipsInputPolicy.IsBlocked)
            {
                return false;
            }

            // The flag catches a block that starts and ends between two polls, which checking
            // IsBlocked alone would miss.
            using var interruptionSubscription =
                TipsInputPolicy.BlockingStarted.Subscribe(_ => interrupted = true);

            // Only an action that is already started or performed can begin a hold; an idle or
            // released action returns false at once.
            if (action == null ||
                action.phase != InputActionPhase.Performed && action.phase != InputActionPhase.Started)
            {
                return false;
            }

            var start = Time.realtimeSinceStartup;
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (interrupted || TipsInputPolicy.IsBlocked)
                    {
                        return false;
                    }

                    if (!action.IsPressed())
                    {
                        return false;
                    }

                    var held = Time.realtimeSinceStartup - start;
                    progress?.Report(holdSeconds > 0f ? Mathf.Clamp01(held / holdSeconds) : 1f);
                    if (held >= holdSeconds)
                    {
                        completed = true;
                        return true;
                    }

                    await UniTask.Yield(PlayerLoopTiming.Update, token);
                }
            }
            finally
            {
                progress?.Report(completed ? 1f : 0f);
            }
        }
    }
}
