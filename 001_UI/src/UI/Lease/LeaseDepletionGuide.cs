/*
 * Names why the lease window opened, the states of the conveyor depletion guide, and its advance
 * results, which are either None or TryOpen.
 */
using Utility.ZALRALIAApp;

namespace UI.Lease
{
    public enum LeaseWindowOpenReason
    {
        Manual,
        ConveyorDepletionGuide
    }

    public enum LeaseDepletionGuideState
    {
        Monitoring,
        WaitingForDelay,
        Opening,
        Completed,
        Cancelled
    }

    public enum LeaseDepletionGuideAdvanceResult
    {
        None,
        TryOpen
    }
}
