/*
 * Plays directional dash animations for a character driven by horizontal and vertical input. Each
 * setter stores its input only when the value changed. It then builds a clip name from both inputs
 * and, if the skeleton has that clip, resets track 0 to a short empty mix followed by the looping
 * clip. Horizontal input also mirrors the appearance channel, so East faces the other way.
 */
using System.Text;
using Map.Directions;
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine
{
    public class SleepingAnimationController : SpineAnimatorBase
    {
        public System.Func<bool> getIsMoving;
        private SpinePresentationWriter _appearance;
        private readonly StringBuilder _animNameStringBuilder = new();
        private HorizontalInput _horizontalInput;
        private VerticalInput _verticalInput;

        public override void BindSpinePresentation()
        {
            base.BindSpinePresentation();
            if (animationState != null)
            {
                // A separate appearance writer is used only for the horizontal scale flip.
                _appearance = animationState.Presentation.Bind(SpinePresentationChannel.Appearance, 0);
            }
        }

        public void SetHorizontalInput(HorizontalInput horizontalInput)
        {
            // Does nothing until a skeleton is present, and repeating the same input value does
            // nothing either.
            if (!GetSkeletonAnimation() || skeleton == null) return;
            if (_horizontalInput == horizontalInput) return;
            _horizontalInput = horizontalInput;
            SetLR(horizontalInput);
            AddAnim();
        }

        public void SetVerticalInput(VerticalInput verticalInput)
        {
            if (!GetSkeletonAnimation() || skeleton == null) return;
            if (_verticalInput == verticalInput) return;
            _verticalInput = verticalInput;
            AddAnim();
        }

        private void SetLR(HorizontalInput horizontalInput)
        {
            // The X scale is -1 for East and 1 for West or Neutral.
            _appearance.SetScale(horizontalInput == HorizontalInput.East ? -1 : 1, 1);
        }

        private void AddAnim()
        {
            var animName = CreateAnimName();
            // If the clip does not exist, the current state is kept instead.
            if (animationState.Data.FindAnimation(animName) == null)
            {
                return;
            }

            // A 0.2-second empty segment blends into the clip, and a float.MaxValue length keeps
            // the looping clip going indefinitely.
            presentation.SetState(0, Plans.Pair(
                    SpinePresentationSegment.Empty(0.2f),
                    new SpinePresentationSegment(animName, true, length: float.MaxValue),
                    false),
                SpineStateTransition.Reset);
        }

        private string CreateAnimName()
        {
            var horizontal = _horizontalInput;
            var vertical = _verticalInput;
            // For example, Neutral/Neutral gives act_idle, and any horizontal input with vertical
            // Neutral gives act_dash_horizontal. Neutral/South gives act_dash_vertical_down, and
            // East/North gives act_dash_diagonal_up. Any vertical value other than South yields
            // "_up".
            if (vertical == VerticalInput.Neutral)
            {
                return horizontal == HorizontalInput.Neutral ? "act_idle" : "act_dash_horizontal";
            }

            var directional = horizontal == HorizontalInput.Neutral ? "vertical" : "diagonal";
            var change = vertical == VerticalInput.South ? "_down" : "_up";
            // The builder is reused across calls, so it must be cleared before each new name is
            // built.
            _animNameStringBuilder.Clear();
            return _animNameStringBuilder.Append("act_dash_").Append(directional).Append(change).ToString();
        }

        protected override void Initialize()
        {
        }

        protected override void OnEventTriggered(SpineActorEvent e)
        {
        }

        private void OnEnable()
        {
            SetAnimSpawn();
            // If a clip exists for the current inputs, this Reset replaces the spawn state set on
            // the line above.
            AddAnim();
        }
    }
}
