/*
 * Reuses the crafter's states and sound mapping, but fills the three unique sound slots from the
 * skeleton's dive, pressure and release events, in that order.
 */
using Sounds;
using Spine.Unity;

namespace Animator.Spine
{
    public class SmelterAnimationController : CrafterAnimationController
    {
        protected override void FindUniqueEvent()
        {
            uniqueEvent0 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("dive");
            uniqueEvent1 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("pressure");
            uniqueEvent2 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("release");
        }
    }
}
