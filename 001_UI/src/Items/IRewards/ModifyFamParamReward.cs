/*
 * A reward that applies one permanent parameter modifier to the runtime parameter bundle of a
 * single fam type. The bundle is fetched from the FamParamsManager singleton when the reward is
 * constructed, and each grant attempts the modification on it. The ID and sprite come from
 * per-type tables in FamTypes.
 */
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using UnityEngine;

namespace Items.IRewards
{
    //バンドルが保持しているのは特定のFamのパラメータなため、FAMタイプを持つリワードに入力してもらう

    public class ModifyFamParamReward : RewardBase
    {
        private readonly FamType _targetFamType;

        private readonly FamParamModifierStruct _modifierStruct;

        private readonly FamRuntimeParamBundle _targetParamBundle;

        // FamType+Param修正レコードを使ってFam単体へパラメータ修正を一回だけ上書きするリワードを作成
        public ModifyFamParamReward(string desc,FamType targetFamType,  FamParamModifierStruct modifierStruct ) : base(desc)
        {
            _modifierStruct = modifierStruct;
            _targetFamType = targetFamType;
            //指定したFamのパラメータへのアクセスを作成
            var manager = FamParamsManager.Instance;
            // The manager must exist at construction time; the bundle reference is kept and reused
            // by every grant.
            _targetParamBundle = manager.GetBundle(targetFamType);

        }

        public override RewardGrantResult GrantReward()
        {
            // The success flag of the attempt is ignored; the grant reports Empty either way.
            _targetParamBundle.TryApplyPermanentParamModifier(_modifierStruct);
            return RewardGrantResult.Empty;
        }

        public override IReward Clone() =>
            new ModifyFamParamReward(Description,_targetFamType, _modifierStruct);

        public override string GetRewardID() => FamTypes.FAM_CATALYST[_targetFamType];

        public override Sprite GetRewardSprite()=>FamTypes.GetFaceIcon(_targetFamType); 
    }
}
