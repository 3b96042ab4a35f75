/*
 * Acts as one shared clock and conveyor speed source for pattern animations. Awake keeps the first
 * instance in the static Instance and destroys the GameObject of any later one. Every fixed step
 * it reads TransportCountPerSec for each type in FamTypes.CONVEYOR_FAM_TYPES from FamParamsManager
 * and stores the values for Conveyor and Conveyor2. GetSpeedMultiplier returns those two values
 * and throws ArgumentOutOfRangeException for any other type.
 */
using System;
using Utility;
using Fams;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using UnityEngine;

namespace Animator
{
/// <summary>
/// Animatorで合わせてた模様の時間をスクリプトで合わせる
/// </summary>
public class SpriteOffset : MonoBehaviour
{
    private float _speedMultiplierConveyor;
    private float _speedMultiplierConveyor2;

    public static SpriteOffset Instance { get; private set; }
    /// <summary>
    /// Time.fixedTime gives the same value to every reader within one fixed step, including
    /// RotationAnimator's FixedUpdate.
    /// </summary>
    public float BaseTime => Time.fixedTime;

    void Awake()
    {
        if (!Instance)
        {
            Instance = this;
            return;
        }

        Destroy(gameObject);
        Debug.LogWarning("More than one SpriteOffset script attached");
    }
    
    void FixedUpdate()
    {
        SetSpeedMultiplier();
    }

    void SetSpeedMultiplier()
    {
        FamParamsManager famParamsManager = FamParamsManager.Instance;
        // Until the manager exists, both stored values stay at their default of 0.
        if (famParamsManager == null) return;
                        
        foreach (FamType currentFam in FamTypes.CONVEYOR_FAM_TYPES)
        {
            famParamsManager.TryGetParam(currentFam, FamParamName.TransportCountPerSec,
                out FamRuntimeParam runtimeParam);
            float currentMultiplier = runtimeParam.GetCurrentValue();
            // List entries other than the two conveyor types are read but not stored.
            if (currentFam == FamType.Conveyor)
            {
                _speedMultiplierConveyor = currentMultiplier;
            }
            if (currentFam == FamType.Conveyor2)
            {
                _speedMultiplierConveyor2 = currentMultiplier;
            }
        }
    }
    
    public float GetSpeedMultiplier(FamType conveyorType)
    {
        return conveyorType switch
        {
            FamType.Conveyor => _speedMultiplierConveyor,
            FamType.Conveyor2 => _speedMultiplierConveyor2,
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
}
}
