/*
 * Turns a Spine fam to one of four directions through a writer that is bound once at construction.
 */
using Map.Directions;
using Spine.Unity;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    /// <summary>
    /// 동적 Fam 외형의 획일적인 사방 회전만 표현합니다.
    /// </summary>
    public readonly struct FamDirectionPresentation
    {
        private readonly SpinePresentationWriter _writer;
        private readonly bool _directional;

        public FamDirectionPresentation(SkeletonAnimation animation)
        {
            // Without an animation the writer is left at its default.
            _writer = animation
                ? animation.Actor.Presentation.Bind(SpinePresentationChannel.Appearance, 0)
                : default;
            // Directional art is detected by the presence of the l/act_idle animation.
            _directional = animation && animation.Actor.Data.FindAnimation("l/act_idle") != null;
        }

        public void SetDirection(Direction4 direction)
        {
            FamSkinSetter.SetSkinByDirection(direction, _writer, _directional);
        }
    }
}
