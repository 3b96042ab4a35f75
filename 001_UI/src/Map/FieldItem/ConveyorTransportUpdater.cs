/*
 * Advances every conveyor each frame from a ConveyorTransportPlan. Initialize must run first to
 * cache a speed getter and parameter for each conveyor type, and SetRoute supplies the plan.
 * Update samples the current speeds and asks each cell, in the plan's downstream-first order, to
 * prepare a movement budget. It then repeats a sub-step enough times that no step moves more than
 * MovementLimitPerFrame. In each sub-step the terminal connections pull first, then every cell
 * consumes budget.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Map.FieldItem
{
    /// <summary>
    /// 構築済みの搬送計画を進めるベルトコンベア更新処理
    /// </summary>
    public class ConveyorTransportUpdater : MonoBehaviour
    {
        private ConveyorTransportPlan _transportPlan;

        /// <summary>
        /// Speeds sampled at the start of each Update, indexed like CONVEYOR_FAM_TYPES.
        /// </summary>
        private readonly float[] _arrayTransportCountPerSec = new float[Fams.FamTypes.CONVEYOR_FAM_TYPES.Count];
        private System.Func<float>[] _arrayFuncTransportCountPerSec;
        private Fams.ParamModification.FamRuntimeParam[] _arrayTransportParams;
        private readonly Dictionary<Fams.EditIfFamAdd.FamType, int> _conveyorTypeIndex = new Dictionary<Fams.EditIfFamAdd.FamType, int>();
        /// <summary>
        /// Largest distance one sub-step moves; Update splits a frame into as many sub-steps as
        /// this limit needs.
        /// </summary>
        private const float MovementLimitPerFrame = 1f;
        private int _movementBudgetVersion;
        private bool _isInitialized;

        /// <summary>
        /// 速度の取得先を準備し、レール種別ごとの索引を作る
        /// </summary>
        public void Initialize()
        {
            // Repeated calls are ignored, so the type index is filled once.
            if (_isInitialized)
            {
                return;
            }

            SetFuncGetConveyorSpeed();
            for (int i = 0; i < Fams.FamTypes.CONVEYOR_FAM_TYPES.Count; i++)
            {
                _conveyorTypeIndex.Add(Fams.FamTypes.CONVEYOR_FAM_TYPES[i], i);
            }

            _isInitialized = true;
        }

        /// <summary>
        /// 現在の読み込み範囲で構築された搬送計画を割り当てる
        /// </summary>
        public void SetRoute(ConveyorTransportPlan transportPlan)
        {
            _transportPlan = transportPlan;
        }

        /// <summary>
        /// レール種別ごとの搬送速度パラメータと取得先を準備する
        /// </summary>
        private void SetFuncGetConveyorSpeed()
        {
            System.Func<float>[] funcTransportCountPerSec = new System.Func<float>[Fams.FamTypes.CONVEYOR_FAM_TYPES.Count];
            Fams.ParamModification.FamRuntimeParam[] transportParams = new Fams.ParamModification.FamRuntimeParam[Fams.FamTypes.CONVEYOR_FAM_TYPES.Count];
            for (int i = 0; i < Fams.FamTypes.CONVEYOR_FAM_TYPES.Count; i++)
            {
                Fams.EditIfFamAdd.FamType famType = Fams.FamTypes.CONVEYOR_FAM_TYPES[i];
                // Types without a TransportCountPerSec parameter keep a getter that returns 0 and
                // a null parameter entry.
                funcTransportCountPerSec[i] = () => 0f;
                if (Fams.ParamModification.FamParamsManager.Instance.TryGetParam(famType, Fams.ParamModification.FamParamName.TransportCountPerSec, out Fams.ParamModification.FamRuntimeParam speed))
                {
                    transportParams[i] = speed;
                    // speed is declared inside the loop, so each lambda reads its own type's
                    // parameter.
                    funcTransportCountPerSec[i] = () => speed.GetCurrentValue();
                }
            }

            _arrayFuncTransportCountPerSec = funcTransportCountPerSec;
            _arrayTransportParams = transportParams;
        }

        /// <summary>
        /// 下流優先の順序で各ルートセルの移動量を用意し、搬送を進める
        /// </summary>
        private void Update()
        {
            if (!_isInitialized || _transportPlan == null || _arrayFuncTransportCountPerSec == null)
            {
                return;
            }

            float deltaTime = Time.deltaTime;
            if (deltaTime <= 0f)
            {
                return;
            }

            for (int i = 0; i < Fams.FamTypes.CONVEYOR_FAM_TYPES.Count; i++)
            {
                _arrayTransportCountPerSec[i] = _arrayFuncTransportCountPerSec[i]?.Invoke() ?? 0f;
            }

            IReadOnlyList<ConveyorRouteCell> routeCells = _transportPlan.OrderedCells;
            IReadOnlyList<ConveyorTerminalConnection> terminalConnections = _transportPlan.TerminalConnections;
            // A new version number each frame is handed to every cell's PrepareMovementBudget.
            _movementBudgetVersion++;
            float maxGeneratedMovement = 0f;
            for (int i = 0; i < routeCells.Count; i++)
            {
                ConveyorRouteCell cell = routeCells[i];
                // A conveyor type that is not registered falls back to index 0.
                int conveyorTypeIndex = _conveyorTypeIndex.GetValueOrDefault(cell.ConveyorType);
                float generatedMovement = cell.PrepareMovementBudget(
                    _movementBudgetVersion,
                    _arrayTransportParams[conveyorTypeIndex],
                    _arrayTransportCountPerSec[conveyorTypeIndex],
                    deltaTime);
                if (maxGeneratedMovement < generatedMovement)
                {
                    maxGeneratedMovement = generatedMovement;
                }
            }

            // For example, a largest budget of 2.3 gives 3 sub-steps, and a budget of 0 still
            // gives 1.
            int moveStepCount = Mathf.Max(1, Mathf.CeilToInt(maxGeneratedMovement / MovementLimitPerFrame));
            for (int stepIndex = 0; stepIndex < moveStepCount; stepIndex++)
            {
                // In each sub-step, terminal connections pull before the route cells consume their
                // budget.
                for (int i = 0; i < terminalConnections.Count; i++)
                {
                    ConveyorTerminalConnection connection = terminalConnections[i];
                    connection.Destination.Pull(connection.Source, MovementLimitPerFrame);
                }

                for (int i = 0; i < routeCells.Count; i++)
                {
                    ConveyorRouteCell cell = routeCells[i];
                    cell.ConsumeMovementBudget();
                    // Views are refreshed only once, after the last sub-step.
                    if (stepIndex == moveStepCount - 1)
                    {
                        cell.UpdateView();
                    }
                }
            }
        }
    }
}
