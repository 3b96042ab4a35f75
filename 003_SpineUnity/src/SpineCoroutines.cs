using System.Collections;
using UnityEngine;
using Spine.Unity;

namespace Spine.Unity
{
    /// <summary>A coroutine wait type that waits until a Spine animation completes. 
    /// Use it after animative a Spine.TrackEntry. It will resume after the animation's Duration is played to completion.</summary>
    public class WaitForSpineAnimationComplete : WaitForSpineAnimation, IEnumerator
    {
        /// <summary>
        /// With includeEndEvent, the wait also resumes on End. That covers an entry that is
        /// interrupted or cleared before it ever completes.
        /// </summary>
        public WaitForSpineAnimationComplete(Spine.TrackEntry trackEntry, bool includeEndEvent = false)
            : base (trackEntry, includeEndEvent ? (AnimationEventTypes.Complete | AnimationEventTypes.End) : AnimationEventTypes.Complete)
        {	}

        /// <summary>Call NowWaitFor when you don't want to create a new YieldInstruction. This is also allows for consuming this wait instruction more than once.</summary>
        public WaitForSpineAnimationComplete NowWaitFor(Spine.TrackEntry trackEntry, bool includeEndEvent = false)
        {
            // Resubscribes this same instance to a new entry, so one object can be yielded again
            // without allocating another.
            SafeSubscribe(trackEntry, includeEndEvent ? (AnimationEventTypes.Complete | AnimationEventTypes.End) : AnimationEventTypes.Complete);
            return this;
        }
    }

    /// <summary>A coroutine wait type that waits until a Spine animation ends. 
    /// Use it after animative a Spine.TrackEntry. It will resume after the animation's MixDuration has played to the End.</summary>
    public class WaitForSpineAnimationEnd : WaitForSpineAnimation, IEnumerator
    {
        /// <summary>
        /// Resumes only on End, which fires when the entry leaves its track after any mix out, not
        /// when its duration first completes.
        /// </summary>
        public WaitForSpineAnimationEnd(Spine.TrackEntry trackEntry)
            : base(trackEntry, AnimationEventTypes.End)
        { }

        /// <summary>Call NowWaitFor when you don't want to create a new YieldInstruction. This is also allows for consuming this wait instruction more than once.</summary>
        public WaitForSpineAnimationEnd NowWaitFor(Spine.TrackEntry trackEntry)
        {
            SafeSubscribe(trackEntry, AnimationEventTypes.End);
            return this;
        }
    }
}
