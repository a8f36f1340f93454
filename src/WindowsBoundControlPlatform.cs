/*
 * Supplies the Windows side of the bound control worker: a clock in whole seconds, a check for an
 * initial binding marker, and opening of the enrollment store. InitialBinding first probes a name
 * that is expected to be absent, as a control, and then probes the real marker. Classify turns the
 * two Win32 results into Present, Absent or Unknown. Open maps store-open IOException results to
 * short codes and hands a store that did open to BoundEnrollment.Open. BoundJournalContext reads
 * and checks the store's protected first frame to rebuild the EnrollmentContext.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge
{
    internal sealed class WindowsBoundControlPlatform : IBoundControlPlatform
    {
        private const int Found = 0;
        private const int NotFound = 2;
        private const int PathNotFound = 3;
        private const int Denied = 5;
        /// <summary>
        /// These HResult values are compared with IOException.HResult in Open.
        /// </summary>
        internal const int SharingViolation = -805306301;
        internal const int NameNotFound = -805306316;
        internal const int PathNotFoundNt = -805306310;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string path);

        public long UtcSeconds
        {
            // Ticks are 100 ns units; after the fixed offset is subtracted, division by
            // TicksPerSecond truncates to whole seconds.
            get { return (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerSecond; }
        }

        public BindingPresence InitialBinding(out string detail)
        {
            detail = string.Empty;
            if (!WindowsAcl.IsWindows)
            {
                detail = "NOT_WINDOWS";
                return BindingPresence.Unknown;
            }
            string programFiles;
            try
            {
                // On a 64-bit OS this picks ProgramFilesX86, otherwise ProgramFiles. The path must
                // be non-empty and accepted by WindowsEnrollmentStore.LocalPath, or the result is
                // Unknown with detail FOLDER.
                programFiles = Environment.GetFolderPath(
                    Environment.Is64BitOperatingSystem
                        ? Environment.SpecialFolder.ProgramFilesX86
                        : Environment.SpecialFolder.ProgramFiles);
            }
            catch (Exception) { detail = "FOLDER"; return BindingPresence.Unknown; }
            if (string.IsNullOrEmpty(programFiles) || !WindowsEnrollmentStore.LocalPath(programFiles))
            {
                detail = "FOLDER"; return BindingPresence.Unknown;
            }
            // The control name should not exist. If its probe reports anything but not-found, the
            // target's result cannot be relied on, and Classify returns Unknown.
            int control = Probe(Path.Combine(programFiles, "SelnevanBridgeInitialBinding.absent-probe"));
            int target = Probe(Path.Combine(programFiles, "SelnevanBridgeInitialBinding"));
            return Classify(control, target, out detail);
        }

        /// <summary>
        /// GetFileAttributesW returns uint.MaxValue on failure, and the Win32 error is then
        /// returned. An existing path with bit 0x10 set maps to Found. An existing path without
        /// that bit maps to -1, which Classify treats as Unknown.
        /// </summary>
        private static int Probe(string path)
        {
            uint attrs = GetFileAttributesW(path);
            if (attrs != uint.MaxValue) { return (attrs & 0x10) != 0 ? Found : -1; }
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Example: control=2 and target=5 give Present with detail control=2+target=5. Control=2
        /// and target=3 give Absent. Control=5 gives Unknown, whatever the target is.
        /// </summary>
        internal static BindingPresence Classify(int control, int target, out string detail)
        {
            detail = "control=" + control + "+target=" + target;
            if (control != NotFound && control != PathNotFound) { return BindingPresence.Unknown; }
            if (target == Found || target == Denied) { return BindingPresence.Present; }
            if (target == NotFound || target == PathNotFound) { return BindingPresence.Absent; }
            return BindingPresence.Unknown;
        }

        /// <summary>
        /// Only IOException is caught here, and other exceptions reach the caller. SharingViolation
        /// gives the busy code and the two not-found HResults give the absent code. Any other
        /// IOException gives OPEN_FAILED with the token and the HResult as eight hex digits.
        /// </summary>
        public IBoundEnrollment Open(out string code)
        {
            code = string.Empty;
            WindowsEnrollmentStore store = null;
            try { store = new WindowsEnrollmentStore(); }
            catch (IOException ex)
            {
                if (ex.HResult == SharingViolation)
                {
                    code = "ENROLLMENT_STORE_BUSY";
                    return null;
                }
                if (ex.HResult == NameNotFound || ex.HResult == PathNotFoundNt)
                {
                    code = "ENROLLMENT_STORE_ABSENT";
                    return null;
                }
                code = "OPEN_FAILED:" + DiagnosticCode.Token(ex)
                    + ":H" + ex.HResult.ToString("X8");
                return null;
            }
            // BoundEnrollment.Open takes over the store and disposes it if opening fails.
            return BoundEnrollment.Open(store, new WindowsCng(), new HttpsBoundary(), new Freshness(), out code);
        }
    }

    /// <summary>
    /// Parses the store's first frame: a length-prefixed protected blob that, once unprotected,
    /// holds length-prefixed UTF-8 strings and fixed integers in a set order. Any mismatch throws
    /// IOException with a BOUND_CONTEXT code, which BoundEnrollment.Open reports as OPEN_FAILED.
    /// </summary>
    internal static class BoundJournalContext
    {
        /// <summary>
        /// Reads an Int32 byte count of at most cap, then exactly that many bytes. The cap counts
        /// bytes, not characters, and the decoder throws on invalid UTF-8 instead of substituting.
        /// </summary>
        private static string Text(BinaryReader r, int cap)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > cap) { throw new IOException("BOUND_CONTEXT_TEXT"); }
            byte[] b = r.ReadBytes(n);
            if (b.Length != n) { throw new IOException("BOUND_CONTEXT_TRUNCATED"); }
            return new UTF8Encoding(false, true).GetString(b);
        }

        internal static EnrollmentContext Read(IEnrollmentStore store)
        {
            long length = store.Length(false);
            // At least 8 bytes must exist, and only the first MaxFrame bytes are read.
            if (length < 8 || length > DurableEnrollmentJournal.MaxBytes) { throw new IOException("BOUND_CONTEXT_EMPTY"); }
            byte[] sealedBytes = store.Read(false, 0,
                (int)Math.Min(length, DurableEnrollmentJournal.MaxFrame));
            if (sealedBytes == null || sealedBytes.Length < 4)
            {
                throw new IOException("BOUND_CONTEXT_READ");
            }
            // The frame begins with an Int32 payload length in machine byte order. It must be
            // positive and fit within both MaxFrame and the bytes actually read.
            int n = BitConverter.ToInt32(sealedBytes, 0);
            if (n < 1 || n > DurableEnrollmentJournal.MaxFrame - 4 || n > sealedBytes.Length - 4)
            {
                throw new IOException("BOUND_CONTEXT_FRAME");
            }
            byte[] protectedBytes = new byte[n];
            Buffer.BlockCopy(sealedBytes, 4, protectedBytes, 0, n);
            byte[] plain = store.Unprotect(protectedBytes);
            if (plain == null) { throw new IOException("BOUND_CONTEXT_PROTECTION"); }
            using (MemoryStream memory = new MemoryStream(plain, false))
            using (BinaryReader r = new BinaryReader(memory, Encoding.UTF8))
            {
                string magic = Text(r, 64);
                bool hasConfiguration = magic == "Selnevan.Enrollment.2";
                if (!hasConfiguration && magic != "Selnevan.Enrollment.1")
                {
                    throw new IOException("BOUND_CONTEXT_VERSION");
                }
                // The second field must equal the store's own Identity, so a context written under
                // another identity is rejected.
                if (Text(r, 2048) != store.Identity)
                {
                    throw new IOException("BOUND_CONTEXT_STORE");
                }
                string operationId = Text(r, 36);
                string origin = Text(r, 2048);
                // Only version 2 records hold a configuration fingerprint. For version 1 the value
                // stays null.
                string configurationFingerprint = hasConfiguration ? Text(r, 64) : null;
                // These three strings, and later the two Int64 and two Int32 values, are read only
                // to step past them.
                Text(r, 64);
                Text(r, 64);
                Text(r, 1024);
                // The next 32 bytes must all be zero and be followed by an Int64 of 0 and an Int32
                // of 1; anything else fails with BOUND_CONTEXT_FIRST.
                byte[] previousHash = r.ReadBytes(32);
                if (previousHash.Length != 32) { throw new IOException("BOUND_CONTEXT_TRUNCATED"); }
                foreach (byte j in previousHash)
                {
                    if (j != 0) { throw new IOException("BOUND_CONTEXT_FIRST"); }
                }
                if (r.ReadInt64() != 0 || r.ReadInt32() != 1)
                {
                    throw new IOException("BOUND_CONTEXT_FIRST");
                }
                r.ReadInt64();
                r.ReadInt64();
                r.ReadInt32();
                r.ReadInt32();
                string enrollment = Text(r, 16384);
                // Building a Policy checks the origin, and a FormatException becomes
                // BOUND_CONTEXT_ORIGIN.
                try { new Policy(origin); }
                catch (FormatException) { throw new IOException("BOUND_CONTEXT_ORIGIN"); }
                return new EnrollmentContext(operationId, origin, enrollment, null, configurationFingerprint);
            }
        }
    }
}
