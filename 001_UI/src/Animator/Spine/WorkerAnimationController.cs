/*
 * Picks the worker's Spine states: a start clip leading into a looping attack, an end clip back to
 * idle, and a spawn on activation. Initialize looks up the pickaxe event, and OnEventTriggered
 * plays unique sound 0 when that event fires, if a sound player is set.
 */
using Spine.Unity;
using UnityEngine;

namespace Animator.Spine
{
    public class WorkerAnimationController : SpineAnimatorBase
    {
        // Animation names.
        private const string NameWork01Start = "act_attack_1_start";
        private const string NameWork02Loop = "act_attack_2_loop";
        private const string NameWork03End = "act_attack_3_end";

        /// <summary>Start: 0.5 second</summary>
        public const float DurationWork01Start = 0.5f;

        /// <summary>Work loop: 2 seconds (one loop)</summary>
        public const float DurationWork02Loop = 2f;

        /// <summary>End: 0.5 second</summary>
        private const float DurationWork03End = 0.5f;

        // Additional animations (same track)
        private const string NameMissing = "act_attack_missing";
        private const float DurationMissing = 2f;

        private SpineEventInfo _eventDataPickaxe;

        protected override void OnEventTriggered(SpineActorEvent e)
        {
            if (e.Data == _eventDataPickaxe)
            {
                FamSEPlayer?.PlayUniqueSE(0);
            }
        }

        protected override void Initialize()
        {
            _eventDataPickaxe = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("pickaxe");
        }

        /// <summary>
        /// The start clip is passed as non-looping and the attack loop as looping after it.
        /// </summary>
        public void SetAnimWorking()
        {
            SetSequence(NameWork01Start, false, NameWork02Loop, true);
        }

        /// <summary>
        /// Only the attack loop leads into the end clip and looping idle; during the start clip or
        /// the missing loop nothing changes.
        /// </summary>
        public override void SetAnimWorkingEnd()
        {
            if (IsPlayingAnimation(NameWork02Loop))
            {
                SetSequence(NameWork03End, false, "act_idle", true);
            }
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
        /// Outside preview, activation plays spawn once and then loops the missing clip rather than
        /// idle; preview instances loop idle directly.
        /// </summary>
        public override void Activate()
        {
            if (IsPreview)
            {
                SetAnimIdle();
            }
            else
            {
                SetSequence(NameSpawn, false, NameMissing, true);
            }
        }
    }
}
