/*
 * Declares the kinds of UI operation (shortcut, pointer, navigation), their phases from start to
 * abort, and their results. It also declares the hook through which a generated object receives
 * its UIInputOwner.
 */
using Cysharp.Threading.Tasks;
using Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using R3;
using UI.Lease;

namespace UI.Interaction
{
    public interface IUIInputGeneratedOwner
    {
        void InitializeGenerationOwner(UIInputOwner owner);
    }

    public enum UIOperationKind
    {
        Shortcut,
        Pointer,
        Navigation
    }

    public enum UIOperationPhase
    {
        Started,
        Performed,
        Released,
        Aborted
    }

    public enum UIOperationResult
    {
        Executed,
        ConsumedRejected,
        NotApplicable
    }
}
