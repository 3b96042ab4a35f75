/*
 * Base for fams whose look is a FactoryFamMono child turned to face their direction: the
 * constructor sets the initial facing from putDirection, and each rotation re-renders it and
 * passes the new direction to the address grid's cube.
 */
using EditorExtensions;
using Map.Directions;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using UnityEngine;

namespace Map.MapObjects.PureClass.FamObjects
{
    public abstract class FactoryFamObject : FamObject
    {
        protected FactoryFamObject(FamObjectParams p, ConnectableObject.ConnectableObjParams c) : base(p,
            c)
        {
            pivot.transform.TryGetComponentInChildren(out FactoryFamMono skinSetter, true);
            FamSkinSetter.SetSkinByDirection(c.putDirection, skinSetter.transform);
        }

        public override bool HasAny()
        {
            // Always reports holding nothing.
            return false;
        }

        public override void RotateDirection(int clockwiseSteps)
        {
            // The base rotation runs first so that GetCurrentDirection returns the new direction.
            base.RotateDirection(clockwiseSteps);
            Render(ioEffect, GetCurrentDirection());
            SetCubeDirection();
        }

        
        public static void Render(IOEffectMono ioEffectMono, Direction4 current)
        {
            // A null IOEffectMono means there is nothing to render; otherwise the skin is searched
            // for under its parent.
            if (!ioEffectMono)
            {
                return;
            }
            ioEffectMono.transform.parent.TryGetComponentInChildren(out FactoryFamMono skinSetter);
            FamSkinSetter.SetSkinByDirection(current, skinSetter.transform);
        }

        private void SetCubeDirection()
        {
            var g = GetAddressGrid();
            var mono = g?.cubeMono;
            if (mono)
            {
                mono.SetMainDirection(GetCurrentDirection());
            }
        }
    }
}
