/*
 * Runs installer pairing without a window and prints progress lines (phase=, code=, scope,
 * renewing, stopped, finished, timeout) to the given writer. It polls the controller's view every
 * 500 ms for up to ten minutes. It returns 0 when finished, 31 when pairing stops, 32 on timeout
 * and 14 off Windows.
 */
using System;
using System.IO;
using System.Threading;
namespace Selnevan.Bridge
{
    /// <summary>
    /// Whole seconds: UtcNow ticks minus a fixed offset, divided by 10,000,000 ticks per second.
    /// </summary>
    internal static class HeadlessPair { private static long Epoch() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000000L; }
        internal static int Run(TextWriter output) { if (!WindowsAcl.IsWindows) return 14;
            using (var controller = InstallerPairingController.Windows()) { controller.Begin(Epoch());
                // Phase -1 matches no enum value, so the first view's phase is always printed.
                var lastPhase = (InstallerPairingPhase)(-1); bool connected=false, renewed=false; string lastCode=null;
                DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                while (DateTime.UtcNow < deadline) { var view=controller.View;
                    if (view.Phase!=lastPhase) { output.WriteLine("phase="+view.Phase); output.Flush(); lastPhase=view.Phase; }
                    if (view.Phase==InstallerPairingPhase.Pending && !string.IsNullOrEmpty(view.MatchingCode) && view.MatchingCode!=lastCode) { lastCode=view.MatchingCode; output.WriteLine("code="+view.MatchingCode); output.Flush(); }
                    // Connect is called once per run; continue skips the sleep so the next view is
                    // read at once.
                    if (view.Phase==InstallerPairingPhase.Bound && !connected) { output.WriteLine("scope business="+view.Business+" branch="+view.Branch+" terminal="+view.Terminal); output.Flush(); connected=true; controller.Connect(view,true,Epoch()); continue; }
                    if (view.Phase==InstallerPairingPhase.Completed && controller.Finished) { output.WriteLine("finished"); return 0; }
                    if (view.Phase==InstallerPairingPhase.Completed && !controller.Busy && controller.NeedsFinishRetry(Epoch())) { controller.RetryFinish(Epoch()); continue; }
                    // A stopping phase is renewed at most once, and only when Renewable allows it;
                    // a second stop returns 31.
                    if (view.Phase==InstallerPairingPhase.Hold || view.Phase==InstallerPairingPhase.Expired || view.Phase==InstallerPairingPhase.Cancelled) { if (!renewed && InstallerPairingController.Renewable(view.Phase)) { renewed=true; output.WriteLine("renewing code="+view.Code); output.Flush(); controller.Renew(Epoch()); continue; } output.WriteLine("stopped code="+view.Code); return 31; }
                    if (controller.NeedsPoll(Epoch())) controller.Poll(Epoch());
                    else if (view.Phase==InstallerPairingPhase.Ready || view.Phase==InstallerPairingPhase.Bound) controller.Begin(Epoch());
                    System.Threading.Thread.Sleep(500); }
                output.WriteLine("timeout"); return 32; } } }
}
