/*
 * While active, adds a base-rate speed modifier of 3 to the transport-per-second parameter of each
 * conveyor fam type, and removes these modifiers on inactivation. Both arrays are indexed like
 * FamTypes.CONVEYOR_FAM_TYPES, so slot i of the params and slot i of the keys belong to the same
 * fam type.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;

namespace Buff.Buffs
{
    public class BuffTemporaryConveyorSpeed : BuffLoseCountBase
    {
        public const float SpeedIncreaseRate = 3;

        private readonly FamRuntimeParam[]
            _targetParams = new FamRuntimeParam[FamTypes.CONVEYOR_FAM_TYPES.Count]; // 補正はそれぞれのtransport runtimeparam_mod に入ってるので、それを制御

        private readonly int[] _paramModificationIDs =
            new int[FamTypes.CONVEYOR_FAM_TYPES.Count]; // このバフでかかったtransport runtimeparam_modの保持用

        private BuffTemporaryConveyorSpeed(string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            GetParams();
        }

        public static BuffTemporaryConveyorSpeed CreateInstance(string tagID, BuffTagsRecorder recorder)
        {
            // Construction fetches the params immediately, and the factory adds no further setup.
            var target = new BuffTemporaryConveyorSpeed(tagID, recorder);
            return target;
        }

        /// <summary>
        /// The manager may not exist yet when this is constructed, and then the params stay null.
        /// Activate fetches them again and skips any that are still missing.
        /// </summary>
        private void GetParams() //取れないのは自身よりも読み込み順が前であるため
        {
            var paramsManager = FamParamsManager.Instance;
            if (paramsManager == null) return;

            // The out value is stored whether or not the lookup succeeds.
            for (var i = 0; i < _targetParams.Length; i++)
            {
                var famType = FamTypes.CONVEYOR_FAM_TYPES[i];
                paramsManager.TryGetParam(famType, FamParamName.TransportCountPerSec, out var runtimeParam);
                _targetParams[i] = runtimeParam;
            }
        }

        private void ApplyModification()
        {
            for (var i = 0; i < _targetParams.Length; i++)
            {
                var runtimeParam = _targetParams[i];
                // A missing slot triggers a refetch of every slot before it is retried. A slot
                // that is still null is skipped and gets no new key.
                if (runtimeParam == null)
                {
                    GetParams();
                    runtimeParam = _targetParams[i];
                }
                if (runtimeParam == null) continue;

                var targetParamValue =
                    FamSpeedModifierUtility.CreateBaseRateAdd(runtimeParam, FamParamName.TransportCountPerSec,
                        SpeedIncreaseRate);

                // The key returned by the param is kept so that RemoveModification can remove
                // exactly this modifier.
                var ownKey = runtimeParam.AddTemporaryModifier(targetParamValue);

                _paramModificationIDs[i] = ownKey;
            }
        }

        private void RemoveModification()
        {
            for (var i = 0; i < _targetParams.Length; i++)
            {
                if (_targetParams[i] != null)
                    _targetParams[i].RemoveTemporaryModifier(_paramModificationIDs[i]);
                _paramModificationIDs[i] = int.MinValue; // intの最小値なら - になることはない　つまり最小値 - で有効になることはない
            }
        }

        public override void Activate()
        {
            // Because of this guard, ApplyModification runs only when the buff changes from
            // inactive to active, so repeated Activate calls do not add a second modifier per
            // conveyor.
            if (IsActive()) return;

            ApplyModification();
            base.Activate();
        }

        public override void Inactivate()
        {
            if (!IsActive()) return;

            // Removal happens before base.Inactivate, mirroring the order used in Activate.
            RemoveModification();
            base.Inactivate();
        }
    }
}
