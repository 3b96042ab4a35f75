/*
 * Declares the encyclopedia's page IDs, scene contexts, shell states, open results and target
 * intents. It also declares the contracts through which a session host grants entry, a prefab
 * provider instantiates and releases the UI, and a UI instance is initialized, opened, handed back
 * input and shut down.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UI.OfficeUI;
using UnityEngine;

namespace UI.Encyclopedia
{
    public enum EncyclopediaPageID
    {
        Index,
        Pact,
        Item,
        Tax,
        Fam
    }

    public enum EncyclopediaSceneContext
    {
        None,
        Office,
        InGame
    }

    /// <summary>
    /// Unloaded is the zero value, so default(EncyclopediaShellState) is Unloaded.
    /// </summary>
    public enum EncyclopediaShellState
    {
        Unloaded,
        Loading,
        IndexVisible,
        PageLoading,
        PageVisible,
        Closing
    }

    /// <summary>
    /// OpenAsync returns one of these values, which separate success from an already open shell, a
    /// rejection, an unregistered page, a missing target, a cancellation or another failure.
    /// </summary>
    public enum EncyclopediaOpenResult
    {
        Succeeded,
        AlreadyOpen,
        Rejected,
        PageNotRegistered,
        TargetNotFound,
        Canceled,
        Failed
    }

    public enum EncyclopediaTargetIntent
    {
        None,
        ListFocus,
        DirectExpand
    }

    public enum EncyclopediaPactPageSubstate
    {
        List,
        Expand
    }

    public interface IEncyclopediaPrefabProvider
    {
        UniTask<EncyclopediaInstanceHandle> InstantiateAsync(Transform parent, CancellationToken cancellationToken);
        void Release(EncyclopediaInstanceHandle handle);
    }

    public interface IEncyclopediaSessionHost
    {
        EncyclopediaSceneContext Context { get; }
        bool RoutesCancelExternally { get; }
        bool TryEnter(IOfficeCancelSubActionTarget cancelTarget);
        void Exit(IOfficeCancelSubActionTarget cancelTarget);
    }

    public interface IEncyclopediaUIInstance
    {
        /// <summary>
        /// Initialize gives the instance its scene context and two callbacks: one that it can call
        /// to ask to be closed, and one that reports each change of shell state.
        /// </summary>
        void Initialize(
            EncyclopediaSceneContext context,
            System.Action requestClose,
            System.Action<EncyclopediaShellState> stateChanged);
        UniTask<EncyclopediaOpenResult> OpenAsync(
            EncyclopediaOpenRequest request,
            CancellationToken cancellationToken);
        bool TryHandleBack();
        void Shutdown();
    }
}
