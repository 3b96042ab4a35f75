/*
 * Drives a crafting workstation character's Spine states on top of SpineAnimatorBase: a one-shot
 * start clip, a looping work clip, a cancel clip that chains back to idle, and a looping missing
 * clip. During Awake the base calls Initialize, which looks up named skeleton events into up to
 * three slots. OnEventTriggered then maps each matched slot to the unique sound effect with the
 * same number. Subclasses change only which event names fill those slots.
 */
using Sounds;
using Spine.Unity;

namespace Animator.Spine
{
    public class CrafterAnimationController : SpineAnimatorBase
    {
        private const string NameWork01Start = "act_craft_1_start";

        private const string NameWork02Loop = "act_craft_2_loop";

        private const string NameWork03End = "act_craft_3_cancel";

        public const float DurationWork01Start = 0.5f;

        public const float DurationWork02Loop = 2f;

        public const float DurationWork03End = 0.5f;

        private const string NameMissing = "act_gather_missing";

        public const float DurationMissing = 2f;

        /// <summary>
        /// Event slots that OnEventTriggered compares against incoming events. This class fills
        /// only slots 0 and 1; slot 2 is set only by subclasses that override FindUniqueEvent.
        /// </summary>
        protected SpineEventInfo uniqueEvent0;

        protected SpineEventInfo uniqueEvent1;

        protected SpineEventInfo uniqueEvent2;

        protected override void OnEventTriggered(SpineActorEvent e)
        {
            // The three checks are independent ifs rather than else-if, so an event is tested
            // against every slot.
            if (e.Data == uniqueEvent0)
            {
                FamSEPlayer?.PlayUniqueSE(0);
            }

            if (e.Data == uniqueEvent1)
            {
                FamSEPlayer?.PlayUniqueSE(1);
            }

            if (e.Data == uniqueEvent2)
            {
                FamSEPlayer?.PlayUniqueSE(2);
            }
        }

        protected override void Initialize()
        {
            FindUniqueEvent();
        }

        protected virtual void FindUniqueEvent()
        {
            uniqueEvent0 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("hammer");
            uniqueEvent1 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("fire");
        }

        public bool SetAnimWorkingStart()
        {
            // IsPlayingAnimation compares the last requested name, not the live track, so once
            // either work clip has been requested a repeat call leaves the cycle alone and returns
            // false to tell the caller nothing changed.
            if (IsPlayingAnimation(NameWork01Start) || IsPlayingAnimation(NameWork02Loop))
            {
                return false;
            }

            SetState(NameWork01Start, false);
            return true;
        }

        public void SetAnimWorking()
        {
            SetState(NameWork02Loop, true);
        }

        public void SetAnimMissing()
        {
            // Uses Interrupt instead of the default Reset transition.
            SetState(NameMissing, true, SpineStateTransition.Interrupt);
        }

        protected void AddAnimMissing()
        {
            SetAnimMissing();
        }

        public override void SetAnimWorkingEnd()
        {
            // The cancel clip plays only if a work clip was the last request; otherwise the
            // character goes straight to idle. The sequence ends on NameIdle, not on the
            // configurable idleAnimationName that SetAnimIdle uses.
            if (IsPlayingAnimation(NameWork01Start) || IsPlayingAnimation(NameWork02Loop))
            {
                SetSequence(NameWork03End, false, NameIdle, true);
            }
            else
            {
                SetAnimIdle();
            }
        }

        protected override void SetAnimSpawn()
        {
            // Preview instances never play the spawn clip.
            if (!IsPreview)
            {
                SetState(NameSpawn, false);
            }
        }

        public override void SetAnimIdle()
        {
            SetState(NameIdle, true);
        }

        public override void Activate()
        {
            if (IsPreview)
            {
                SetAnimIdle();
            }
            else
            {
                // Outside previews, spawn plays once and then idle loops.
                SetSequence(NameSpawn, false, NameIdle, true);
            }
        }
    }
}
