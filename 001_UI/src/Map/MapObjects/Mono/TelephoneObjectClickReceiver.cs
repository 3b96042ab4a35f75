/*
 * Turns a hold on the telephone map object into a timed use. Clicked asks the object to begin and
 * gets the duration. HoldUpdated advances the player's work progress bar and executes once time is
 * up, and HoldCanceled abandons the use. _isHolding links the three calls, so updates and cancels
 * before a successful Clicked do nothing.
 */
using Animator.Spine.Momoko;
using Map.MapObjects.PureClass.UniqueObjects;
using Map.MapObjects.Mono.Fam;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// TelephoneObjectの長押しクリック反応を担うクラス。
    /// </summary>
    public sealed class TelephoneObjectClickReceiver
        : MonoBehaviour, IHoldClickable, IClassifiedClickable, IClickable
    {
        private TelephoneObject _telephoneObject;
        private float _elapsedTime;
        private float _executionDuration;
        private bool _isHolding;
        public MapInteractionResult InteractionResult => MapInteractionResult.MapChanged;

        public void SetMapObject(TelephoneObject telephoneObject)
        {
            _telephoneObject = telephoneObject;
        }

        /// <summary>画面変更を伴う長押し処理を開始する</summary>
        public void Clicked()
        {
            // The hold starts only if the object exists and agrees to begin; TryBeginUse also
            // supplies how long the hold must last.
            if (_telephoneObject == null ||
                !_telephoneObject.TryBeginUse(out _executionDuration))
            {
                return;
            }

            _elapsedTime = 0f;
            _isHolding = true;
            SetProgress(0f, true);
        }

        /// <summary>長押し進捗を更新し完了時に一度だけ処理を実行する</summary>
        public void HoldUpdated(float deltaTime)
        {
            if (!_isHolding)
            {
                return;
            }

            // Negative deltas are ignored; with a 2-second duration, 0.5 seconds of holding shows
            // 0.25.
            _elapsedTime += Mathf.Max(0f, deltaTime);
            // A duration of zero or less shows full progress and completes on the first update.
            SetProgress(
                _executionDuration > 0f ? Mathf.Clamp01(_elapsedTime / _executionDuration) : 1f,
                true);
            if (_elapsedTime < _executionDuration)
            {
                return;
            }

            // The flag is cleared before executing so later updates can't execute again.
            _isHolding = false;
            SetProgress(0f, false);
            _telephoneObject.TryExecute();
        }

        /// <summary>押下解除時に実行を打ち切り長押し開始前の静止状態へ戻す</summary>
        public void HoldCanceled()
        {
            if (!_isHolding)
            {
                return;
            }

            _isHolding = false;
            _elapsedTime = 0f;
            SetProgress(0f, false);
            // Cancelling after completion does nothing, because the hold flag is already cleared.
            _telephoneObject?.CancelUse();
        }

        /// <summary>プレイヤーの作業進捗UIに進捗を表示する</summary>
        private static void SetProgress(float progress, bool isVisible)
        {
            WorkingProgressUI progressUI =
                PlayerAnimationController.Instance?.WorkingProgressUI;
            // Without a player controller or progress UI, progress is simply not shown.
            if (!progressUI)
            {
                return;
            }

            progressUI.gameObject.SetActive(isVisible);
            if (isVisible)
            {
                progressUI.SetProgress(progress);
            }
        }
    }
}
