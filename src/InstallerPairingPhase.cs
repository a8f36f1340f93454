/*
 * Pairing phases; HeadlessPair uses a cast of -1 as a no-phase sentinel.
 */
namespace Selnevan.Bridge {
  internal enum InstallerPairingPhase {
    NotConfigured,
    Ready,
    Pending,
    Approved,
    Bound,
    Committing,
    Completed,
    Expired,
    Cancelled,
    Hold }
}
