/*
 * Declares the vocabulary for common UI overlays: the origin an overlay opens from, the content it
 * shows, and the center message categories and display events. It also declares the interfaces
 * that hosts and handlers implement to enter, exit, close, cancel, abort for terminal transitions
 * and override game menu input.
 */
namespace UI
{
    public enum CommonUIOverlayOrigin
    {
        Common,
        Pact,
        Result
    }

    public enum CommonUIOverlayContent
    {
        /// <summary>
        /// None is the zero value, so an unset content field means that no overlay content is
        /// shown.
        /// </summary>
        None,
        GameMenu,
        Encyclopedia,
        Stats
    }

    public enum CenterMessageCategory
    {
        Portal,
        TaxSoon,
        TaxExecuted,
        TutorialComplete
    }

    public enum CenterMessageDisplayEventType
    {
        ReadableHalfway,
        Canceled
    }

    public interface ICancelSubActionHandler
    {
        bool HasCancelableTarget { get; }
        bool TryHandleCancelSubAction();
    }

    public interface ICommonUIOverlayCloseRequestHandler
    {
        void RequestClose(CommonUIOverlayContent content);
    }

    public interface ICommonUIOverlaySessionHost
    {
        /// <summary>
        /// The bool result reports whether the session was entered, and the caller passes both the
        /// origin and whether entry is allowed during game end.
        /// </summary>
        bool TryEnter(CommonUIOverlayOrigin origin, bool allowDuringGameEnd);
        void Exit(bool restoreGameplayInput);
        void Shutdown();
    }

    public interface ICommonUIOverlayTerminalHandler
    {
        void AbortCommonUIOverlayForTerminalTransition();
    }

    public interface IGameMenuInputOverrideOwner
    {
        void BeginGameMenuInputOverride();
        void EndGameMenuInputOverride(bool restoreInput);
    }

    public enum CommonUINavigationScope
    {
        Full,
        GameMenuOnly
    }

    public enum FactoryReviewOrigin
    {
        Pact,
        Result
    }

    public enum InGameWindowPresentationContext
    {
        Gameplay,
        ResultOverlay
    }

    public enum OfficeEntryMessageResult
    {
        Confirmed,
        Aborted
    }
}
