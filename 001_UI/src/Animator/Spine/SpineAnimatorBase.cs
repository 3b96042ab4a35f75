/*
 * Shared base for Spine character animators. Awake detects preview mode from object names and
 * caches the skeleton, sound player, actor and pose. It then binds a body writer, plus one for an
 * optional missing-effect skeleton, and calls the subclass Initialize. Start looks up the footstep
 * and missing events and subscribes to actor events. SetState and SetSequence record the requested
 * name that IsPlayingAnimation compares, and build plans through a shared cache using the
 * directional flag found at bind time. Events other than footstep and missing go to the subclass.
 */
using System;
using System.Collections.Generic;
using Sounds;
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine
{
    public abstract class SpineAnimatorBase : MonoBehaviour, ISpinePresentationOwner
    {
        /// <summary>
        /// Static, so SetTimeScaleLimit changes the cap for every animator. It starts at 20 and can
        /// be clamped to anywhere from 1 to 50.
        /// </summary>
        private static float _timeScaleLimitValue = 20f;
        /// <summary>
        /// Shared across all instances and keyed by (skin, name), so each prefixed name string is
        /// built once.
        /// </summary>
        private static readonly Dictionary<(string, string), string> DIRECTED_ANIM_NAME_CACHE = new();

        [SerializeField] private SkeletonAnimation _missingSpine;

        private const string FootstepEventName = "footstep";

        protected const string NameIdle = "act_idle";
        protected const string NameSpawn = "spawn";

        public const string IdleStateName = NameIdle;

        private const float MixDuration = 0.2f;
        public const int Track = 0;
        private SkeletonAnimation _skeletonAnimation;

        [SpineAnimation]
        public string idleAnimationName;

        [SpineAnimation]
        public string spawnAnimationName;

        protected const float Delay = 0.5f;

        protected bool IsPreview { get; private set; }

        private SpineEventInfo _footstepEventData;
        private SpineEventInfo _missingEventData;


        protected virtual string MissingEventName => "question";

        public static void SetTimeScaleLimit(float value)
        {
            _timeScaleLimitValue = Mathf.Clamp(value, 1f, 50f);
        }

        public SkeletonAnimation GetSkeletonAnimation()
        {
            return _skeletonAnimation;
        }

        protected FamSEPlayer FamSEPlayer { get; private set; }
        protected SpineActor animationState;
        public SpineActorPose skeleton;
        protected SpinePresentationWriter presentation;
        protected readonly SpinePresentationPlans Plans = new();
        public SpineActor AnimationState
        {
            get => animationState;
        }

        protected bool Directional { get; private set; }
        protected string RequestedAnimation { get; private set; }
        private SpinePresentationWriter _missingPresentation;

        private void Awake()
        {
            var thisTransform = transform;
            // An object is a preview if its own name, its parent's name or its grandparent's name
            // contains "Preview" (case-sensitive). The parent checks guard against a missing
            // parent.
            IsPreview = thisTransform.name.Contains("Preview")
                        || thisTransform.parent && thisTransform.parent.name.Contains("Preview")
                        || thisTransform.parent && thisTransform.parent.parent &&
                        thisTransform.parent.parent.name.Contains("Preview");

            _skeletonAnimation = GetComponent<SkeletonAnimation>();
            FamSEPlayer = GetComponentInChildren<FamSEPlayer>();
            animationState = _skeletonAnimation.Actor;
            skeleton = animationState.Pose;
            // Binding happens before Initialize, so subclasses can already use presentation and
            // the pose there.
            BindSpinePresentation();
            Initialize();
        }

        public virtual void BindSpinePresentation()
        {
            if (animationState == null) return;
            presentation = animationState.Presentation.Bind(SpinePresentationChannel.Body, 1);
            // The skeleton counts as directional if it has an "l/act_idle" clip, and this flag is
            // passed into every plan built by SetState, SetSequence and SetAnimSpawn.
            Directional = animationState.Data.FindAnimation("l/act_idle") != null;
            RequestedAnimation = null;
            if (_missingSpine)
            {
                _missingPresentation = _missingSpine.Actor.Presentation.Bind(
                    SpinePresentationChannel.Body, 1);
            }
        }

        protected abstract void Initialize();

        protected virtual void Start()
        {
            _footstepEventData = animationState.Data.FindEvent(FootstepEventName);
            _missingEventData = animationState.Data.FindEvent(MissingEventName);
            animationState.Event += OnUserDefinedEvent;
        }

        protected virtual void OnDestroy()
        {
            if (animationState != null)
            {
                animationState.Event -= OnUserDefinedEvent;
            }
        }

        protected string GetAnimName(string animName)
        {
            // Character bundles already select a directional skin. Only directional
            // leaf names such as act_idle need the skin prefix.
            var directionalSkin = animationState?.Presentation.Skin;
            // Only the skins l, b and f add a prefix; a null skin or any other skin returns the
            // name unchanged. For example, skin "b" with "act_idle" gives "b/act_idle", which is
            // cached on first use.
            if (directionalSkin is not "l" and not "b" and not "f")
            {
                return animName;
            }

            var key = (directionalSkin, animName);
            return DIRECTED_ANIM_NAME_CACHE.TryGetValue(key, out var directedName)
                ? directedName
                : DIRECTED_ANIM_NAME_CACHE[key] = directionalSkin + "/" + animName;
        }

        private void OnUserDefinedEvent(SpineTrackView trackEntry, SpineActorEvent e)
        {
            if (e.Data == _footstepEventData)
            {
                FamSEPlayer?.PlayFootstepSE(0);
                return;
            }

            if (e.Data == _missingEventData)
            {
                // The effect plays only when a missing skeleton is assigned. When its writer
                // accepts the clip, the renderer switches to FullUpdate. The missing sound plays
                // either way.
                if (_missingSpine
                    && _missingPresentation.TryPlay(Track, Plans.Single("missing", false), out _) == SpinePresentationResult.Accepted)
                {
                    ((SkeletonAnimationBase)_missingSpine).Renderer.UpdateMode = UpdateMode.FullUpdate;
                }

                FamSEPlayer?.PlayMissingSE();
                return;
            }

            // Footstep and missing events return early, so they never reach the subclass.
            OnEventTriggered(e);
        }

        protected abstract void OnEventTriggered(SpineActorEvent e);

        protected bool IsCurrentlyLooping()
        {
            // Reads the actual track 0 entry, unlike IsPlayingAnimation.
            return animationState?.GetTrack(Track) is { } entry && entry.Loop;
        }

        protected bool IsPlayingAnimation(string animName)
        {
            // Compares only the last requested name. For example, after SetSequence(cancel, idle)
            // this reports idle even while the cancel clip is still on screen.
            return RequestedAnimation == animName;
        }

        protected void SetState(string name, bool loop = false,
            SpineStateTransition transition = SpineStateTransition.Reset)
        {
            RequestedAnimation = name;
            presentation.SetState(
                Track,
                Plans.Single(name, loop, Directional),
                transition);
        }

        protected void SetSequence(string first, bool firstLoop, string last, bool lastLoop)
        {
            // A sequence records its last clip as the request and uses the writer's default
            // transition.
            RequestedAnimation = last;
            presentation.SetState(
                Track,
                Plans.Pair(
                    new SpinePresentationSegment(first, firstLoop, length: float.MaxValue),
                    new SpinePresentationSegment(last, lastLoop, length: float.MaxValue),
                    Directional));
        }

        public void SetEffectTimeScale(float timeScale)
        {
            // The time scale is clamped from 0 up to the shared limit; for example, 25 with the
            // default limit becomes 20.
            _missingPresentation.SetTimeScale(Mathf.Clamp(timeScale, 0f, _timeScaleLimitValue));
        }

        public void SetTimeScale(float timeScale)
        {
            presentation.SetTimeScale(Mathf.Clamp(timeScale, 0f, _timeScaleLimitValue));
        }

        public virtual void SetAnimWorkingEnd()
        {
            SetAnimIdle();
        }

        public virtual void SetAnimIdle()
        {
            // Falls back to act_idle when no idle name is set in the inspector.
            SetState(string.IsNullOrEmpty(idleAnimationName) ? NameIdle : idleAnimationName, true);
        }

        protected virtual void AddAnimIdle()
        {
            // Uses Interrupt instead of Reset and always plays NameIdle, ignoring
            // idleAnimationName.
            SetState(NameIdle, true, SpineStateTransition.Interrupt);
        }

        protected virtual void SetAnimSpawn()
        {
            if (IsPreview)
            {
                return;
            }

            var spawnAnimName = string.IsNullOrEmpty(spawnAnimationName) ? NameSpawn : spawnAnimationName;
            // The spawn clip plays once, followed by an empty segment with a 0.2 mix and a 0.5
            // delay.
            presentation.SetState(
                Track,
                Plans.Pair(
                    new SpinePresentationSegment(spawnAnimName, false, length: float.MaxValue),
                    SpinePresentationSegment.Empty(MixDuration, Delay),
                    Directional));
        }

        public virtual void Activate()
        {
            SetAnimIdle();
        }

        private void OnEnable()
        {
            // Previews skip spawn and go straight to idle each time they are enabled.
            if (IsPreview)
            {
                SetAnimIdle();
            }
        }
    }
}
