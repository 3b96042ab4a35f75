/*
 * Plays one randomly chosen idle voice line after the player has given no input for two minutes of
 * gameplay, then stops watching. Initialize records the start time, attaches one handler to every
 * player input action so any performed input refreshes _lastInputTime, and starts a polling loop
 * tied to the component's destroy token. The loop and the input handler share that timestamp. The
 * loop also resets it whenever the game is not being played, so time outside gameplay never counts
 * as idle. After the voice plays, the handlers are removed and the loop exits.
 */
using Cysharp.Threading.Tasks;
using Input.PlayerAction;
using Scene;
using System;
using System.Threading;
using UnityEngine;

namespace Sounds
{
    /// <summary>
    /// ゲーム中のプレイヤー入力が一定時間途切れたら、発言IDを1回だけ再生する。
    /// </summary>
    public class IdleVoicePlayer : MonoBehaviour
    {
        /// <summary>
        /// The whole array is handed to ZalraliaSceneManager.PlayVoiceRandom; this class never
        /// picks an entry itself.
        /// </summary>
        private static readonly string[] IdleVoiceIds =
        {
            "lazy073",
            "lazy074",
            "lazy075"
        };

        /// <summary>
        /// Idle threshold in unscaled seconds. Because checks run every 5000 ms, playback comes up
        /// to about five seconds after the threshold is crossed. For example, a last input 12 s
        /// after Initialize becomes idle at 132 s and is caught at the check near 135 s.
        /// </summary>
        private const float IdleSeconds = 120f;
        private const int CheckIntervalMilliseconds = 5000;

        /// <summary>
        /// Time.unscaledTime of the latest input, or of the latest check made outside gameplay.
        /// Both OnAnyInputPerformed and CheckIdleAsync write it.
        /// </summary>
        private float _lastInputTime;
        /// <summary>
        /// Keeps Initialize from creating the subscriptions and the loop more than once per
        /// component. It also tells OnDestroy whether there is anything to unsubscribe.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Set once the voice has played. It ends the loop and, together with _initialized, stops
        /// OnDestroy from removing the handlers a second time.
        /// </summary>
        private bool _hasPlayed;

        /// <summary>
        /// 呼ばれた時点を基準に監視を開始する。
        /// </summary>
        public void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            _hasPlayed = false;
            // Unscaled time is used here and in the loop, so a changed Time.timeScale, such as 0,
            // does not stop the idle clock.
            _lastInputTime = Time.unscaledTime;

