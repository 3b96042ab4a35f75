/*
 * Tints a Spine skeleton through a color channel that is bound from the skeleton's presentation in
 * Awake. Binding happens only when a SkeletonAnimation is assigned.
 */
using Animator.Spine;
using Spine.Unity;
using UnityEngine;
using SpinePresentationWriter = Spine.Unity.SpinePresentationWriter;

namespace Map.MapObjects.Mono.Port
{
    public class SpineColorChanger : MonoBehaviour, IChangeColor, ISpinePresentationOwner
    {
        [SerializeField] private SkeletonAnimation _skeletonAnimation;

        private SpinePresentationWriter _color;

        private void Awake()
        {
            BindSpinePresentation();
        }

        public void BindSpinePresentation()
        {
            if (_skeletonAnimation)
            {
                _color = _skeletonAnimation.Actor.Presentation.Bind(SpinePresentationChannel.Color);
            }
        }

        public void SetColor(Color color)
        {
            // Pulls the color 70% toward half-transparent white. Example: red (1,0,0,1) becomes
            // (1,0.7,0.7,0.65).
            color = Color.Lerp(new Color(1f, 1f, 1f, 0.5f), color, 0.3f);
            _color.SetColor(color);
        }

        public void ResetColor()
        {
            // Reset uses opaque white, not the half-transparent base that SetColor blends with.
            _color.SetColor(Color.white);
        }
    }
}
