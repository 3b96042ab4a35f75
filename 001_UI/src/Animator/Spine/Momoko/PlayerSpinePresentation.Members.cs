// The rest of the game's PlayerSpinePresentation: body/face track states, one-shot actions, facial expressions and voice lip-sync.
using System;
using Sounds;
using Spine.Unity;

namespace Animator.Spine.Momoko
{
    public sealed partial class PlayerSpinePresentation
    {
        private const int FirstFaceTrack = (int)PlayerAnimationController.PlayerSpineTrack.Eye;

        /// <summary>Tracks 0 to 2 belong to the body writer, 3 to 7 to the facial writer.</summary>
        private SpinePresentationWriter Writer(int track) => track >= FirstFaceTrack ? _face : _body;

        /// <summary>
        /// Sets the lasting state of a track. With afterCurrent the new clip waits for the current one to finish;
        /// otherwise it replaces it.
        /// </summary>
        public SpinePresentationResult State(int track, string name, bool loop, bool afterCurrent = false)
        {
            return Writer(track).SetState(
                track,
                _plans.Single(name, loop),
                afterCurrent ? SpineStateTransition.AfterCurrent : SpineStateTransition.Replace);
        }

        /// <summary>
        /// Plays a one-shot on the track (mixing in over mix), then mixes the track out to empty once both the clip
        /// and the delay have passed since it started. Returns null when the request was not accepted.
        /// </summary>
        public SpineOperationHandle Action(int track, string name, float mix, float delay)
        {
            var duration = _actor.Data.FindAnimation(name)?.Duration ?? 0f;
            var plan = _plans.Pair(
                new SpinePresentationSegment(name, false, 0f, mix),
                SpinePresentationSegment.Empty(mix, Math.Max(delay, duration)));
            return Writer(track).TryPlay(track, plan, out var handle) == SpinePresentationResult.Accepted ? handle : null;
        }

        /// <summary>
        /// Shows a facial clip; with returnName the track turns to that clip delay seconds after the first started.
        /// An expression on the mouth takes the mouth from lip-sync until it has finished.
        /// </summary>
        public void Expression(int track, string name, string returnName, float delay)
        {
            var plan = returnName == null
                ? _plans.Single(name, false)
                : _plans.Pair(new SpinePresentationSegment(name, false), new SpinePresentationSegment(returnName, false, delay));
            if (track != Mouth)
            {
                _face.SetState(track, plan, SpineStateTransition.Replace, interrupt: true);
                return;
            }

            if (_voice != null && !_voice.IsTerminal) _face.Cancel(_voice);
            _voice = null;
            _mouthBlocked = _face.TryPlay(Mouth, plan, out _mouthExpression) == SpinePresentationResult.Accepted;
        }

        /// <summary>
        /// Keeps the mouth in step with the voice: while the voice plays and the player is visible, its "say" clip
        /// plays on the mouth track, restarted for each new voice session and kept at the voice's position; otherwise
        /// the lip-sync is cancelled.
        /// </summary>
        public void SynchronizeVoice(VoicePlaybackSnapshot playback, string animation, bool visible)
        {
            if (_mouthBlocked)
            {
                if (_mouthExpression != null && !_mouthExpression.IsTerminal) return;
                _mouthBlocked = false;
                _mouthExpression = null;
            }

            if (!visible || animation == null || !playback.IsPlaying)
            {
                if (_voice != null && !_voice.IsTerminal) _face.Cancel(_voice);
                _voice = null;
                _wasVisible = visible;
                return;
            }

            if (_voice == null || _voice.IsTerminal || _voiceSession != playback.Session || !_wasVisible)
            {
                if (_voice != null && !_voice.IsTerminal) _face.Cancel(_voice);
                _face.TryPlay(Mouth, _plans.Single(animation, false), out _voice);
                _voiceSession = playback.Session;
            }

            if (_voice != null) _face.SynchronizeTime(_voice, playback.Seconds);
            _wasVisible = visible;
        }
    }
}
