/*
 * Named states of the automatic update cycle, plus a two-value drained or not-drained outcome,
 * each with an explicit numeric value.
 */
namespace Selnevan.Bridge.Activation {
    internal enum AutomaticUpdateState {
        Unconfigured = 0,
        Idle = 1,
        Fetching = 2,
        WaitingForSafeWindow = 3,
        Complete = 4,
        RolledBack = 5,
        RetryLater = 6,
        Hold = 7,
        Closed = 8,
    }

    internal enum DrainState {
        Drained = 1,
        NotDrained = 2,
    }
}
