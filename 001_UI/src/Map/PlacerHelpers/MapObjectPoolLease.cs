/*
 * Tracks whether a pooled map object is rented and how many rents it has had, opening Spine
 * presentation sessions on each rent and closing them when the rent ends. Spine components are
 * looked up once, on the first BeginRent, including inactive children.
 */
using System.Linq;
using Animator.Spine;
using Spine.Unity;
using UnityEngine;

namespace Map.PlacerHelpers
{
    public sealed class MapObjectPoolLease : MonoBehaviour
    {
        public int Generation { get; private set; }
        public bool IsRented { get; private set; }
        private SkeletonAnimation[] _spineAnimations;
        private ISpinePresentationOwner[] _spineOwners;

        private void CacheRuntimeSpineBindings()
        {
            if (_spineAnimations != null)
            {
                return;
            }

            _spineAnimations =
                GetComponentsInChildren<SkeletonAnimation>(true);
            _spineOwners = GetComponentsInChildren<MonoBehaviour>(true)
                .OfType<ISpinePresentationOwner>().ToArray();
        }

        public void BeginRent()
        {
            CacheRuntimeSpineBindings();
            foreach (var spineAnimation in _spineAnimations)
            {
                if (spineAnimation)
                {
                    spineAnimation.Actor.Presentation.BeginSession();
                }
            }

            foreach (var owner in _spineOwners)
            {
                owner.BindSpinePresentation();
            }

            // Generation rises on every BeginRent, so a holder that saved it can tell through
            // IsValid that the object was returned and rented again.
            ++Generation;
            IsRented = true;
        }

        public bool TryEndRent()
        {
            // Ending an unrented lease returns false without ending any session, so each
            // BeginSession is matched by at most one EndSession.
            if (!IsRented)
            {
                return false;
            }

            IsRented = false;
            foreach (var spineAnimation in _spineAnimations)
            {
                if (spineAnimation)
                {
                    spineAnimation.Actor.Presentation.EndSession();
                }
            }

            return true;
        }

        public bool IsValid(int generation)
        {
            return IsRented && Generation == generation;
        }
    }
}
