/*
 * Permanently adds one rate to the WorkSpeed base of each fam type listed in a
 * FamWorkSpeedIncreasePactProp, which also carries the description key and pact property.
 * Subclasses such as AllFamSpeedByNoFam supply the prop and can wrap ExecuteEffect.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using LocalizedTextGetter = Utility.Localization.LocalizedTextGetter;

namespace Pact.Pacts.FamParamPacts
{
    public class FamWorkSpeedIncreasePact : PactBase
    {
        private readonly FamWorkSpeedIncreasePactProp _increasePactProp;

        /// <summary>
        /// 指定された形質の作業速度を永続的に加算させる取引
        /// </summary>
        public FamWorkSpeedIncreasePact(FamWorkSpeedIncreasePactProp increasePactProp)
            : base(increasePactProp.PactProp)
        {
            _increasePactProp = increasePactProp;
        }

        protected override string GenerateDescription()
        {
            return LocalizedTextGetter.GetPactData(_increasePactProp.DescriptionKey);
        }

        public override UniTask ExecuteEffect()
        {
            // Uses the FamParamsManager singleton rather than an injected manager, and applies the
            // same IncreaseRate to every listed type.
            var manager = Fams.ParamModification.FamParamsManager.Instance;
            foreach (var famType in _increasePactProp.FamTypes)
            {
                Fams.ParamModification.FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                    manager,
                    famType,
                    Fams.ParamModification.FamParamName.WorkSpeed,
                    _increasePactProp.IncreaseRate);
            }

            return UniTask.CompletedTask;
        }
    }

    /// <summary>
    /// The struct is readonly, but FamTypes is a List held by reference, so later changes to that
    /// list by its owner affect the types used on execution.
    /// </summary>
    public readonly struct FamWorkSpeedIncreasePactProp
    {
        public FamWorkSpeedIncreasePactProp(
            List<FamType> famTypes, 
            float increaseRate, 
            string descriptionKey, 
            PactProperty pactProperty)
        {
            FamTypes = famTypes;
            IncreaseRate = increaseRate;
            DescriptionKey = descriptionKey;
            PactProp = pactProperty;
        }

        public List<FamType> FamTypes { get; }
        public float IncreaseRate { get; }
        public string DescriptionKey { get; }
        public PactProperty PactProp { get; }
    }
}
