/*
 * Gives a floating character an endless up-and-down drift with DOTween and sets up three Spine
 * tracks at Start: a looping body idle on track 0, looping eye motion on track 1, and a one-shot
 * default eye pose on the eye track. SetSmile later replaces the eye track with a thank-you clip.
 * IntervalUtil throttles SetSmile, so calls inside the two-second delay do nothing.
 */
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using Utility;

namespace Animator.Spine
{
    public class GehennaAnimationController : MonoBehaviour
    {
        // 移動幅
        private const float MoveRange = 1.5f;

        // 移動時間
        private const float MoveTime = 3f;

        private SkeletonAnimation _skeletonAnimation;
        private readonly SpinePresentationPlans _plans = new();
        private SpinePresentationWriter _presentation;
        private const int EyeTrack = 2;
        private const float Delay = 2f;
        private float _lastExecuted;

        private void Start()
        {
            // The target is 1.5 units above the starting local position. With -1 loops and Yoyo,
            // the transform moves there and back forever, with each leg taking MoveTime, 3
            // seconds. SetLink ties the tween's lifetime to this gameObject.
            var loopVertical = gameObject.transform.localPosition + Vector3.up * MoveRange;

            gameObject.transform
                .DOLocalMove(loopVertical, MoveTime)
                .SetEase(Ease.InOutCubic)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(gameObject);

            _skeletonAnimation = gameObject.GetComponent<SkeletonAnimation>();
            var skeleton = _skeletonAnimation.Actor;
            if (skeleton == null)
            {
                // Without an actor, no writer is bound and the Spine tracks stay unset.
                return;
            }

            _presentation = skeleton.Presentation.Bind(SpinePresentationChannel.Body, 7);
            _presentation.SetState(0, _plans.Single("act_idle", true), SpineStateTransition.Reset);
            _presentation.SetState(1, _plans.Single("eye_move_seek", true), SpineStateTransition.Reset);
            _presentation.SetState(EyeTrack, _plans.Single("eye_default", false), SpineStateTransition.Reset);
        }

        // 喜び、待機アニメーション切り替え
        public void SetSmile()
        {
            if (!_skeletonAnimation)
            {
                return;
            }

            if (!IntervalUtil.IsReady(ref _lastExecuted, Delay))
            {
                return;
            }

            var skeleton = _skeletonAnimation.Actor;
            if (skeleton == null)
            {
                return;
            }

            // If the skeleton has no eye_thankyou clip, nothing changes and the eye track keeps
            // its current pose.
            var animation = skeleton.Data.FindAnimation("eye_thankyou");
            if (animation == null)
            {
                return;
            }

            // The eye track is first reset to a plan sized by the clip's own duration, and then
            // TryPlay is asked to start that clip on the same track. The operation result from
            // TryPlay is discarded.
            _presentation.SetState(EyeTrack, new SpineTrackPlan(new SpinePresentationSegment(animation.Name, false, 0f, -1f, animation.Duration)), SpineStateTransition.Reset);
            _presentation.TryPlay(EyeTrack, _plans.Single(animation.Name, false), out _);
        }
    }
}
