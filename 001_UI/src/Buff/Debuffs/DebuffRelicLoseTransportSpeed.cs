/*
 * Slows conveyors and transporters in proportion to the debuff count by applying temporary
 * multiply modifiers through the FamParamsManager singleton. Activate first removes any modifiers
 * it applied earlier, then applies fresh ones based on the current count, and Inactivate removes
 * them. The IDs returned by the manager are kept in _appliedModifiers so that exactly those
 * modifiers can be removed later. When the manager instance is null nothing is applied, and the
 * stored list is cleared anyway.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using System.Collections.Generic;
using Fams;
using Utility.ZALRALIAApp;
using Fams.ParamModification;

namespace Buff.Debuffs
{
    /// <summary>
    /// レリック：ペナルティレリックが付与された数に応じてコンベアの輸送速度低下と腐りにくい調達物の納品量低下
    /// </summary>
    public sealed class DebuffRelicLoseTransportSpeed : BuffOverZeroActivateBase
    {
        /// <summary>
        /// 発動中のペナルティ点数1点あたりの速度低下率
        /// </summary>
        public const float SpeedDecreaseRatePerPoint = 0.01f;

        /// <summary>
        /// Holds one entry for each successful ApplyTemporaryModifier call, and is cleared by
        /// RemoveModifiers.
        /// </summary>
        readonly List<AppliedModifier> _appliedModifiers = new();

        public DebuffRelicLoseTransportSpeed(string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
        }

        public override void Activate()
        {
            //二重防止
            RemoveModifiers();
            ApplyModifiers();
            base.Activate();
        }


        public override void Inactivate()
        {
            RemoveModifiers();
            base.Inactivate();
        }

        /// <summary>
        /// コンベアの金額と腐りにくい調達物の納品額指定のアイテムカタログに対して低下率を一時的に適用する
        /// </summary>
        private void ApplyModifiers()
        {
            FamParamsManager manager = FamParamsManager.Instance;
            if (manager == null)
            {
                return;
            }

            // The factor is computed once and shared by every target, so all slowed parameters use
            // the same value.
            float speedMultiplier = CalculateSpeedMultiplier(GetCurrentBuffCount());

            //コンベアの輸送対象を速度低下の対象に指定
            foreach (var conveyorFamType in FamTypes.CONVEYOR_FAM_TYPES)
            {
                ApplyModifier(manager, conveyorFamType , FamParamName.TransportCountPerSec, speedMultiplier);
            }

            //輸送家に対して速度低下を適応する
            ApplyModifier(manager, EditIfFamAdd.FamType.Transporter, FamParamName.WorkSpeed, speedMultiplier);
            ApplyModifier(manager, EditIfFamAdd.FamType.TransporterExit, FamParamName.WorkSpeed, speedMultiplier);
        }

        /// <summary>
        /// ペナルティ加算値から速度低下の％値を計算
        /// </summary>
        /// <param name="penaltyPointCount"></param>
        /// <returns></returns>
        public static float CalculateSpeedMultiplier(int penaltyPointCount)
        {
            // Negative counts are treated as 0, and the result is clamped to 0..1. For example, 25
            // points give 1 − 0.25 = 0.75, and 100 or more points give 0.
            float loseRate = System.Math.Max(0, penaltyPointCount) * SpeedDecreaseRatePerPoint;
            return System.Math.Clamp(1f - loseRate, 0f, 1f);
        }

        private void ApplyModifier(FamParamsManager manager, EditIfFamAdd.FamType famType, FamParamName paramName, float speedMultiplier)
        {//低下値と対象のアイテムカタログキーから低下値をかける

            //アイテムカタログに反映する指定に対して、低下値を適応する
            if (!manager.TryGetParam(famType, paramName, out _))
            {
                return;
            }

            var modifier = new FamParamModifierStruct(paramName, MathType.Multiply, speedMultiplier);
            int modifierID = manager.ApplyTemporaryModifier(famType, modifier);
            // A result of int.MinValue is treated as a failed apply and is not stored, so
            // RemoveModifiers never tries to remove it.
            if (modifierID == int.MinValue)
            {
                return;
            }

            _appliedModifiers.Add(new AppliedModifier(famType, paramName, modifierID));
        }

        private void RemoveModifiers()
        {
            FamParamsManager manager = FamParamsManager.Instance;
            if (manager != null)
            {
                foreach (var appliedModifier in _appliedModifiers)
                {
                    manager.RemoveTemporaryModifier(appliedModifier.FamType, appliedModifier.ParamName, appliedModifier.ModifierID);
                }
            }

            // The list is cleared even when the manager is missing, so stale IDs are not carried
            // into a later removal.
            _appliedModifiers.Clear();
        }

        /// <summary>
        /// 付与済み修正値版をアイテムカタログ毎に記録する
        /// </summary>
        private readonly struct AppliedModifier
        {
            public AppliedModifier(EditIfFamAdd.FamType famType, FamParamName paramName, int modifierID)
            {
                FamType = famType;
                ParamName = paramName;
                ModifierID = modifierID;
            }

            /// <summary>
            /// アイテムカタログ
            /// </summary>
            public EditIfFamAdd.FamType FamType { get; }

            /// <summary>
            /// 付与対象にしたリソースジャンルリストのキー参照名
            /// </summary>
            public FamParamName ParamName { get; }

            /// <summary>
            /// 適用した一時修正値のID
            /// </summary>
            public int ModifierID { get; }
        }
    }
}
