/*
 * Plays a random entry voice line for an office character and lip-syncs a matching mouth animation
 * to it. Initialize binds an 18-track body writer, subscribes to the scene manager's VoiceStarted
 * event and can request a voice. The voice id stays pending until VoiceStarted reports that same
 * id as actually playing. At that point the mouth clip starts, and its operation handle is stored
 * together with the playback session. LateUpdate then feeds the voice position into that operation
 * each frame and cancels it once the session, voice id or playing flag no longer match.
 */
using System;
using Scene;
using Sounds;
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine
{
    public class OfficeSpineAnimator : MonoBehaviour
    {
        private SkeletonAnimation _skeletonAnimation;
        private readonly SpinePresentationPlans _plans = new();
        private const string LipSyncPrefix = "say_";

        /// <summary>
        /// Each array is one mood group of two voice ids, and PlayEntry(string[]) picks one of them
        /// at random.
        /// </summary>
        private static readonly string[] NohohonVoiceIds =
        {
            "lazy003", "lazy004"
        };

        private static readonly string[] OgegeVoiceIds =
        {
            "lazy005", "lazy006"
        };

        private static readonly string[] EvilVoiceIds =
        {
            "lazy007", "lazy008"
        };

        private static readonly string[] NormalVoiceIds =
        {
            "lazy009", "lazy010"
        };

        private string _pendingEntryVoiceId;
        private SpinePresentationWriter _presentation;
        private SpineOperationHandle _entryOperation;
        private long _entryVoiceSession;
        private string _entryVoiceId;

        /// <summary>
        /// The values are cast to int and used as track indices, from Idle = 0 through EffShade =
        /// 6.
        /// </summary>
        private enum Tracks
        {
            Idle,
            Light,
            Eye,
            Eyebrow,
            Mouth,
            EffBad,
            EffShade,
        }

        public void Initialize(SkeletonAnimation skeletonAnimation, bool playEntryOnStart = true)
        {
            // Cancelling before rebinding keeps an operation started on an earlier writer from
            // outliving it.
            CancelEntryAnimation();
            _pendingEntryVoiceId = null;
            _skeletonAnimation = skeletonAnimation;
            _presentation = skeletonAnimation.Actor.Presentation.Bind(SpinePresentationChannel.Body, 18);
            // Unsubscribing first leaves exactly one handler, even when Initialize runs more than
            // once.
            ZalraliaSceneManager.VoiceStarted -= OnVoiceStarted;
            ZalraliaSceneManager.VoiceStarted += OnVoiceStarted;
            _presentation.SetState((int)Tracks.Light, _plans.Single("ef", false), SpineStateTransition.Reset);
            PlayRandomEntryAnimation(playEntryOnStart);
        }

        private void PlayRandomEntryAnimation(bool playEntryVoice)
        {
            if (!playEntryVoice) return;

            var random = UnityEngine.Random.value;
            // The cases are checked in order, so each group gets roughly a quarter of the range.
            // For example, 0.8 picks Nohohon, 0.6 picks Ogege, 0.3 picks Evil, and 0.2 or exactly
            // 0.25 falls to Normal.
            switch (random)
            {
                case > 0.75f:
                    PlayEntry(NohohonVoiceIds);
                    break;
                case > 0.5f:
                    PlayEntry(OgegeVoiceIds);
                    break;
                case > 0.25f:
                    PlayEntry(EvilVoiceIds);
                    break;
                default:
                    PlayEntry(NormalVoiceIds);
                    break;
            }
        }

        // 画面遷移後に別のアニメーションになるので
        public void PlayRandomEntry() => PlayRandomEntryAnimation(true);

        private void PlayEntry(string[] voiceIds)
        {
            if (voiceIds == null || voiceIds.Length == 0) return;

            // The int overload of Range excludes its maximum, so the index runs from 0 to Length -
            // 1.
            var entry = voiceIds[UnityEngine.Random.Range(0, voiceIds.Length)];
            PlayEntry(entry);
        }

        public void PlayEntry(string voiceId)
        {
            if (string.IsNullOrEmpty(voiceId)) return;
            // The id is stored before PlayVoice, so a VoiceStarted raised during that call can
            // already match it.
            _pendingEntryVoiceId = voiceId;
            ZalraliaSceneManager.PlayVoice(voiceId);
        }

        private void OnVoiceStarted(string voiceId)
        {
            // Ignores voices this animator did not request and any events that arrive while it is
            // disabled.
            if (!isActiveAndEnabled || voiceId != _pendingEntryVoiceId) return;
            var playback = ZalraliaSceneManager.CurrentVoicePlayback;
            // The live playback snapshot must also show this voice playing; otherwise the id stays
            // pending.
            if (!playback.IsPlaying || playback.VoiceId != voiceId) return;

            _pendingEntryVoiceId = null;
            CancelEntryAnimation();
            // The session is recorded so that SynchronizeEntryVoice can tell this playback apart
            // from older or newer ones.
            _entryVoiceSession = playback.Session;
            _entryVoiceId = voiceId;
            PlayEntryAnimation(voiceId);
            SynchronizeEntryVoice(playback);
        }

        private void PlayEntryAnimation(string voiceId)
        {
            var animation = FindEntryAnimation(voiceId);
            if (animation == null) return;
            // The mouth track is reset to a plan spanning the whole clip, and TryPlay then starts
            // it and hands back the operation that LateUpdate keeps in sync.
            _presentation.SetState(
                (int)Tracks.Mouth,
                new SpineTrackPlan(new SpinePresentationSegment(
                    animation.Name,
                    false,
                    trackTime: animation.Duration)),
                SpineStateTransition.Reset);
            _presentation.TryPlay((int)Tracks.Mouth, _plans.Single(animation.Name, false), out _entryOperation);
        }

        private SpineAnimationInfo FindEntryAnimation(string voiceId)
        {
            var data = _skeletonAnimation?.Actor.Pose?.Data;
            if (data == null) return null;

            var animationName = LipSyncPrefix + voiceId;
            // Looks for "say_<id>" at the top level first, then under "face_ef/". If neither
            // exists, no mouth clip plays and _entryOperation stays null, which turns off syncing.
            return data.FindAnimation(animationName)
                ?? data.FindAnimation("face_ef/" + animationName);
        }

        private void LateUpdate()
        {
            SynchronizeEntryVoice(ZalraliaSceneManager.CurrentVoicePlayback);
        }

        private void SynchronizeEntryVoice(VoicePlaybackSnapshot playback)
        {
            if (_entryOperation == null || _entryOperation.IsTerminal) return;

            // A snapshot from an older session is stale and is skipped without cancelling.
            if (playback.Session < _entryVoiceSession) return;

            // If the voice has stopped, or a newer session or a different voice id is now current,
            // the lip sync ends.
            if (!playback.IsPlaying
                || playback.Session != _entryVoiceSession
                || playback.VoiceId != _entryVoiceId)
            {
                CancelEntryAnimation();
                return;
            }

            // Drives the animation time from the voice's elapsed seconds, so the mouth follows the
            // audio rather than its own clock.
            _presentation.SynchronizeTime(_entryOperation, playback.Seconds);
        }

        private void CancelEntryAnimation()
        {
            if (_entryOperation != null && !_entryOperation.IsTerminal)
            {
                _presentation.Cancel(_entryOperation, false);
            }

            _entryOperation = null;
            _entryVoiceId = null;
        }

        private void OnEnable()
        {
            // Until Initialize has bound a writer, subscribing is left to Initialize itself.
            if (!_presentation.IsValid) return;
            ZalraliaSceneManager.VoiceStarted -= OnVoiceStarted;
            ZalraliaSceneManager.VoiceStarted += OnVoiceStarted;
        }

        private void OnDisable()
        {
            _pendingEntryVoiceId = null;
            ZalraliaSceneManager.VoiceStarted -= OnVoiceStarted;
            CancelEntryAnimation();
        }

        private void OnDestroy()
        {
            // Destruction reuses the disable cleanup: it clears the pending id, unsubscribes and
            // cancels.
            OnDisable();
        }
    }
}
