/*
 * Wraps a SpineActor's presentation in two writers: a body writer over tracks 0 to 2 (LR, Walk,
 * Act) and a face writer over Eye through EffShade. Empty turns a body track into an empty state,
 * either immediately with interruption or queued after the current state.
 */
using Spine.Unity;

namespace Animator.Spine.Momoko
{
    public sealed partial class PlayerSpinePresentation
    {
        private const int Mouth = (int)PlayerAnimationController.PlayerSpineTrack.Mouth;
        private readonly SpinePresentationWriter _body;
        private readonly SpinePresentationWriter _face;
        private readonly SpineActor _actor;
        private readonly SpinePresentationPlans _plans = new();

        private SpineOperationHandle _mouthExpression;
        private SpineOperationHandle _voice;
        private SpineOperationHandle _pendingVoice;
        private long _voiceSession;
        private long _submittedVoiceSession;
        private bool _mouthBlocked;
        private bool _wasVisible;

        public PlayerSpinePresentation(SpineActor actor)
        {
            _actor = actor;
            _body = actor.Presentation.Bind(
                SpinePresentationChannel.Body,
                0b111);
            // The loop sets bits 3 through 7, giving 0b11111000 (248); the body mask 0b111 covers
            // bits 0 to 2, so the two writers share no track.
            ushort faceTrackMask = 0;
            for (var track = (int)PlayerAnimationController.PlayerSpineTrack.Eye;
                 track <= (int)PlayerAnimationController.PlayerSpineTrack.EffShade;
                 track++)
            {
                faceTrackMask |= (ushort)(1 << track);
            }

            _face = actor.Presentation.Bind(
                SpinePresentationChannel.Face,
                faceTrackMask);
        }

        /// <summary>
        /// afterCurrent selects the transition and interrupt together: true queues the change
        /// without interrupting, false forces it now and interrupts. The mix and delay go into the
        /// plan.
        /// </summary>
        public SpinePresentationResult Empty(
            int track,
            float mix,
            float delay = 0,
            bool afterCurrent = false)
        {
            return _body.SetState(
                track,
                _plans.Empty(mix, delay),
                afterCurrent
                    ? SpineStateTransition.AfterCurrent
                    : SpineStateTransition.ForceImmediate,
                interrupt: !afterCurrent);
        }
    }
}
