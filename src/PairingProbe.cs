using System;
using System.IO;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// The --pairing-probe switch: verifies the setup's local initialize carrier, then asks the
    /// helper over the authenticated pairing pipe to check the carrier and the installation
    /// without opening the live journal or touching the network. Prints one verdict line and
    /// writes it as event 211.
    /// </summary>
    internal static class PairingProbe
    {
        /// <summary>
        /// Exit codes: 14 not Windows, 0 the helper answered PROBE_OK, 40 not configured (no
        /// carrier, or the carrier or the helper refused it), 41 the helper could not be reached,
        /// held the probe or gave an answer other than PROBE_OK.
        /// </summary>
        internal static int Run(TextWriter output)
        {
            if (!WindowsAcl.IsWindows) return 14;
            byte[] wire;
            try { wire = SetupCarrier.Wire(); }
            catch (Exception) { return Verdict(output, new InstallerPairingNotConfigured("LOCAL_INITIALIZE_CARRIER_INVALID")); }
            if (wire == null) return Verdict(output, new InstallerPairingNotConfigured("LOCAL_INITIALIZE_POLICY_REQUIRED"));
            LocalInitializeAuthority authority;
            try { authority = LocalInitializeAuthority.Production(); }
            catch (Exception) { return Verdict(output, new InstallerPairingNotConfigured("LOCAL_INITIALIZE_TRUST_UNCONFIGURED")); }
            return Run(output, wire, authority, WindowsAdmittedInstallerPairing.Pipe);
        }

        internal static int Run(TextWriter output, byte[] wire, LocalInitializeAuthority authority,
            Converter<LocalInitializeCarrier, IInstallerPairingChannel> connect)
        {
            LocalInitializeCarrier carrier;
            // The carrier is verified here first, so an unsigned carrier never reaches the helper.
            try { carrier = LocalInitializeCarrier.Verify(wire, authority); }
            catch (LocalInitializeRefused e) { return Verdict(output, new InstallerPairingNotConfigured(e.Reason)); }
            InstallerPairingView answer;
            try
            {
                IInstallerPairingChannel channel;
                try { channel = connect(carrier); }
                catch (PairingClientFailure) { throw; }
                catch (Exception e) { throw new PairingClientFailure("connect", "PAIRING_HELPER_UNAVAILABLE", PairingClientDiagnostic.Win32Of(e), PairingClientDiagnostic.Code(e), e); }
                try { answer = RemoteInstallerPairingSession.Probe(channel, wire, CancellationToken.None); }
                finally { RemoteInstallerPairingSession.TryClose(channel); }
            }
            catch (Exception e) { return Verdict(output, e); }
            if (answer.Phase != InstallerPairingPhase.Ready || answer.Code != "PROBE_OK")
                return Verdict(output, new PairingClientFailure("reply", "PAIRING_PROBE_ANSWER", 0,
                    "phase=" + answer.Phase, null));
            PairingClientDiagnostic.Write(4, PairingClientDiagnostic.ProbeResult,
                PairingClientDiagnostic.Record("pairing-probe", "probe", "PROBE_OK", 0, 0, string.Empty));
            output.WriteLine("probe=OK");
            return 0;
        }

        private static int Verdict(TextWriter output, Exception e)
        {
            string step, reason, detail, display; int win32;
            PairingClientDiagnostic.Classify(e, out step, out reason, out win32, out detail, out display);
            PairingClientDiagnostic.Write(2, PairingClientDiagnostic.ProbeResult,
                PairingClientDiagnostic.Record("pairing-probe", step, reason, win32, e.HResult, detail));
            bool refused = e is InstallerPairingNotConfigured;
            output.WriteLine((refused ? "probe=NOT_CONFIGURED" : "probe=FAILED") + " step="
                + PairingClientDiagnostic.Clean(step) + " reason=" + PairingClientDiagnostic.Clean(display));
            return refused ? 40 : 41;
        }
    }
}
