/*
 * Drives the player's Spine body tracks, passes face and lip-sync calls to a PlayerFacialAnimator,
 * and keeps one static Instance. Start caches the actor and pose and looks up the footstep, wand,
 * rebounded and charge event infos by name. It subscribes OnUserDefinedEvent, which plays the
 * matching sound player when Spine fires one of those events. It then builds a
 * PlayerSpinePresentation, and every track change this controller makes goes through it, with
 * animation names given an "f/" or "b/" prefix from the facing flag and cached. The action methods
 * share _playerActionAnimType and _isWandSkillCasting: a pending Rebounded or Charge type changes
 * what the next SetAnimAction plays, and while a cast runs, SetAnimAction and releasing hold leave
 * the Act track alone.
 */
using System;
using Map.MapObjects.Mono.Fam;
using Sounds;
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine.Momoko
{
    /// <summary>
    /// 高速化した上で値の保存ができた方が良いと思うので作ってみる
    /// </summary>
    [RequireComponent(typeof(SkeletonAnimation))]
    [RequireComponent(typeof(PlayerFacialAnimator))]
    public class PlayerAnimationController : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before SetAnimAction reaches its wand branch, where it is invoked with
        /// no null check; true picks the dash variant.
        /// </summary>
        public Func<bool> getIsMoving;
        /// <summary>
        /// Decides what the next SetAnimAction plays; Rebounded is consumed after one play and
        /// Charge starts a cast, and both paths reset it to Wand.
        /// </summary>
        private PlayerActionAnimType _playerActionAnimType;

        public void SetPlayerActionType(PlayerActionAnimType t)
        {
            _playerActionAnimType = t;
        }

        /// <summary>
        /// Set by BeginWandSkillCastingAnimation and cleared by Complete or Cancel; while set,
        /// SetAnimAction returns early and releasing hold does not clear the Act track.
        /// </summary>
        private bool _isWandSkillCasting;

        [SerializeField] private WorkingProgressUI _workingProgressUI;
        private PlayerFacialAnimator _facial;
        private PlayerSpinePresentation _presentation;

        [SerializeField]
        private FootstepSEPlayer _footstepSEPlayer;

        [SerializeField] WandSEPlayer _wandSEPlayer;
        [SerializeField] ThunderSEPlayer _thunderSEPlayer;

        public enum PlayerActionAnimType
        {
            Undefined = -1,
            Wand,
            DashWand,
            Rebounded,
            Charge,
        }

        /// <summary>
        /// Values are used directly as Spine track indices: LR 0, Walk 1, Act 2, then Eye 3 through
        /// EffShade 7, with Num as the count, 8. The literal 2 used further down is the Act track.
        /// </summary>
        public enum PlayerSpineTrack
        {
            Undefined = -1,
            LR = 0,
            Walk,
            Act,
            Eye,
            Eyebrow,
            Mouth,
            EffBad,
            EffShade,
            Num
        }

        /// <summary>
        /// Set in Start, and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static PlayerAnimationController Instance { get; private set; }

        public WorkingProgressUI WorkingProgressUI => _workingProgressUI;
        public bool IsBack { get; private set; }

        public void SetIsBack(bool isBack)
        {
            IsBack = isBack;
        }

        /// <summary>
        /// Spine's footstep event name
        /// </summary>
        private const string FootstepEventName = "footstep";

        private const string WandEventName = "wand";
        private const string ReboundedEventName = "rebounded";
        private const string ChargeEventName = "charge";

        public SpineActor animationState;
        private bool _isMenuOpening;
        public SpineActorPose skeleton;
        private SkeletonAnimation _skeletonAnimation;

        // Spine上のアニメーションイベント管理用変数
        private SpineEventInfo _footstepEventData;
        private SpineEventInfo _wandEventData;
        private SpineEventInfo _reboundedEventData;
        private SpineEventInfo _chargeEventData;
        private bool _isOnDestroyed;

        /// <summary>
        /// Caches prefixed names keyed by the requested name and facing; CreateAnimName caps it at
        /// 128 entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(string animName, bool isBack), string>
            _animationNames = new();

        private void Start()
        {
            // シングルトンの設定
            if (Instance) Destroy(Instance);
            Instance = this;

            // The actor and pose fetched here are also passed to InitializePresentation below, so
            // the event subscription and the presentation start on the same actor.
            _skeletonAnimation = GetComponent<SkeletonAnimation>();

            // スパインインスタンスの取得
            animationState = _skeletonAnimation.Actor;
            skeleton = _skeletonAnimation.Actor.Pose;

            // スパイン上のイベント登録
            _footstepEventData = _skeletonAnimation.Actor.Pose.Data.FindEvent(FootstepEventName);
            _wandEventData = _skeletonAnimation.Actor.Pose.Data.FindEvent(WandEventName);
            _reboundedEventData = _skeletonAnimation.Actor.Pose.Data.FindEvent(ReboundedEventName);
            _chargeEventData = _skeletonAnimation.Actor.Pose.Data.FindEvent(ChargeEventName);
            // The FindEvent results above must be assigned before this, because the handler
            // compares each fired event against them; OnDestroy removes the subscription.
            animationState.Event += OnUserDefinedEvent;

            _workingProgressUI.gameObject.SetActive(false);
            // Runs last so the presentation and facial animator are bound only after the actor is
            // known.
            InitializePresentation(animationState, GetComponent<PlayerFacialAnimator>());
        }

        /// <summary>
        /// Replaces the cached actor and pose and builds a fresh PlayerSpinePresentation, then
        /// hands both to the facial animator so face tracks use the same actor as the body.
        /// </summary>
        public void InitializePresentation(SpineActor actor, PlayerFacialAnimator facial)
        {
            animationState = actor;
            skeleton = actor.Pose;
            _presentation = new PlayerSpinePresentation(actor);
            _facial = facial;
            _facial.SetPresentation(actor, _presentation);
        }

        private void OnDestroy()
        {
            // Set before unsubscribing so EnsureFacialAnimator stops looking the component up
            // during teardown.
            _isOnDestroyed = true;

            if (animationState != null)
            {
                animationState.Event -= OnUserDefinedEvent;
            }

            // The guard keeps a newer controller registered in its own Start from being cleared by
            // an older one's teardown.
            if (Instance == this) Instance = null;
        }

        public void SynchronizeVoice(VoicePlaybackSnapshot playback)
        {
            EnsureFacialAnimator();
            _facial?.SynchronizeVoice(playback);
        }

        public void PlayVoiceLipSync(string voiceId)
        {
            EnsureFacialAnimator();
            _facial?.PlayVoiceLipSync(voiceId);
        }

        public void StopVoiceLipSync()
        {
            EnsureFacialAnimator();
            _facial?.StopVoiceLipSync();
        }

        /// <summary>
        /// Lazily recovers _facial for the voice methods. It returns when one is already held
        /// (Unity's bool check treats a destroyed component as missing) or this controller is being
        /// destroyed. Otherwise it tries GetComponent and, on success with a known actor, binds the
        /// result to the current actor and presentation.
        /// </summary>
        private void EnsureFacialAnimator()
        {
            if (_facial || _isOnDestroyed)
            {
                return;
            }

            if (!TryGetComponent(out _facial))
            {
                return;
            }

            if (_facial && animationState != null)
            {
                _facial.SetPresentation(animationState, _presentation);
            }
        }

        /// <summary>
        /// SpineにBind（紐付け）されている、アニメーションに起因するイベントにここで直接関数をBindさせる
        /// （Timelineもどき）
        /// </summary>
        /// <param name="trackEntry"></param>
        /// <param name="e"></param>
        private void OnUserDefinedEvent(SpineTrackView trackEntry, SpineActorEvent e)
        {
            // Handle event : foot step
            if (e.Data == _footstepEventData)
            {
                _footstepSEPlayer.Play();
            }

            // Each event info is compared by reference in its own if rather than an else-if chain.
            if (e.Data == _wandEventData)
            {
                _wandSEPlayer.PlayWand();
            }

            if (e.Data == _reboundedEventData)
            {
                _wandSEPlayer.PlayRebounded();
            }

            if (e.Data == _chargeEventData)
            {
                _wandSEPlayer.PlayCharge();
            }
        }

        /// <summary>
        /// スキン・アニメーションを選択
        /// </summary>
        /// <param name="animName"></param>
        /// <param name="isBack"></param>
        /// <returns></returns>
        #region Animation

        public string
            CreateAnimName(string animName, bool isBack)
        {
            // Returns the facing-prefixed name, e.g. ("act_wand", true) gives "b/act_wand" and
            // ("act_wand", false) gives "f/act_wand"; a repeat request returns the cached string
            // instead of concatenating again.
            var key = (animName, isBack);

            if (_animationNames.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // 辞書サイズ制限: 上限を超えたらクリアして再構築
            if (_animationNames.Count >= 128)
            {
                // When a 129th distinct key arrives the whole cache is emptied, so it never holds
                // more than 128 entries and refills from later calls.
                _animationNames.Clear();
            }

            cached = (isBack ? "b/" : "f/") + animName;
            _animationNames.Add(key, cached);
            return cached;
        }

        /// <summary>
        /// 右を向いている状態だったら渡し退す
        /// </summary>
        /// <param name="isR"></param>
        public void SetLR(bool isR)
        {
            // Facing right is shown by looping "root_r" on the LR track; facing left is that track
            // emptied with no mix, so left has no clip of its own.
            if (isR)
            {
                _presentation.State(
                    (int)PlayerSpineTrack.LR,
                    "root_r",
                    loop: true);
            }
            else
            {
                _presentation.Empty((int)PlayerSpineTrack.LR, 0f);
            }
        }

        /// <summary>
        /// Only the Act track queues the new state after the current one; every other track is set
        /// with afterCurrent false.
        /// </summary>
        public SpinePresentationResult SetAnim(PlayerSpineTrack track, string animName, bool isBack, bool loop = true)
        {
            return _presentation.State(
                (int)track,
                CreateAnimName(animName, isBack),
                loop,
                afterCurrent: track == PlayerSpineTrack.Act);
        }

        public SpinePresentationResult SetEmptyAnim(PlayerSpineTrack track, float mixDuration)
        {
            return _presentation.Empty((int)track, mixDuration);
        }

        /// <summary>
        /// Plays a one-shot action on track 2 (Act) with a 0.2 mix and the given delay, using
        /// IsBack as it stands at call time.
        /// </summary>
        private SpineOperationHandle PlayAction(string name, float delay)
        {
            return _presentation.Action(
                2,
                CreateAnimName(name, IsBack),
                0.2f,
                delay);
        }

        #endregion

        #region 専用アニメーション音声

        /// <summary>
        /// Marks the cast and loops the charge clip; the type is reset to Wand so the SetAnimAction
        /// that Complete triggers plays a normal swing.
        /// </summary>
        public void BeginWandSkillCastingAnimation()
        {
            _isWandSkillCasting = true;
            _playerActionAnimType = PlayerActionAnimType.Wand;
            SetAnimCharge();
        }

        public void CompleteWandSkillCastingAnimation()
        {
            // The flag must be cleared before SetAnimAction, because that method returns
            // immediately while casting; in the other order the swing would be skipped.
            _isWandSkillCasting = false;
            _playerActionAnimType = PlayerActionAnimType.Wand;
            SetAnimAction();
        }

        public void CancelWandSkillCastingAnimation()
        {
            // Does nothing outside a cast, so a stray cancel leaves a running action alone;
            // otherwise the Act track fades to empty over 0.2 seconds.
            if (_isWandSkillCasting == false)
            {
                return;
            }

            _isWandSkillCasting = false;
            _playerActionAnimType = PlayerActionAnimType.Wand;
            SetEmptyAnim(PlayerSpineTrack.Act, 0.2f);
        }

        /// <summary>
        /// Branch order matters: a running cast blocks everything, then a pending Rebounded or
        /// Charge type takes priority over the plain wand swing.
        /// </summary>
        public void SetAnimAction()
        {
            if (_isWandSkillCasting)
            {
                return;
            }

            if (_playerActionAnimType == PlayerActionAnimType.Rebounded)
            {
                SetAnimRebounded();
                // Reset after playing so a single rebound does not repeat on the next action.
                _playerActionAnimType = PlayerActionAnimType.Wand;
                return;
            }

            if (_playerActionAnimType == PlayerActionAnimType.Charge)
            {
                // Begin resets the type to Wand, so one Charge request starts only one cast.
                BeginWandSkillCastingAnimation();
                return;
            }

            // Both swings start after a 0.3-second delay, and the eye and eyebrow calls below are
            // passed 0.5.
            var animName = getIsMoving.Invoke() ? "act_dash_wand" : "act_wand";
            PlayAction(animName, 0.3f);

            const float DurationEyeReturn = 0.5f; // 何の時間でもいいので渡して減算して消えた時の処理を返させる
            _facial.SetEyeDefault(DurationEyeReturn);
            _facial.SetEyebrowV(DurationEyeReturn);
        }

        /// <summary>
        /// Plays the rebound with the same 0.3-second delay and passes 0.5 to the mouth and eye
        /// changes.
        /// </summary>
        private void SetAnimRebounded()
        {
            var animName = "act_rebounded";
            PlayAction(animName, 0.3f);

            const float DurationFaceChangeReturn = 0.5f;
            _facial.SetMouthAwawa(DurationFaceChangeReturn);
            _facial.SetEyeScared(DurationFaceChangeReturn);
        }

        /// <summary>
        /// Uses SetAnim rather than PlayAction, so the looping charge is queued after the clip
        /// already on the Act track instead of replacing it; the face calls are passed 2.
        /// </summary>
        private void SetAnimCharge()
        {
            const string AnimationName = "act_charge";
            SetAnim(PlayerSpineTrack.Act, AnimationName, IsBack, true);

            const float DurationMouthChangeReturn = 2; // 何の時間でもいいので渡して減算して消えた時の処理を返させる
            _facial.SetMouthDefault(DurationMouthChangeReturn);
            _facial.SetEyeDoya(DurationMouthChangeReturn);
        }

        /// <summary>
        /// Acts as a toggle across calls: the first call only records that the menu is opening. The
        /// second call queues an empty Act state after the current clip, with a 0.2 mix and a
        /// 1-second delay, and resets the flag.
        /// </summary>
        public void SetAnimMenu()
        {
            if (!_isMenuOpening)
            {
                _isMenuOpening = true;
            }
            else
            {
                _presentation.Empty(2, 0.2f, 1f, true);
                _isMenuOpening = false;
            }
        }

        public void SetAnimHold(bool holding)
        {
            if (holding)
            {
                // Holding resets the menu toggle, so the next SetAnimMenu counts as a first call
                // again.
                _isMenuOpening = false;
                return;
            }

            // Releasing hold clears the Act track the same way as the menu's second call, unless a
            // wand cast is using that track.
            if (_isWandSkillCasting == false)
            {
                _presentation.Empty(2, 0.2f, 1f, true);
            }
        }

        /// <summary>
        /// Plays the thunder action with a 0.5-second delay, starts its sound at once, and returns
        /// the handle so callers can follow the animation.
        /// </summary>
        public SpineOperationHandle SetThunderAnimation()
        {
            const string AnimationName = "act_thundered";
            var result = PlayAction(AnimationName, 0.5f);
            _thunderSEPlayer.Play();
            return result;
        }

        #endregion
    }
}
