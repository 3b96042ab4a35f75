/*
 * While active, adds a base-rate work-speed modifier to each chosen fam type through
 * FamParamsManager, and removes these modifiers on inactivation. The factories choose the targets:
 * a list, a single type, or the worker at rate 7. Each applied modifier's fam type and key go into
 * a queue that removal drains, so only modifiers that were actually applied are removed.
 */
using System.Collections.Generic;
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;

namespace Buff.Buffs
{
    public class BuffTemporaryFamsSpeed : BuffLoseCountBase
    {
        private readonly List<FamType> _targetFamTypes;
        public const float DoubleSpeedIncreaseRate = 1;
        public const float QuadrupleSpeedIncreaseRate = 3;

        public const float WorkerSpeedIncreaseRate = 7; //鉱夫は自身の速度が4であるため 11になる

        private readonly float
            _speedIncreaseRate; //補正はそれぞれのworkspeed runtimeparam_mod に入ってるので、それを制御

        /// <summary>
        /// Holds one entry for each modifier applied during the current activation.
        /// </summary>
        private readonly Queue<(FamType famType, int key)> _paramModifications =
            new Queue<(FamType famType, int key)>();

        private BuffTemporaryFamsSpeed(List<FamType> targetFamTypes, string tagID, BuffTagsRecorder recorder,
            float speedIncreaseRate) : base(tagID, recorder)
        {
            _targetFamTypes = targetFamTypes;
            _speedIncreaseRate = speedIncreaseRate;
        }

        public static BuffTemporaryFamsSpeed CreateInstance(List<FamType> targetTypeArray, float speedIncreaseRate, string tagID, BuffTagsRecorder recorder)
        {
            // The factory takes the rate before the tag ID, while the constructor takes it last.
            var target = new BuffTemporaryFamsSpeed(targetTypeArray, tagID, recorder,speedIncreaseRate);
            return target;
        }
        
        public static BuffTemporaryFamsSpeed CreateInstance(FamType targetType, float speedIncreaseRate, string tagID, BuffTagsRecorder recorder)
        {
            var target = new BuffTemporaryFamsSpeed(new List<FamType>{targetType}, tagID, recorder, speedIncreaseRate);
            return target;
        }

        public static BuffTemporaryFamsSpeed CreateWorkerSpeedInstance(string tagID, BuffTagsRecorder recorder)
        {
            var target = new BuffTemporaryFamsSpeed(new List<FamType> { FamType.Worker }, tagID, recorder, WorkerSpeedIncreaseRate);
            return target;
        }

        private void ApplyModification()
        {
            var paramsManager = FamParamsManager.Instance;
            foreach (var famType in _targetFamTypes)
            {
                // A type for which no modifier can be built is skipped and leaves no entry in the
                // queue.
                if (!FamSpeedModifierUtility.TryCreateBaseRateAdd(paramsManager, famType, FamParamName.WorkSpeed, _speedIncreaseRate, out var targetParamValue))
                {
                    continue;
                }

                var ownKey = paramsManager.ApplyTemporaryModifier(famType, targetParamValue);

                _paramModifications.Enqueue((famType, ownKey));
            }
        }

        private void RemoveModification()
        {
            // Draining empties the queue, so a later activation starts with no stale keys.
            while (_paramModifications.Count > 0)
            {
                var (famType, ownKey) = _paramModifications.Dequeue();
                FamParamsManager.Instance.RemoveTemporaryModifier(famType, FamParamName.WorkSpeed, ownKey);
            }
        }

        public override void Activate()
        {
            // Because of this guard, modifiers are applied only when the buff changes from
            // inactive to active, and repeated calls do not stack them.
            if (IsActive()) return;

            ApplyModification();
            base.Activate();
        }

        public override void Inactivate()
        {
            if (!IsActive()) return;

            RemoveModification();
            base.Inactivate();
        }
    }
}
