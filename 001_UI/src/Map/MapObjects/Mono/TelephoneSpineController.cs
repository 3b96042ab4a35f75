/*
 * Plays the telephone's Spine animations: a call-then-fall pair repeated twice for a use, and a
 * single fall when a use is cancelled. BindSpinePresentation runs in Awake; it binds body and
 * colour channels and builds three track plans from the serialized animation names.
 * PlayExecutionSequence starts the repeated pair and returns its total length.
 * CompleteExecutionSequence and CancelExecutionSequence end the run, and only a running sequence
 * can be cancelled.
 */
using Animator.Spine;
using Spine.Unity;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// TelephoneのSpine表示を制御するクラス。
    /// </summary>
    public sealed class TelephoneSpineController
        : MonoBehaviour, IMapObjectDiscoveryColorTarget, ISpinePresentationOwner
    {
        [SerializeField] private SkeletonAnimation _skeletonAnimation;
        [SerializeField, SpineAnimation]
        private string _callAnimationName = "call";
        [SerializeField, SpineAnimation]
        private string _fallAnimationName = "fall";

        /// <summary>
        /// All plans play on Spine track 0.
        /// </summary>
        private const int Track = 0;
        private const int SequenceRepeatCount = 2;
        private SpineActor _animationState;
        private SpinePresentationWriter _presentation;
        private SpinePresentationWriter _color;
        private SpineTrackPlan _execution;
        private SpineTrackPlan _fall;
        private SpineTrackPlan _fallEnd;
        private SpineOperationHandle _operation;
        private float _executionDuration;
        private bool _isSequenceRunning;

        private void Awake()
        {
            BindSpinePresentation();
        }

        /// <summary>表示チャンネルを確保し、call→fallを2サイクル再生する計画を組み立てる</summary>
        public void BindSpinePresentation()
        {
            if (!_skeletonAnimation)
            {
                return;
            }

            _animationState = _skeletonAnimation.Actor;
            _presentation = _animationState.Presentation.Bind(SpinePresentationChannel.Body, 1);
            _color = _animationState.Presentation.Bind(SpinePresentationChannel.Color, 0);
            // Rebinding resets the running flag and forgets any earlier operation handle.
            _isSequenceRunning = false;
            _operation = null;

            SpineAnimationInfo callAnimation = _animationState.Data.FindAnimation(_callAnimationName);
            SpineAnimationInfo fallAnimation = _animationState.Data.FindAnimation(_fallAnimationName);
            // If either named animation is missing, no plans are built and PlayExecutionSequence
            // only logs an error.
            if (callAnimation is null || fallAnimation is null)
            {
                _execution = null;
                _executionDuration = 0f;
                return;
            }

            // Two segments per cycle, call then fall, so two cycles give call, fall, call, fall.
            SpinePresentationSegment[] segments = new SpinePresentationSegment[SequenceRepeatCount * 2];
            for (int index = 0; index < SequenceRepeatCount; index++)
            {
                segments[2 * index] = new SpinePresentationSegment(
                    callAnimation.Name, false, 0f, 0f, 0f, float.MaxValue);
                segments[2 * index + 1] = new SpinePresentationSegment(
                    fallAnimation.Name, false, 0f, 0f, 0f, float.MaxValue);
            }

            _execution = new SpineTrackPlan(segments);
            _fall = new SpineTrackPlan(new[]
            {
                new SpinePresentationSegment(fallAnimation.Name, false, 0f, 0f, 0f, float.MaxValue)
            });
            // Used only to set the starting pose before the execution plan plays.
            _fallEnd = new SpineTrackPlan(new[]
            {
                new SpinePresentationSegment(
                    fallAnimation.Name, false, 0f, 0f, fallAnimation.Duration, float.MaxValue)
            });
            // Total length of the four segments: call 1.5 s and fall 0.5 s give (1.5 + 0.5) × 2 =
            // 4 seconds.
            _executionDuration = (callAnimation.Duration + fallAnimation.Duration) * SequenceRepeatCount;
        }

        /// <summary>発見状態の色をSpineへ適用する</summary>
        public void SetDiscoveryColorRgb(Color color)
        {
            _color.SetRgb(color);
        }

        /// <summary>fall終端から call→fall の2サイクルを開始し、その所要時間を返す</summary>
        public float PlayExecutionSequence()
        {
            // _execution is also null when no SkeletonAnimation is assigned, because binding then
            // returns before any plan is built.
            if (_execution is null)
            {
                Debug.LogError("[TelephoneSpineController] Required animation is missing: "
                    + _callAnimationName + " / " + _fallAnimationName);
                return 0f;
            }

            // Sets the track to the fall plan's end state first, then replaces it with the
            // execution plan and keeps the handle for a later cancel.
            _presentation.SetState(Track, _fallEnd, SpineStateTransition.Immediate, false, false);
            _presentation.TryPlay(Track, _execution, out _operation, SpineOperationPolicy.Replace, 0L);
            _isSequenceRunning = true;
            return _executionDuration;
        }

        /// <summary>実行シーケンスの完了を記録する</summary>
        public void CompleteExecutionSequence()
        {
            // Only clears the flag; the Spine track is left as it is.
            _isSequenceRunning = false;
        }

        /// <summary>長押し中断時はfallを再生して初期状態へ戻す</summary>
        public void CancelExecutionSequence()
        {
            if (!_isSequenceRunning)
            {
                return;
            }

            _isSequenceRunning = false;
            // The branch depends on what track 0 shows now. If fall is already playing and a
            // handle exists, that operation is cancelled with true and nothing new starts.
            // Otherwise any handle is cancelled with false and a single fall plays, replacing the
            // handle.
            SpineTrackView? currentTrack = _animationState?.GetTrack(Track);
            if (currentTrack?.Animation?.Name == _fallAnimationName)
            {
                if (_operation is not null)
                {
                    _presentation.Cancel(_operation, true);
                    return;
                }
            }
            else
            {
                if (_operation is not null)
                {
                    _presentation.Cancel(_operation, false);
                }

                _presentation.TryPlay(Track, _fall, out _operation, SpineOperationPolicy.Replace, 0L);
            }
        }
    }
}
