/*
 * Windows service host for the bridge stage helper. Main checks the platform, the arguments and
 * the peer identity before running the service. OnStart either runs the one-shot local-pairing
 * forget or composes and starts a runtime: pairing while no initial binding exists, otherwise the
 * bound runtime. When the update policy is on, the bound runtime wraps an update activation. That
 * activation is kept in a static field, swapped atomically on recomposition and released in OnStop
 * after a drain of up to 35 seconds.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    internal sealed class StageService : ServiceBase {
        /// <summary>
        /// Either injected by the runtime-taking constructor or composed lazily in OnStart when
        /// composeOnStart is set.
        /// </summary>
        private HelperServiceRuntime runtime;
        /// <summary>
        /// True for the parameterless and injection-seam constructors; the runtime-taking
        /// constructor leaves it false, so OnStart uses the supplied runtime as is.
        /// </summary>
        private readonly bool composeOnStart;
        /// <summary>
        /// Set by Forget so that OnStop skips the drain and the exit-code handling.
        /// </summary>
        private bool forgetting;
        private readonly IHelperServiceState selfState;
        private readonly HelperStop selfStop;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        internal StageService() { composeOnStart = true; Init(); }

        internal StageService(HelperServiceRuntime runtime) {
            if (runtime == null) throw new ArgumentNullException();
            this.runtime = runtime;
            Init();
        }

        // Injection seam for the one-shot self-stop used by Forget.
        internal StageService(IHelperServiceState state, HelperStop stop) {
            composeOnStart = true;
            // Both stay null in the other constructors, and Forget then falls back to the Windows
            // service state and this service's own Stop.
            selfState = state;
            selfStop = stop;
            Init();
        }

        internal static HelperServiceRuntime Default() {
            bool committed = true;
            // The error code stays in place unless Exists returns, so a throwing probe is logged
            // with it.
            string detail = "INITIAL_BINDING_PROBE_ERROR";
            WindowsJournalOs probe = null;
            Exception probeError = null;
            try {
                probe = WindowsJournalOs.InitialBinding();
                committed = probe.Exists();
                detail = committed ? "INITIAL_BINDING_PRESENT" : "INITIAL_BINDING_ABSENT";
            } catch (Exception error) {
                // UNKNOWN parent state is never Absent:
                // fail toward bound enrollment, never toward re-pairing.
                committed = true;
                probeError = error;
            }
            // The chosen mode is logged before composition, so a failed composition still records
            // which mode was attempted.
            HelperDiagnostic.Mode(committed, detail, probe, probeError);
            try {
                return committed ? BoundRuntime() : HelperServiceRuntime.Pairing(
                    new WindowsPairingServeLoop(LocalInitializePairingHost.Production()),
                    CommittedProbe, SwitchToBound);
            } catch (Exception error) {
                // The failure is tagged by the chosen mode and rethrown, which makes OnStart fail.
                HelperDiagnostic.Failure(committed ? "staging-compose" : "pairing-compose", 0, error);
                throw;
            }
        }

        // Without the update policy this helper serves reporting only.
        internal static HelperServiceRuntime BoundRuntime() {
            if (!UpdatePolicy.Enabled) {
                return HelperServiceRuntime.Staging(AdmissionFactory.Production());   // reporting-only
            }
            try {
                UpdateAttemptFactory.OnRefused((site, e) => HelperDiagnostic.Update("UPDATE_ATTEMPT_REFUSED", e));
                AutomaticUpdate.OnTrace((site, text) => {
                    // A trace is notable only when its text begins with "Complete" or
                    // "RolledBack"; null text is never notable.
                    bool notable = text != null && (text.StartsWith("Complete", StringComparison.Ordinal)
                                                    || text.StartsWith("RolledBack", StringComparison.Ordinal));
                    HelperDiagnostic.Update("UPDATE_ATTEMPT_TRACE", notable, site + ": " + text);
                });
                // Laps are cumulative, and the deltas are logged later; for example, marks at 12,
                // 30 and 31 ms with an end at 80 ms log cfg=12 trust=18 images=1 activation=49.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                UpdateChannelConfig active = UpdatePins.Config();
                long tConfig = sw.ElapsedMilliseconds;
                ReleaseAuthority release = UpdatePins.Release();
                ProvisioningTrust issuer = UpdatePins.IssuerTrust();
                long tTrust = sw.ElapsedMilliseconds;
                Image current = UpdatePins.InstalledWorkerImage();
                Image good = UpdatePins.InstalledWorkerImage();
                long tImages = sw.ElapsedMilliseconds;
                UpdateActivationRuntime created = UpdateActivationComposition.Activation(
                    active, release, issuer, current, good,
                    UpdatePins.FeedRoot, UpdatePins.Clock, UpdatePins.ConsentGate());
                // Publishes the new activation and takes back any earlier one in a single step;
                // the earlier one is disposed with errors swallowed so that its close cannot undo
                // the new selection.
                UpdateActivationRuntime previous = Interlocked.Exchange(ref activation, created);
                if (previous != null) { try { previous.Dispose(); } catch { } }
                HelperDiagnostic.Update("ACTIVATION_RUNTIME_SELECTED", true,
                    "cfg=" + tConfig + " trust=" + (tTrust - tConfig) + " images=" + (tImages - tTrust)
                    + " activation=" + (sw.ElapsedMilliseconds - tImages)
                    + " | " + Selnevan.Bridge.Updates.UpdateDiag.Snapshot());
                return created.Runtime;
            } catch (Exception error) {
                // Composition errors are logged and fall back to the reporting-only runtime
                // instead of propagating.
                HelperDiagnostic.Update("ACTIVATION_COMPOSE_FAILED", error);
                return HelperServiceRuntime.Staging(AdmissionFactory.Production());   // reporting-only
            }
        }

        /// <summary>
        /// Shared by every BoundRuntime call and by OnStop, and accessed only through
        /// Interlocked.Exchange.
        /// </summary>
        private static UpdateActivationRuntime activation;

        /// <summary>
        /// Commit check for the pairing runtime; unlike Default, a probe error counts as not
        /// committed here, so pairing continues.
        /// </summary>
        private static bool CommittedProbe() {
            WindowsJournalOs probe = null;
            try {
                probe = WindowsJournalOs.InitialBinding();
                return probe.Exists();
            } catch (Exception error) {
                HelperDiagnostic.Failure("switch-probe", 0, error);
                return false;
            }
        }

        /// <summary>
        /// Switch callback for the pairing runtime; it logs the switch and provisions the anchor
        /// before composing the bound runtime, then logs and rethrows any composition failure.
        /// </summary>
        private static HelperServiceRuntime SwitchToBound() {
            HelperDiagnostic.Mode(true, "INITIAL_BINDING_COMMITTED_SWITCH", null, null);
            // Bound from here on: provision the local anchor from the binding
            // that just committed (inert while policy is off, best-effort).
            UpdateAnchorProvisioning.AfterPairing(UpdatePins.Clock);
            try {
                return BoundRuntime();
            } catch (Exception error) {
                HelperDiagnostic.Failure("staging-compose", 0, error);
                throw;
            }
        }

        /// <summary>
        /// Shared by all constructors; AutoLog false keeps ServiceBase from writing its own event
        /// log entries for start and stop.
        /// </summary>
        private void Init() {
            ServiceName = "SelnevanBridgeStage";
            CanStop = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args) {
            // This single argument runs the forget flow instead of a runtime; the identity check
            // then happens inside Forget.
            if (args.Length == 1 && args[0] == "SelnevanBridge.ForgetLocalPairing.v1") {
                Forget();
                return;
            }
            // Any other argument, or a peer that is not the helper, refuses the start.
            if (args.Length != 0 || !StageIdentity.Helper(WindowsStagePipe.CurrentPeer())) {
                throw new InvalidOperationException("STAGE_IDENTITY_REQUIRED");
            }
            if (runtime == null && composeOnStart) runtime = Default();
            try {
                runtime.Start();
            } catch {
                runtime.Stop(35000);
                throw;
            }
        }

        /// <summary>
        /// Always sets an exit code: identity refusal, the forget result, or Failed with the
        /// exception type, such as "FORGET_FAILED:IOException", before handing off to
        /// HelperOneShot.Begin.
        /// </summary>
        private void Forget() {
            forgetting = true;
            int code;
            string detail;
            try {
                if (!StageIdentity.Helper(WindowsStagePipe.CurrentPeer())) {
                    code = HelperForget.IdentityRefused;
                    detail = "FORGET_IDENTITY_REFUSED";
                } else {
                    code = LocalPairingForget.Run(new WindowsLocalPairingForgetOs(), out detail);
                }
            } catch (Exception error) {
                code = HelperForget.Failed;
                detail = "FORGET_FAILED:" + error.GetType().Name;
            }
            ExitCode = code;
            HelperDiagnostic.Forget(code, detail);
            HelperOneShot.Begin(
                selfState ?? new WindowsHelperServiceState(),
                selfStop ?? new HelperStop(Stop));
        }

        protected override void OnStop() {
            if (forgetting || runtime == null) return;
            // Asks the service control manager for the full 35 seconds before blocking on Stop
            // with the same limit.
            RequestAdditionalTime(35000);
            bool drained = runtime.Stop(35000);
            // An undrained runtime with work still in flight fails the stop by throwing, which
            // also leaves the activation below unreleased.
            if (!drained && runtime.InFlight) {
                HelperDiagnostic.Stopped("HELPER_DRAIN_IN_FLIGHT");
                throw new InvalidOperationException("HELPER_DRAIN_UNCONFIRMED");
            }
            // An idle but undrained runtime reports DrainUnconfirmed; a drained runtime that
            // faulted reports RuntimeFaulted.
            if (!drained) {
                ExitCode = HelperForget.DrainUnconfirmed;
                HelperDiagnostic.Stopped("HELPER_DRAIN_UNCONFIRMED");
            } else if (runtime.Faulted) {
                ExitCode = HelperForget.RuntimeFaulted;
                HelperDiagnostic.Stopped("HELPER_RUNTIME_FAULTED");
            }
            // Release the live activation so its journal/operation-file
            // handles do not outlive the service.
            UpdateActivationRuntime captured = Interlocked.Exchange(ref activation, null);
            if (captured != null) {
                try {
                    captured.Dispose();
                } catch (Exception error) {
                    HelperDiagnostic.Failure("activation-close", 0, error);
                }
            }
        }

        private static int Main(string[] args) {
            // Registered first so that every later unhandled exception is logged.
            AppDomain.CurrentDomain.UnhandledException += HelperDiagnostic.Unhandled;
            // Exit codes: 2 for a non-Windows platform or any argument, 4 when the DLL search path
            // cannot be set, 3 for a wrong peer identity.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || args.Length != 0) {
                return 2;
            }
            // 0x800 is LOAD_LIBRARY_SEARCH_SYSTEM32, which limits the default DLL search to
            // System32.
            if (!SetDefaultDllDirectories(0x800u)) return 4;
            if (!StageIdentity.Helper(WindowsStagePipe.CurrentPeer())) {
                return 3;
            }
            ServiceIsolation.Harden(true);
            // Blocks until the service stops; only then does Main return 0.
            ServiceBase.Run(new StageService());
            return 0;
        }
    }
}
