/*
 * Picks the transporter's Spine states for spawn, idle, moving work, gathering, putting and a
 * missing loop, and plays one of two unique sounds when the flap or pickup event fires. Initialize
 * looks the events up once, and OnEventTriggered compares each fired event against them. Working
 * start refuses to restart while the start or loop clip plays. Working end plays the end clip and
 * then loops idle, but only from a working state. Preview instances skip the spawn clip and go
 * straight to idle.
 */
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine
{
    public class TransporterAnimationController : SpineAnimatorBase
    {
        // Animation names.
        private const string NameWork01Start = "act_move_1_start";
        private const string NameWork02Loop = "act_move_2_loop";
        private const string NameWork03End = "act_move_3_cancel";
        private const string NameWorkGather = "act_gather_loop";
        private const string NameWorkPut = "act_put_loop";

        /// <summary>Start loop: 2 seconds</summary>
        public const float DurationWork01Start = 2.0f;

        /// <summary>Work loop: 2 seconds (one loop)</summary>
        public const float DurationWork02Loop = 2.0f;

        /// <summary>End: 1 second</summary>
        public const float DurationWork03End = 1.0f;

        /// <summary>Gather loop: 2 seconds (one loop)</summary> (ネギちゃん動き&バケツ中身入ります)
        public const float DurationPick = 2.0f;

        public const float DurationPickShowItem = 0.5f;

        /// <summary>Put loop: 2 seconds (one loop)</summary> (ネギちゃん動き&バケツ中身消えます)
        public const float DurationPut = 2.0f;

        public const float DurationPutHideItem = 1.5f;

        // Additional animations (same track)
        private const string NameMissing = "act_gather_missing";
        public const float DurationMissing = 2.0f;

        // 特徴的なイベント名
        private const string UniqueEventName0 = "flap";
        private const string UniqueEventName1 = "pickup";
        private SpineEventInfo _uniqueEvent0;
        private SpineEventInfo _uniqueEvent1;

        protected override void Initialize()
        {
            FindUniqueEvent();
        }

        /// <summary>
        /// Virtual so a subclass can look up other events; Initialize is what calls it.
        /// </summary>
        protected virtual void FindUniqueEvent()
        {
            _uniqueEvent0 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent(UniqueEventName0);
            _uniqueEvent1 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent(UniqueEventName1);
        }

        protected override void SetAnimSpawn()
        {
            if (IsPreview == false)
            {
                SetState(NameSpawn);
            }
        }

        public override void SetAnimIdle()
        {
            SetState("act_idle", true);
        }
        
        /// <summary>
        /// Flap plays unique sound 0 and pickup plays unique sound 1; nothing plays if no sound
        /// player is set.
        /// </summary>
        protected override void OnEventTriggered(SpineActorEvent e)
        {
            if (e.Data == _uniqueEvent0)
            {
                FamSEPlayer?.PlayUniqueSE(0);
            }
            
            if (e.Data == _uniqueEvent1)
            {
                FamSEPlayer?.PlayUniqueSE(1);
            }
        }

        /// <summary>
        /// Returns false without changing state when the start or loop clip is already playing, so
        /// repeated calls do not restart the work; true means the start clip was set.
        /// </summary>
        public bool SetAnimWorkingStart()
        {
            if (IsPlayingAnimation(NameWork01Start) || IsPlayingAnimation(NameWork02Loop))
            {
                return false;
            }

            SetState(NameWork01Start);
            return true;
        }

        public void SetAnimWorkingLoop()
        {
            SetState(NameWork02Loop, true);
        }

        /// <summary>
        /// Only a moving, gathering, putting or missing clip leads into the end clip, passed as
        /// non-looping, with looping idle after it; from idle or spawn nothing changes.
        /// </summary>
        public override void SetAnimWorkingEnd()
        {
            if (IsPlayingAnimation(NameWork02Loop) || IsPlayingAnimation(NameWorkGather) ||
                IsPlayingAnimation(NameWorkPut) || IsPlayingAnimation(NameMissing))
            {
                SetSequence(NameWork03End, false, "act_idle", true);
            }
        }

        public void SetAnimGather()
        {
            SetState(NameWorkGather, true);
        }

        public void SetAnimPut()
        {
            SetState(NameWorkPut, true);
        }

        /// <summary>
        /// Queues the missing loop after the current clip; SetAnimMissingImmediate sets it without
        /// that transition, and AddAnimMissing just calls this method.
        /// </summary>
        public void SetAnimMissing()
        {
            SetState(NameMissing, true, SpineStateTransition.AfterCurrent);
        }

        public void SetAnimMissingImmediate()
        {
            SetState(NameMissing, true);
        }

        public void AddAnimMissing()
        {
            SetAnimMissing();
        }

        /// <summary>
        /// Preview instances go straight to looping idle; others play spawn once and then loop
        /// idle.
        /// </summary>
        public override void Activate()
        {
            if (IsPreview)
            {
                SetAnimIdle();
            }
            else
            {
                SetSequence(NameSpawn, false, "act_idle", true);
            }
        }
    }
}
