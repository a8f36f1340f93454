/*
 * Holds one shared string constant naming the package set.
 */
namespace Selnevan.Bridge {
  internal static class InstalledFiles {
    internal const string PackageSet="BridgePackageSet.v1"; }
}
