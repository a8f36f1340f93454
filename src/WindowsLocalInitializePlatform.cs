using System;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge
{
    // Real Windows platform for the local initialize slice: hardware key creation
    // under the initialize owner, and store open/create. Journal probe failures are
    // wrapped as opaque IOExceptions that keep the original as the inner exception.
    internal sealed class WindowsLocalInitializePlatform : ILocalInitializePlatform
    {
        public string Architecture
        {
            get { return Platform.Current().Architecture; }
        }

        public bool GenesisExists()
        {
            return Probe(WindowsJournalOs.LocalInitialize(), "GENESIS");
        }

        public IJournalOs GenesisJournal()
        {
            return WindowsJournalOs.LocalInitialize();
        }

        public IKeyOs Keys()
        {
            // A new CNG key handle is returned on every call.
            return new WindowsCng(true);
        }

        public bool EnrollmentStoreExists()
        {
            return WindowsEnrollmentStore.Exists(true);
        }

        public IProvisionableEnrollmentStore CreateEnrollmentStore()
        {
            return WindowsEnrollmentStore.ProvisionFresh();
        }

        public IEnrollmentStore OpenEnrollmentStore()
        {
            return new WindowsEnrollmentStore(true);
        }

        public bool InitialBindingExists()
        {
            return Probe(WindowsJournalOs.InitialBinding(), "BINDING");
        }

        // A journal probe failure is rewritten into a bounded tag naming the failed
        // step and its Win32/NT result. Only a registered token is emitted; anything
        // else falls back to the opaque probe tag so nothing from the underlying
        // exception can leak.
        internal static IOException ProbeFault(string store, string step, int nt, int win32,
            Exception e)
        {
            // The tag is built from the store name and the step name, upper-cased, with any
            // character outside A–Z and 0–9 turned into an underscore. Example: store BINDING and
            // step open-file give BINDING_PROBE_OPEN_FILE.
            var sb = new System.Text.StringBuilder(store + "_PROBE_");
            var name = (step ?? "none").ToUpperInvariant();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                // The tag stops growing once it reaches 48 characters, so a long step name cannot
                // lengthen it without bound.
                if (sb.Length >= 48) break;
                sb.Append((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ? c : '_');
            }
            var tag = sb.ToString();
            // An unregistered tag falls back to the fixed failed tag, so no arbitrary step text is
            // emitted.
            if (!DiagnosticCode.Is(tag)) tag = store + "_PROBE_FAILED";
            // A failure that already carries a registered diagnostic code keeps the tag and the
            // original as inner exception, with no OS status attached.
            if (e is InvalidOperationException && DiagnosticCode.Is(e.Message))
                return new IOException(tag, e);
            // A negative NT status is reported as the NT result; otherwise the Win32 code is used.
            return nt < 0 ? WindowsEnrollmentStore.Nt(tag, nt) : WindowsEnrollmentStore.Win32(tag, win32);
        }

        private static bool Probe(WindowsJournalOs os, string store)
        {
            // The probe step and status values are read from the journal object after the failure,
            // so they describe the step that threw.
            try { return os.Exists(); }
            catch (Exception e) { throw ProbeFault(store, os.ProbeStep, os.ProbeNt, os.ProbeWin32, e); }
        }

        public IJournalOs InitialBindingJournal()
        {
            return WindowsJournalOs.InitialBinding();
        }
    }
}
