/*
 * Adds two optional target capabilities: checking whether a held operation may continue, and
 * handling pointer wheel scrolling with a UIOperationResult.
 */
using Input;
using R3;
using Telemetry;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Interaction
{
    public interface IUIHeldOperationTarget
    {
        bool CanContinue(in UIOperationRequest request);
    }

    public interface IUIWheelOperation
    {
        UIOperationResult TryScroll(PointerEventData eventData);
    }
}
