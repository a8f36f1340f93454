/*
 * Keeps enrollment and startup evidence in protected single-record files, and signs local receipts
 * with a pinned key. InitialBindingHandoff writes a confirmed binding and consent revision once,
 * then reloads and compares the file on each query. PersistedStartupContext stores an encoded
 * StartupContext in the same custody style and caches the decoded result by content version. Both
 * capture a root identity and a file identity at open time, re-check them and their admission
 * guard around each storage step, and latch a held state on the first failure, after which their
 * checks fail. WindowsLocalReceiptSigner re-derives the key pin from the live public key before
 * signing and verifies each signature afterwards.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.ConstrainedExecution;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge.Updates;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge {
    /// <summary>
    /// Ties one confirmed enrollment binding to a protected file, either creating it once through
    /// CommitConfirmedBinding or reopening it when existing is true; any error latches held so
    /// later checks fail.
    /// </summary>
    internal sealed class InitialBindingHandoff : IInitialBindingHandoff, IDisposable {
        /// <summary>
        /// Upper bound in bytes for both the protected file and its unprotected contents.
        /// </summary>
        private const int Cap = 65536;
        private readonly IJournalOs os;
        private readonly InstallationBootstrapLease installation;
        private readonly EnrollmentCoordinator coordinator;
        private readonly EnrollmentContext context;
        private readonly IOperationGuard admission;
        private readonly string installId;
        private IStorageFile file;
        private string rootId;
        private string fileId;
        private string binding;
        /// <summary>
        /// Revision decoded by the last successful Load.
        /// </summary>
        private int consent;
        /// <summary>
        /// Exact protected bytes last written or verified; every later Load must read these same
        /// bytes.
        /// </summary>
        private byte[] retained;
        /// <summary>
        /// Set before any create, so this instance tries to create the file at most once.
        /// </summary>
        private bool attempted;
        private bool held;
        private bool closed;
        /// <summary>
        /// Fields are assigned before validation so the Dispose in the catch block sees them; any
        /// failure marks the instance held, closes what was opened and rethrows.
        /// </summary>
        internal InitialBindingHandoff(IJournalOs os, InstallationBootstrapLease installation, EnrollmentCoordinator coordinator, EnrollmentContext context, IOperationGuard admission, bool existing) {
            this.os = os; this.installation = installation; this.coordinator = coordinator; this.context = context; this.admission = admission;
            try {
                if (os == null || installation == null || coordinator == null || context == null || admission == null) {
                    throw new IOException("INITIAL_BINDING_INPUT");
                }
                EnrollmentContext.ValidateConfiguration(context.ConfigurationFingerprint);
                installId = installation.Facts.Installation;
                // Runs before any file is open, so only the admission, installation and enrollment
                // checks apply here.
                Require();
                if (existing) {
                    attempted = true;
                    os.Acquire(false, admission);
                    // Identities captured at open are compared by every later Require.
                    rootId = os.Identity;
                    file = os.Open(false, admission);
                    fileId = file.Identity;
                    Load();
                }
            } catch { held = true; Dispose(); throw; }
        }
        internal static InitialBindingHandoff Windows(InstallationBootstrapLease installation, EnrollmentCoordinator coordinator,
                EnrollmentContext context, IOperationGuard admission, bool existing) {
            return new InitialBindingHandoff(WindowsJournalOs.InitialBinding(), installation, coordinator, context, admission, existing);
        }
        /// <summary>
        /// Throws unless the instance is open and not held, admission passes, the installation id
        /// is the one captured at construction and the context still matches the coordinator; once
        /// a file is open it also revalidates root and file and rejects any identity change.
        /// </summary>
        private void Require() {
            if (closed || held || !admission.Check() || installation.Facts.Installation != installId
                    || context.Enrollment != coordinator.EnrollmentJson || context.Origin != coordinator.EnrollmentOrigin) {
                throw new IOException("INITIAL_BINDING_HOLD");
            }
            if (file != null) {
                os.Validate();
                file.Validate();
                if (os.Identity != rootId || file.Identity != fileId) throw new IOException("INITIAL_BINDING_CUSTODY");
            }
            UpdateStorage.Admit(admission);
        }
        /// <summary>
        /// A failed check becomes false and latches held, so after one false answer every later
        /// check fails too.
        /// </summary>
        public bool Current() { lock (this) { try { Require(); return true; } catch { held = true; return false; } } }
        /// <summary>
        /// Writes a 32-bit byte length, then strict UTF-8 without a byte-order mark; invalid
        /// surrogates throw.
        /// </summary>
        private static void Text(BinaryWriter w, string value) {
            byte[] b = new UTF8Encoding(false, true).GetBytes(value);
            w.Write(b.Length);
            w.Write(b);
        }
        /// <summary>
        /// Lengths below 1 or above cap are rejected, so every stored field must be non-empty; a
        /// short read or invalid UTF-8 also throws.
        /// </summary>
        private static string Text(BinaryReader r, int cap) {
            int n = r.ReadInt32();
            if (n < 1 || n > cap) throw new IOException("INITIAL_BINDING_TEXT");
            byte[] b = r.ReadBytes(n);
            if (b.Length != n) throw new IOException("INITIAL_BINDING_TRUNCATED");
            return new UTF8Encoding(false, true).GetString(b);
        }
        /// <summary>
        /// Field order must match what Load reads; the root and file identities bind the record to
        /// this exact file.
        /// </summary>
        private byte[] Encode(string value, int revision) {
            using (var m = new MemoryStream()) {
                using (var w = new BinaryWriter(m, Encoding.UTF8)) {
                    Text(w, "Selnevan.InitialBinding.1");
                    Text(w, rootId);
                    Text(w, fileId);
                    Text(w, installId);
                    Text(w, context.OperationId);
                    Text(w, context.Origin);
                    Text(w, context.Enrollment);
                    Text(w, context.ConfigurationFingerprint);
                    Text(w, value);
                    w.Write(revision);
                    w.Flush();
                    return m.ToArray();
                }
            }
        }
        /// <summary>
        /// Reads, decrypts and parses the whole file, checks every scope field against current
        /// values, then rereads it to confirm nothing changed meanwhile.
        /// </summary>
        private void Load() {
            Require();
            if (file.Length < 1L || file.Length > Cap) throw new IOException("INITIAL_BINDING_CAP");
            var bytes = new byte[(int)file.Length];
            UpdateStorage.ReadExact(file, 0L, bytes);
            // After the first verified load or write, any rewrite is rejected, even one that would
            // decrypt to the same values.
            if (retained != null && !AuthorityProtocol.Equal(retained, bytes)) throw new IOException("INITIAL_BINDING_CHANGED");
            byte[] plain = os.Unprotect(bytes);
            if (plain == null || plain.Length > Cap) throw new IOException("INITIAL_BINDING_PLAIN");
            using (var m = new MemoryStream(plain, false)) using (var r = new BinaryReader(m, Encoding.UTF8)) {
                // Each field has its own cap and must equal the current value; evaluation stops at
                // the first mismatch.
                if (Text(r, 64) != "Selnevan.InitialBinding.1"
                        || Text(r, 256) != rootId || Text(r, 256) != fileId || Text(r, 64) != installId
                        || Text(r, 36) != context.OperationId || Text(r, 2048) != context.Origin
                        || Text(r, 16384) != context.Enrollment || Text(r, 64) != context.ConfigurationFingerprint) {
                    throw new IOException("INITIAL_BINDING_SCOPE");
                }
                string value = Text(r, 16384);
                int revision = r.ReadInt32();
                DurableEnrollmentJournal.Canonical("E3_response_200", value);
                // The revision must be positive, the value must equal any expected binding, and no
                // bytes may follow the revision.
                if (revision < 1 || (context.ExpectedBinding != null && context.ExpectedBinding != value)
                        || m.Position != m.Length) throw new IOException("INITIAL_BINDING_VALUE");
                binding = value; consent = revision;
            }
            // A second read after parsing and revalidating custody catches a change made between
            // the two reads.
            byte[] copy = new byte[bytes.Length];
            UpdateStorage.ReadExact(file, 0L, copy);
            Require();
            if (file.Length != bytes.Length || !AuthorityProtocol.Equal(bytes, copy)) throw new IOException("INITIAL_BINDING_READBACK");
            retained = bytes;
        }
        /// <summary>
        /// Returns false without touching storage when no file is open; otherwise reloads from
        /// disk. A value mismatch returns false without latching held, but any exception latches
        /// it.
        /// </summary>
        public bool IsCommitted(string value, int revision) {
            lock (this) { try { Require(); if (file == null) return false; Load(); return binding == value && consent == revision; }
                catch { held = true; throw; } }
        }
        /// <summary>
        /// Passes only while the coordinator is in BoundObserved with this exact binding and
        /// revision, the revision is positive and any expected binding matches.
        /// </summary>
        private void Confirmed(string value, int revision, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            Require();
            if (coordinator.Phase != EnrollmentPhase.BoundObserved || coordinator.BindingJson != value
                    || coordinator.ConsentRevision != revision || revision < 1
                    || (context.ExpectedBinding != null && context.ExpectedBinding != value)) {
                throw new IOException("INITIAL_BINDING_NOT_CONFIRMED");
            }
            DurableEnrollmentJournal.Canonical("E3_response_200", value);
        }
        /// <summary>
        /// For an open file this only checks that the stored record already holds the same value
        /// and revision. Otherwise it makes a single create attempt on this instance and returns
        /// only after the written record reads back as requested.
        /// </summary>
        public void CommitConfirmedBinding(string value, int revision, CancellationToken cancel) {
            lock (this) { try {
                Confirmed(value, revision, cancel);
                if (file != null) { if (!IsCommitted(value, revision)) throw new IOException("INITIAL_BINDING_DIFFERENT"); return; }
                if (attempted) throw new IOException("INITIAL_BINDING_UNKNOWN");
                attempted = true;
                // This guard replaces the general admission for every storage call below; its
                // Check re-runs Confirmed, so a coordinator that stops confirming halts the write.
                IOperationGuard exact = new Guard(this, value, revision, cancel);
                os.Acquire(true, exact);
                rootId = os.Identity;
                file = os.Open(true, exact);
                fileId = file.Identity;
                Confirmed(value, revision, cancel);
                // A fresh file must be empty, and at least 1,114,112 bytes must be free.
                if (file.Length != 0L || os.FreeBytes < 1114112L) throw new IOException("INITIAL_BINDING_NOT_FRESH");
                byte[] protectedBytes = os.Protect(Encode(value, revision));
                if (protectedBytes == null || protectedBytes.Length < 1 || protectedBytes.Length > Cap) throw new IOException("INITIAL_BINDING_PROTECTED_CAP");
                UpdateStorage.Admit(exact);
                if (file.Write(0L, protectedBytes, 0, protectedBytes.Length, exact) != protectedBytes.Length) throw new IOException("INITIAL_BINDING_WRITE");
                file.Flush(exact);
                // Retaining the written bytes makes the next Load require the file to read back
                // identical to them.
                retained = protectedBytes;
                // Reload, reconfirm and compare, so success means the stored record decodes to the
                // requested binding and revision.
                Load();
                Confirmed(value, revision, cancel);
                if (binding != value || consent != revision) throw new IOException("INITIAL_BINDING_ACK");
            } catch { held = true; throw; } }
        }
        /// <summary>
        /// Runs once. It marks held, tries to close the file and then the root even when the first
        /// close fails, and throws only after both attempts.
        /// </summary>
        public void Dispose() { lock (this) {
            if (closed) return; closed = held = true;
            bool a = CloseOnly.Try(file); bool b = CloseOnly.Try(os); file = null;
            if (!a || !b) throw new IOException("INITIAL_BINDING_CLOSE");
        } }
        /// <summary>
        /// Adapts Confirmed to IOperationGuard; any exception, including cancellation, is reported
        /// as false.
        /// </summary>
        private sealed class Guard : IOperationGuard {
            private readonly InitialBindingHandoff owner; private readonly string binding; private readonly int consent; private readonly CancellationToken cancel;
            internal Guard(InitialBindingHandoff owner, string binding, int consent, CancellationToken cancel) { this.owner = owner; this.binding = binding; this.consent = consent; this.cancel = cancel; }
            public bool Check() { try { owner.Confirmed(binding, consent, cancel); return true; } catch { return false; } }
        }
    }
    /// <summary>
    /// Validated, immutable startup scope; every instance, whether built directly or through
    /// Decode, passes the constructor checks.
    /// </summary>
    internal sealed class StartupContext {
        internal readonly EnrollmentContext Enrollment;
        internal readonly string Binding, Mapping, Installation;
        internal readonly long Consent, Epoch;
        internal StartupContext(string installation, EnrollmentContext enrollment, string binding, string mapping, long consent, long epoch) {
            // Consent is held as a long but must lie between 1 and int.MaxValue; the mapping must
            // be 1 to 128 characters and the epoch positive.
            if (!EvidenceAnchor.Token(installation) || enrollment == null || enrollment.ExpectedBinding == null || !EvidenceAnchor.Token(binding)
                    || string.IsNullOrEmpty(mapping) || mapping.Length > 128 || consent < 1L || consent > int.MaxValue || epoch < 1L) {
                throw new IOException("STARTUP_CONTEXT_REQUIRED");
            }
            EnrollmentContext.ValidateConfiguration(enrollment.ConfigurationFingerprint);
            // The encoded bytes are discarded; strict UTF-8 throws on an unpaired surrogate, so
            // such a mapping is rejected.
            new UTF8Encoding(false, true).GetBytes(mapping);
            Installation = installation; Enrollment = enrollment; Binding = binding; Mapping = mapping; Consent = consent; Epoch = epoch;
        }
        /// <summary>
        /// Control and source grants must agree with this context on origin, enrollment, binding,
        /// consent and epoch, the source on mapping, and with each other on device and generation.
        /// </summary>
        internal void Require(InstallationBootstrapLease installation, ControlBindingGrant control, SourceGrant source) {
            if (installation == null || installation.Facts.Installation != Installation || control == null || source == null
                    || control.Key.Origin != Enrollment.Origin || control.Key.Enrollment != Enrollment.Enrollment || control.BindingJson != Enrollment.ExpectedBinding
                    || control.Binding != Binding || control.Consent != Consent || control.Epoch != Epoch
                    || source.Origin != control.Key.Origin || source.Device != control.Key.Device || source.Generation != control.Key.Generation
                    || source.Binding != Binding || source.Consent != Consent || source.Epoch != Epoch || source.Mapping != Mapping) {
                throw new IOException("STARTUP_CONTEXT_SCOPE");
            }
        }
        /// <summary>
        /// Consent and epoch are written as 64-bit values, after the text fields in the order
        /// Decode reads them.
        /// </summary>
        internal byte[] Encode() {
            using (var m = new MemoryStream()) using (var w = new BinaryWriter(m, new UTF8Encoding(false, true))) {
                Text(w, "Selnevan.StartupContext.1"); Text(w, Installation); Text(w, Enrollment.OperationId);
                Text(w, Enrollment.Origin); Text(w, Enrollment.Enrollment); Text(w, Enrollment.ExpectedBinding);
                Text(w, Enrollment.ConfigurationFingerprint); Text(w, Binding); Text(w, Mapping); w.Write(Consent); w.Write(Epoch); w.Flush(); return m.ToArray();
            }
        }
        private static void Text(BinaryWriter w, string s) { byte[] b = new UTF8Encoding(false, true).GetBytes(s); w.Write(b.Length); w.Write(b); }
        private static string Text(BinaryReader r, int cap) {
            int n = r.ReadInt32(); if (n < 1 || n > cap) throw new IOException("STARTUP_TEXT_CAP"); byte[] b = r.ReadBytes(n);
            if (b.Length != n) throw new IOException("STARTUP_TRUNCATED"); return new UTF8Encoding(false, true).GetString(b);
        }
        /// <summary>
        /// Input over 40,000 bytes is rejected before parsing. Arguments are evaluated left to
        /// right, so the reads follow Encode's order. Re-encoding must reproduce the input exactly,
        /// so each context has only one accepted byte form.
        /// </summary>
        internal static StartupContext Decode(byte[] b) {
            if (b == null || b.Length > 40000) throw new IOException("STARTUP_CONTEXT_CAP");
            using (var m = new MemoryStream(b, false)) using (var r = new BinaryReader(m, new UTF8Encoding(false, true))) {
                if (Text(r, 64) != "Selnevan.StartupContext.1") throw new IOException("STARTUP_DOMAIN");
                StartupContext c = new StartupContext(Text(r, 64),
                    new EnrollmentContext(Text(r, 36), Text(r, 2048), Text(r, 16384), Text(r, 16384), Text(r, 64)),
                    Text(r, 64), Text(r, 512), r.ReadInt64(), r.ReadInt64());
                if (m.Position != m.Length || !AuthorityProtocol.Equal(b, c.Encode())) throw new IOException("STARTUP_CANONICAL");
                return c;
            }
        }
    }
    /// <summary>
    /// Custody of one protected StartupContext record; Fresh creates and writes it, Open attaches
    /// to an existing one, and both end by verifying it through Read.
    /// </summary>
    internal sealed class PersistedStartupContext : IDisposable {
        private const int Cap = 65536;
        private readonly IJournalOs os;
        private readonly InstallationBootstrapLease installation;
        private readonly IOperationGuard guard;
        private IStorageFile file;
        private string rootId;
        private string fileId;
        private byte[] retained;
        /// <summary>
        /// Result of the last full verification; Read reuses the context while the file reports the
        /// same non-null version.
        /// </summary>
        private string verifiedVersion;
        private StartupContext verifiedContext;
        private bool held;
        private bool closed;
        private PersistedStartupContext(IJournalOs os, InstallationBootstrapLease installation, StartupContext context, IOperationGuard guard, bool fresh) {
            this.os = os; this.installation = installation; this.guard = guard;
            try {
                if (os == null || installation == null || guard == null) throw new IOException("STARTUP_INPUT");
                UpdateStorage.Admit(guard);
                os.Acquire(fresh, guard); rootId = os.Identity;
                file = os.Open(fresh, guard); fileId = file.Identity; Check();
                if (fresh) {
                    // A fresh record needs a context for this lease's installation, an empty file
                    // and at least 1,114,112 free bytes.
                    if (context == null || context.Installation != installation.Facts.Installation || file.Length != 0L || os.FreeBytes < 1114112L) throw new IOException("STARTUP_FRESH_REQUIRED");
                    byte[] plain = context.Encode();
                    byte[] record;
                    using (var stream = new MemoryStream())
                    using (var writer = new BinaryWriter(stream, Encoding.UTF8)) {
                        // BinaryWriter writes these strings with length prefixes; storing the root
                        // and file identities makes a record copied to another file fail the scope
                        // check in Read.
                        writer.Write("Selnevan.StartupCustody.1"); writer.Write(rootId); writer.Write(fileId);
                        writer.Write(plain.Length); writer.Write(plain); writer.Flush(); record = stream.ToArray();
                    }
                    byte[] protectedBytes = os.Protect(record);
                    if (protectedBytes == null || protectedBytes.Length < 1 || protectedBytes.Length > Cap) throw new IOException("STARTUP_PROTECT_CAP");
                    Check(); UpdateStorage.Admit(guard);
                    if (file.Write(0L, protectedBytes, 0, protectedBytes.Length, guard) != protectedBytes.Length) throw new IOException("STARTUP_WRITE");
                    // Later reads must match these exact bytes.
                    file.Flush(guard); Check(); retained = protectedBytes;
                }
                Read();
            } catch { held = true; Dispose(); throw; }
        }
        /// <summary>
        /// Compares the lease object by reference, not by installation id.
        /// </summary>
        internal bool UsesInstallation(InstallationBootstrapLease value) { return object.ReferenceEquals(installation, value); }
        internal static PersistedStartupContext Fresh(IJournalOs os, InstallationBootstrapLease installation, StartupContext context, IOperationGuard guard) { return new PersistedStartupContext(os, installation, context, guard, true); }
        internal static PersistedStartupContext Open(IJournalOs os, InstallationBootstrapLease installation, IOperationGuard guard) { return new PersistedStartupContext(os, installation, null, guard, false); }
        /// <summary>
        /// Admits the guard both before and after the lease and storage checks, so a guard that
        /// turns false while they run still stops the caller.
        /// </summary>
        private void Check() {
            if (closed || held) throw new IOException("STARTUP_HOLD");
            UpdateStorage.Admit(guard);
            if (!installation.Current()) throw new IOException("STARTUP_INSTALL_CUSTODY");
            os.Validate(); file.Validate();
            if (os.Identity != rootId || file.Identity != fileId) throw new IOException("STARTUP_STORAGE_CUSTODY");
            UpdateStorage.Admit(guard);
        }
        /// <summary>
        /// Null when the file reports no content version, which turns the cache off.
        /// </summary>
        private string Version() {
            IStorageContentVersion value = file as IStorageContentVersion; return value == null ? null : value.ContentVersion;
        }
        internal StartupContext Read() {
            lock (this) { try {
                Check();
                string version = Version();
                // Fast path: same non-null version as the last full verification, so the cached
                // context is returned after one more admission.
                if (version != null && version == verifiedVersion && verifiedContext != null) {
                    UpdateStorage.Admit(guard); return verifiedContext;
                }
                long length = file.Length;
                if (length < 1L || length > Cap) throw new IOException("STARTUP_SIZE");
                byte[] record = new byte[(int)length];
                UpdateStorage.ReadExact(file, 0L, record); Check();
                if (retained != null && !AuthorityProtocol.Equal(retained, record)) throw new IOException("STARTUP_CHANGED");
                byte[] plain = os.Unprotect(record);
                if (plain == null || plain.Length > Cap) throw new IOException("STARTUP_PLAIN_CAP");
                StartupContext context;
                using (var stream = new MemoryStream(plain, false)) using (var reader = new BinaryReader(stream, Encoding.UTF8)) {
                    // ReadString matches the length prefixes BinaryWriter.Write(string) produced.
                    if (reader.ReadString() != "Selnevan.StartupCustody.1"
                            || reader.ReadString() != rootId || reader.ReadString() != fileId) throw new IOException("STARTUP_STORAGE_SCOPE");
                    int count = reader.ReadInt32();
                    // Same 40,000-byte ceiling that Decode enforces.
                    if (count < 1 || count > 40000) throw new IOException("STARTUP_PAYLOAD_CAP");
                    context = StartupContext.Decode(reader.ReadBytes(count));
                    if (stream.Position != stream.Length) throw new IOException("STARTUP_TRAILING");
                }
                if (context.Installation != installation.Facts.Installation) throw new IOException("STARTUP_INSTALL_SCOPE");
                byte[] copy = new byte[record.Length];
                UpdateStorage.ReadExact(file, 0L, copy); Check();
                if (file.Length != record.Length || !AuthorityProtocol.Equal(record, copy)) throw new IOException("STARTUP_READBACK");
                // If the version moved during the read, the verified bytes may not belong to it,
                // so nothing is cached.
                if (Version() != version) throw new IOException("STARTUP_VERSION_CHANGED");
                retained = record; verifiedVersion = version; verifiedContext = context; return context;
            } catch { held = true; throw; } }
        }
        /// <summary>
        /// Same close-once rule as the binding handoff: both closes are attempted before any error
        /// is thrown.
        /// </summary>
        public void Dispose() { lock (this) {
            if (closed) return; closed = held = true;
            bool a = CloseOnly.Try(file); bool b = CloseOnly.Try(os); file = null;
            if (!a || !b) throw new IOException("STARTUP_CLOSE");
        } }
    }
    /// <summary>
    /// Signs receipt transcripts with an existing key whose public part must produce the pinned
    /// trust id.
    /// </summary>
    internal sealed class WindowsLocalReceiptSigner : ILocalReceiptSigner, IDisposable {
        private readonly IKeyOs os; private readonly string pin; private readonly IOperationGuard admission;
        /// <summary>
        /// Int flags for Interlocked: busy admits one Sign at a time, held latches after any Sign
        /// failure, closed is set by Dispose.
        /// </summary>
        private int busy; private int held; private int closed;
        internal WindowsLocalReceiptSigner(ProvisioningTrust trust, IOperationGuard admission) : this(new WindowsIssuerCng(), trust, admission) { }
        internal WindowsLocalReceiptSigner(IKeyOs os, ProvisioningTrust trust, IOperationGuard admission) {
            if (os == null || trust == null || trust.Id == string.Empty || admission == null) throw new IOException("ISSUER_PIN_REQUIRED");
            this.os = os; pin = trust.Id; this.admission = admission;
        }
        /// <summary>
        /// Flags are read atomically before and after both admissions, so a failure or Dispose that
        /// lands while the guards run is still seen.
        /// </summary>
        private void Check(IOperationGuard guard) {
            if (Interlocked.CompareExchange(ref held, 0, 0) != 0 || Interlocked.CompareExchange(ref closed, 0, 0) != 0) throw new IOException("ISSUER_SIGNER_HOLD");
            UpdateStorage.Admit(admission); UpdateStorage.Admit(guard);
            if (Interlocked.CompareExchange(ref held, 0, 0) != 0 || Interlocked.CompareExchange(ref closed, 0, 0) != 0) throw new IOException("ISSUER_SIGNER_HOLD");
        }
        /// <summary>
        /// Reading the key id also requires the signer to be usable and admitted.
        /// </summary>
        public string KeyId { get { Check(admission); return pin; } }
        public byte[] Sign(LocalReceiptPurpose purpose, IOperationGuard guard) {
            // A concurrent call fails at once with ISSUER_SIGNER_BUSY instead of waiting.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) throw new IOException("ISSUER_SIGNER_BUSY");
            try {
                Check(guard);
                if (purpose == null || purpose.IssuerId != pin) throw new IOException("ISSUER_PURPOSE_SCOPE");
                byte[] message = purpose.Transcript;
                if (message.Length < 1 || message.Length > 2048) throw new IOException("ISSUER_TRANSCRIPT_CAP");
                os.RequireIdentity(false); Check(guard);
                byte[] signature;
                using (IKeyHandle handle = os.OpenExisting()) {
                    Check(guard); handle.Validate(); byte[] bytes = handle.PublicBlob(); KeyPublic.Parse(bytes);
                    // The public blob is sliced at fixed offsets: a 3-byte exponent at 24 and a
                    // 256-byte modulus at 27, which is a 2048-bit key.
                    RSAParameters rsaParameters = new RSAParameters { Exponent = new byte[3], Modulus = new byte[256] };
                    Buffer.BlockCopy(bytes, 24, rsaParameters.Exponent, 0, 3);
                    Buffer.BlockCopy(bytes, 27, rsaParameters.Modulus, 0, 256);
                    // Recomputing the trust id from the live key catches a key that no longer
                    // matches the pin.
                    if (new ProvisioningTrust(rsaParameters).Id != pin) throw new IOException("ISSUER_KEY_SUBSTITUTION");
                    Check(guard);
                    byte[] digest; using (var sha = SHA256.Create()) { digest = sha.ComputeHash(message); }
                    signature = handle.SignSha256(digest); Check(guard);
                    // After signing, the handle must expose the same public blob, and the
                    // signature must be 256 bytes, the modulus length.
                    handle.Validate(); if (!KeyPublic.Equal(bytes, handle.PublicBlob()) || signature == null || signature.Length != 256) throw new IOException("ISSUER_SIGNATURE_SHAPE");
                    // Verifies against the extracted public key; VerifyData hashes the message
                    // itself, so this confirms the handle signed the SHA-256 digest above.
                    // PersistKeyInCsp is false so the imported key is not kept in a key container.
                    using (var provider = new RSACryptoServiceProvider()) {
                        provider.PersistKeyInCsp = false; provider.ImportParameters(rsaParameters);
                        if (!provider.VerifyData(message, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new IOException("ISSUER_SIGNATURE_INVALID");
                    }
                    Check(guard);
                }
                Check(guard); return signature;
            } catch { Interlocked.Exchange(ref held, 1); throw; } finally { Interlocked.Exchange(ref busy, 0); }
        }
        /// <summary>
        /// Only marks closed; later Check calls then throw.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref closed, 1); }
    }
}
