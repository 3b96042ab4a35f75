/*
 * Permanently raises the Worker fam type's base work speed each time this relic is granted,
 * through FamSpeedModifierUtility on the FamParamsManager instance.
 */
using Buff.BuffBases;
using Buff.Interface;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using System.Collections.Generic;

namespace Buff.Relics
{
    public class RelicFamParamOnGrantWorkerSpeed : BuffBase, IOnGrant
    {
        public const float ParamAdd = 0.1f;
        private readonly HashSet<FamType> _targetFam = new HashSet<FamType> { FamType.Worker };

        public RelicFamParamOnGrantWorkerSpeed(string tagID, Buff.BuffManagerHelpers.BuffTagsRecorder recorder)
            : base(tagID, recorder)
        {
        }

        /// <summary>
        /// Adds ParamAdd for each granted copy, so a grantCount of 3 adds 0.3. A grant of zero or
        /// less does nothing. The target set holds only Worker, so the loop runs once.
        /// </summary>
        public void OnGrant(int grantCount)
        {
            if (grantCount <= 0) { return; }

            foreach (var famType in _targetFam)
            {
                FamSpeedModifierUtility.TryApplyPermanentBaseRateAdd(
                    FamParamsManager.Instance,
                    famType,
                    FamParamName.WorkSpeed,
                    ParamAdd * grantCount);
            }
        }
    }
}