            // Handlers are attached before the loop starts, so an input during the first delay is
            // already counted.
            SubscribeActions();
            // Forget runs the loop without awaiting it. The destroy token cancels the pending
            // Delay when the component is destroyed, and the loop ends through the
            // OperationCanceledException catch.
            CheckIdleAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTaskVoid CheckIdleAsync(CancellationToken ct)
        {
            try
            {
                // Both conditions are rechecked after each delay. Once _hasPlayed is true the loop
                // exits without polling again.
                while (!_hasPlayed && !ct.IsCancellationRequested)
                {
                    // This is an unscaled delay on the Update loop, cancellable by ct.
                    // Cancellation throws instead of returning, so no further check runs after
                    // destruction.
                    await UniTask.Delay(
                        CheckIntervalMilliseconds,
                        DelayType.UnscaledDeltaTime,
                        PlayerLoopTiming.Update,
                        ct);

                    // ゲーム以外ではプレイヤー入力を記録しないため、抜けた時点で待ち時間を戻す。
                    if (GameState.GameStateManager.Instance == null
                        || !GameState.GameStateManager.Instance.IsPlayingGame())
                    {
                        // The continue skips the idle test, so leaving gameplay and coming back
                        // starts the full 120 seconds again.
                        _lastInputTime = Time.unscaledTime;
                        continue;
                    }

                    // Example: _lastInputTime 40 and current time 160 give 120, which meets the >=
                    // test and plays. A difference of 119.9 waits for the next check.
                    if (Time.unscaledTime - _lastInputTime >= IdleSeconds)
                    {
                        // The flag is set before unsubscribing and playing, so the loop condition
                        // fails on its next test and OnDestroy skips its unsubscribe.
                        _hasPlayed = true;
                        UnsubscribeActions();
                        ZalraliaSceneManager.PlayVoiceRandom(IdleVoiceIds);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// The same handler goes on each action. Every action listed here must also appear in
        /// UnsubscribeActions, because removal is done action by action.
        /// </summary>
        private void SubscribeActions()
        {
            var playerActionMap = PlayerActionMap.Instance;

            playerActionMap.GetAnyKeyboardAction().performed += OnAnyInputPerformed;
            playerActionMap.GetAnyMouseAction().performed += OnAnyInputPerformed;
            playerActionMap.GetAnyGamepadAction().performed += OnAnyInputPerformed;

            playerActionMap.GetMoveAction().performed += OnAnyInputPerformed;
            playerActionMap.GetMainAction().performed += OnAnyInputPerformed;
            playerActionMap.GetSubAction().performed += OnAnyInputPerformed;
            playerActionMap.GetPauseAction().performed += OnAnyInputPerformed;
            playerActionMap.GetSleepAction().performed += OnAnyInputPerformed;
            playerActionMap.GetRollAction().performed += OnAnyInputPerformed;
            playerActionMap.GetCopyAction().performed += OnAnyInputPerformed;
            playerActionMap.GetPasteAction().performed += OnAnyInputPerformed;
            playerActionMap.GetMenuAction().performed += OnAnyInputPerformed;
            playerActionMap.GetCancelAction().performed += OnAnyInputPerformed;
            playerActionMap.GetCancelSubAction().performed += OnAnyInputPerformed;
            playerActionMap.GetConfirmAction().performed += OnAnyInputPerformed;
            playerActionMap.GetOpenPactHistoryAction().performed += OnAnyInputPerformed;
            playerActionMap.GetOpenMapAction().performed += OnAnyInputPerformed;
            playerActionMap.GetOpenStatsAction().performed += OnAnyInputPerformed;
            playerActionMap.GetSelectLeftAction().performed += OnAnyInputPerformed;
            playerActionMap.GetSelectRightAction().performed += OnAnyInputPerformed;
            playerActionMap.GetRotateClockwiseAction().performed += OnAnyInputPerformed;
            playerActionMap.GetRotateAntiClockWiseAction().performed += OnAnyInputPerformed;
            playerActionMap.GetCameraMoverAction().performed += OnAnyInputPerformed;
            playerActionMap.GetGamepadCursorMoveAction().performed += OnAnyInputPerformed;
        }

        /// <summary>
        /// Mirror of SubscribeActions. Removing a handler that is not attached does nothing on a C#
        /// event, but the two lists must match for every attached handler to be removed.
        /// </summary>
        private void UnsubscribeActions()
        {
            var playerActionMap = PlayerActionMap.Instance;

            playerActionMap.GetAnyKeyboardAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetAnyMouseAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetAnyGamepadAction().performed -= OnAnyInputPerformed;

            playerActionMap.GetMoveAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetMainAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetSubAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetPauseAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetSleepAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetRollAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetCopyAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetPasteAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetMenuAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetCancelAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetCancelSubAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetConfirmAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetOpenPactHistoryAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetOpenMapAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetOpenStatsAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetSelectLeftAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetSelectRightAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetRotateClockwiseAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetRotateAntiClockWiseAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetCameraMoverAction().performed -= OnAnyInputPerformed;
            playerActionMap.GetGamepadCursorMoveAction().performed -= OnAnyInputPerformed;
        }

        /// <summary>
        /// Only the time is recorded. Which action fired and its value are ignored, so any
        /// performed input resets the idle clock.
        /// </summary>
        private void OnAnyInputPerformed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            _lastInputTime = Time.unscaledTime;
        }

        /// <summary>
        /// Unsubscribes only while the handlers are still attached. That is never the case if
        /// Initialize was not called, and not after playback, which already removed them.
        /// </summary>
        private void OnDestroy()
        {
            if (_initialized && !_hasPlayed)
            {
                UnsubscribeActions();
            }
        }
    }
}
