/*
 * Crafter variant that listens for missing events named "missing" instead of "question", and whose
 * three unique sound slots follow the wand, light_on and light_off events.
 */
using Sounds;
using Spine.Unity;

namespace Animator.Spine
{
    public class SummonerAnimationController : CrafterAnimationController
    {
        protected override string MissingEventName => "missing";

        protected override void FindUniqueEvent()
        {
            uniqueEvent0 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("wand");
            uniqueEvent1 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("light_on");
            uniqueEvent2 = GetSkeletonAnimation().Actor.Pose.Data.FindEvent("light_off");
        }
    }
}
