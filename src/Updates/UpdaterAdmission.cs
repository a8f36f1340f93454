/*
 * Admits one update attempt by tying it to leased local evidence: a signed receipt that the
 * provisioning trust verifies, an anchor that must match that receipt, and installed and
 * known-good app files whose identity, length and SHA-256 hash must match it. AdmissionFactory
 * opens at most one attempt per instance. It builds an AdmittedAuthority, claims the lease,
 * creates storage seeded from the admitted receipt, and wraps both in an AdmissionAttempt whose
 * Engine stages a package. Each Read re-derives authority from the lease and poisons the admission
 * on any change or failure, so every later read returns null. UpdateDiag gathers timing counters
 * across threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace Selnevan.Bridge.Updates
{
    /// <summary>
    /// Holds the receipt, transcript and app evidence handles fixed at admission, and Read compares
    /// the lease's present state against them. Once poison or closed is set, Read returns null for
    /// the rest of the object's life.
    /// </summary>
    internal sealed class AdmittedAuthority : IAuthority, IDisposable
    {
        private EvidenceLease lease;
        private readonly ProvisioningTrust trust;
        private readonly LocalReceipt admitted;
        private readonly byte[] transcript;
        private readonly IReadOnlyAppEvidence current;
        private readonly IReadOnlyAppEvidence good;
        /// <summary>
        /// Lease time from the last successful Read. Read refuses any earlier time, so time cannot
        /// move backwards across reads. It starts at zero and is copied into Seed's LastTime.
        /// </summary>
        private long watermark;
        private bool poison;
        private bool closed;
        private bool closeFailed;
        /// <summary>
        /// Optional extra condition attached once by Constrain. Read checks it both at the start
        /// and just before it succeeds.
        /// </summary>
        private Func<bool> servicePermit;
        /// <summary>
        /// Measures the age of the admission. Read fails once 300000 ms have passed since
        /// construction.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        internal AdmittedAuthority(EvidenceLease l, ProvisioningTrust t)
        {
            lease = l;
            trust = t;
            // The anchor is captured before the receipt is read and then compared with the
            // receipt's own anchor, so a receipt not issued for the present anchor is refused.
            EvidenceAnchor a = CaptureAnchor();
            LocalReceipt r = lease.ReadReceipt();
            if (r == null) throw new IOException("missing signed receipt");
            admitted = r.Copy();
            if (!trust.Verify(admitted) || !a.Same(admitted.Anchor)) throw new IOException("provenance/current anchor");
            transcript = admitted.Transcript();
            current = lease.Current; good = lease.Good;
            if (current == null || good == null) throw new IOException("missing app custody");
            // Both app files are fully hashed only here. Later Reads recheck identity and length
            // through Custody, not contents.
            VerifyBytes(current, admitted.Current); VerifyBytes(good, admitted.Good);
            // A final Read confirms that nothing changed during the slow hashing above.
            if (Read() == null) throw new IOException("concurrent evidence change");
        }

        private EvidenceAnchor CaptureAnchor()
        {
            EvidenceAnchor a = lease.ReadAnchor();
            if (a == null) throw new IOException("current anchor missing");
            // The copy is validated and returned, so callers compare against the same value that
            // passed Valid.
            a = a.Copy();
            if (!a.Valid()) throw new IOException("current anchor invalid");
            return a;
        }

        /// <summary>
        /// Runs the handle's own Validate, then compares identity and length with the receipt.
        /// VerifyBytes calls it before, during each chunk and after hashing, so a handle that
        /// changes mid-read is caught.
        /// </summary>
        private static void Custody(IReadOnlyAppEvidence file, AppEvidence expected)
        {
            file.Validate();
            if (file.Identity != expected.Identity || file.Length != expected.Size) throw new IOException("current app custody mismatch");
        }
        private static void VerifyBytes(IReadOnlyAppEvidence file, AppEvidence expected)
        {
            Custody(file, expected);
            byte[] buffer = new byte[65536]; long offset = 0;
            using (SHA256 sha = SHA256.Create())
            {
                while (offset < expected.Size)
                {
                    Custody(file, expected);
                    // Each read must return between 1 and the requested count. Zero or an
                    // oversized count throws rather than looping or running past the size.
                    // Example: a size of 100000 reads 65536 and then 34464.
                    int n = file.Read(offset, buffer, (int)Math.Min(buffer.Length, expected.Size - offset));
                    if (n <= 0 || n > Math.Min(buffer.Length, expected.Size - offset)) throw new IOException("app short read");
                    sha.TransformBlock(buffer, 0, n, buffer, 0); offset += n;
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // The digest is compared as lowercase hex without dashes, so expected.Hash must be
                // stored in that form.
                if (BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant() != expected.Hash) throw new IOException("installed/known-good bytes mismatch");
            }
            Custody(file, expected);
        }

        /// <summary>
        /// Initial journal record for new storage: Idle phase, with sequence, epoch and floor from
        /// the admitted anchor, current and known-good app facts from the receipt, and LastTime set
        /// to the last Read time.
        /// </summary>
        internal Record Seed()
        {
            return new Record { Phase = Phase.Idle, Sequence = admitted.Anchor.Sequence,
                Epoch = admitted.Anchor.Epoch, Floor = admitted.Anchor.Floor, LastTime = watermark,
                CurrentHash = admitted.Current.Hash, CurrentVersion = admitted.Current.Version,
                CurrentSecurity = admitted.Current.Security, GoodHash = admitted.Good.Hash,
                GoodVersion = admitted.Good.Version, GoodSecurity = admitted.Good.Security };
        }

        /// <summary>
        /// Re-derives authority on each call. It checks the permit and lifetime, then that the
        /// anchor, signature and transcript match admission. It then checks that the evidence
        /// handles are the same objects with unchanged custody, and that lease time is within
        /// bounds. The anchor is read again at the end to catch a revision made during the call.
        /// Any exception, including those thrown here, sets poison and returns null. Only success
        /// advances the watermark.
        /// </summary>
        public Authority Read()
        {
            if (poison || closed) return null;
            long t0 = Stopwatch.GetTimestamp(), freq = Stopwatch.Frequency; try
            {
                if (servicePermit != null && !servicePermit()) throw new IOException("service authority lost");
                if (clock.ElapsedMilliseconds >= 300000) throw new IOException("admission lifetime");
                EvidenceAnchor a = CaptureAnchor();
                UpdateDiag.Time(ref UpdateDiag.ReadAnchorMs, (Stopwatch.GetTimestamp() - t0) * 1000 / freq);
                long phaseStart = Stopwatch.GetTimestamp();
                LocalReceipt r = lease.ReadReceipt();
                if (r == null) throw new IOException("receipt unavailable");
                LocalReceipt receipt = r.Copy();
                UpdateDiag.Time(ref UpdateDiag.ReadReceiptMs, (Stopwatch.GetTimestamp() - phaseStart) * 1000 / freq);
                if (!a.Same(admitted.Anchor) || !Equal(receipt.Signature, admitted.Signature) || !Equal(receipt.Transcript(), transcript)) throw new IOException("changed/replayed policy revision");
                if (!object.ReferenceEquals(lease.Current, current) || !object.ReferenceEquals(lease.Good, good)) throw new IOException("evidence handle replaced");
                phaseStart = Stopwatch.GetTimestamp(); Custody(current, admitted.Current); Custody(good, admitted.Good);
                UpdateDiag.Time(ref UpdateDiag.ReadCustodyMs, (Stopwatch.GetTimestamp() - phaseStart) * 1000 / freq);
                phaseStart = Stopwatch.GetTimestamp(); long now = lease.Now;
                // Example: with Issued 1000, Expires 2000, watermark 1500 and TimeFloor 1200, a
                // now of 1499 or 2000 is refused and 1500 through 1999 pass.
                if (now < watermark || now < admitted.Issued || now < a.TimeFloor || now >= admitted.Expires) throw new IOException("stale/rewound time");
                UpdateDiag.Time(ref UpdateDiag.ReadNowMs, (Stopwatch.GetTimestamp() - phaseStart) * 1000 / freq);
                if (!CaptureAnchor().Same(a)) throw new IOException("concurrent anchor revision");
                if (servicePermit != null && !servicePermit()) throw new IOException("service authority lost");
                watermark = now;
                return new Authority { Now = now, ValidUntil = admitted.Expires, Epoch = a.Epoch,
                    Floor = a.Floor, Consent = a.Consent, Binding = a.Binding, OS = admitted.OS,
                    Arch = admitted.Arch, Channel = admitted.Channel, Release = admitted.Release, UpdateAllowed = true };
            }
            catch { poison = true; return null; }
            finally { UpdateDiag.Add(ref UpdateDiag.AuthorityReads, ref UpdateDiag.AuthorityMs, (Stopwatch.GetTimestamp() - t0) * 1000 / freq); }
        }
        private static bool Equal(byte[] a, byte[] b) { return AuthorityProtocol.Equal(a, b); }
        /// <summary>
        /// The permit can be attached only once, and only while the object is still usable. A
        /// second attachment throws.
        /// </summary>
        internal void Constrain(Func<bool> permit)
        {
            if (permit == null || servicePermit != null || poison || closed) throw new IOException("invalid service permission attachment");
            servicePermit = permit;
        }
        /// <summary>
        /// Both objects must still read successfully, and a failed read poisons that object. Their
        /// receipt transcripts must also be byte-equal.
        /// </summary>
        internal bool SameAdmission(AdmittedAuthority other)
        { return other != null && Read() != null && other.Read() != null && Equal(transcript, other.transcript); }
        /// <summary>
        /// Claims the lease and then rechecks, so a claim that changes the evidence fails
        /// admission.
        /// </summary>
        internal void Claim() { lease.Claim(); if (Read() == null) throw new IOException("claim authority changed"); }
        internal bool CloseFailed { get { return closeFailed; } }

        /// <summary>
        /// Sets closed and poison first, so Read fails from then on even if closing the lease
        /// fails. The lease reference is dropped in every case, and a failed close is recorded in
        /// CloseFailed before throwing. Later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!closed)
            {
                closed = poison = true;
                EvidenceLease l = lease; lease = null;
                closeFailed = !CloseOnly.Try(l);
                if (closeFailed) throw new IOException("ADMISSION_CLOSE_HOLD");
            }
        }
    }

    /// <summary>
    /// Owns one authority and storage pair and allows a single Stage. lock(this) serializes
    /// Constrain, Stage and Dispose.
    /// </summary>
    internal sealed class AdmissionAttempt : IDisposable
    {
        private AdmittedAuthority authority;
        private UpdateStorage store;
        private readonly Engine engine;
        private bool spent;
        private bool closed;
        private bool closeFailed;
        private AdmissionStatus status = AdmissionStatus.Ready;
        internal AdmissionAttempt(AdmittedAuthority a, UpdateStorage s)
        { authority = a; store = s; engine = new Engine(a, s, s, new UnavailableActivation()); }
        /// <summary>
        /// Closed takes precedence over whatever status the last Stage left.
        /// </summary>
        internal AdmissionStatus Status { get { return closed ? AdmissionStatus.Closed : status; } }
        internal void Constrain(Func<bool> permit)
        { lock (this) { if (spent || closed) throw new IOException("attempt already spent"); authority.Constrain(permit); } }
        internal bool Matches(AdmittedAuthority expected)
        { return !closed && authority != null && authority.SameAdmission(expected); }
        /// <summary>
        /// Marks the attempt spent before any check, so even a refused call uses it up. A failed
        /// authority read or engine stage leaves status at Hold.
        /// </summary>
        internal bool Stage(byte[] wire, byte[] signature, Stream package)
        { lock (this) { if (spent || closed) return false; spent = true;
            if (authority.Read() == null) { status = AdmissionStatus.Hold; return false; }
            bool ok = engine.Stage(wire, signature, package); status = ok ? AdmissionStatus.Staged : AdmissionStatus.Hold; return ok; } }
        internal bool CloseFailed { get { return closeFailed; } }
        /// <summary>
        /// Closes storage before authority. Failure is reported if either close fails or either
        /// object recorded a failed close of its own.
        /// </summary>
        public void Dispose()
        { lock (this) { if (closed) return; closed = spent = true; UpdateStorage s = store; AdmittedAuthority a = authority; store = null; authority = null;
            bool storeClosed = CloseOnly.Try(s); bool authorityClosed = CloseOnly.Try(a); closeFailed = !storeClosed || !authorityClosed || s.CloseFailed || a.CloseFailed; if (closeFailed) throw new IOException("ATTEMPT_CLOSE_HOLD"); } }
    }

    internal sealed class AdmissionFactory
    {
        private readonly ILocalEvidenceSource source; private readonly ProvisioningTrust trust;
        private readonly IUpdateStorageFactory storage; private bool used;
        internal bool CloseFailed;
        internal AdmissionFactory(ILocalEvidenceSource s, ProvisioningTrust t, IUpdateStorageFactory f) { source = s; trust = t; storage = f; }
        internal static AdmissionFactory Production() { return new AdmissionFactory(new UnconfiguredEvidenceSource(), new ProvisioningTrust(), new WindowsUpdateStorageFactory()); }
        /// <summary>
        /// Only the first call proceeds; later calls return Refused. The order is: acquire the
        /// lease, admit and claim it, create the storage OS, recheck authority, then seed storage.
        /// A null lease gives Unknown. Any exception closes what was built so far, storage or its
        /// OS first and then the authority or bare lease, and returns Refused with CloseFailed set
        /// if a close failed.
        /// </summary>
        internal AdmissionStatus Open(out AdmissionAttempt attempt)
        { lock (this) { attempt = null; if (used) return AdmissionStatus.Refused; used = true;
            if (source == null || trust == null || trust.Id == string.Empty || storage == null) return AdmissionStatus.Unconfigured;
            EvidenceLease l = null; AdmittedAuthority a = null; IStorageOs os = null; UpdateStorage s = null; try
            { l = source.Acquire(); if (l == null) return AdmissionStatus.Unknown; a = new AdmittedAuthority(l, trust); a.Claim(); os = storage.Create();
              if (os == null || a.Read() == null) throw new IOException("storage composition/current evidence"); s = new UpdateStorage(os, a.Seed());
              attempt = new AdmissionAttempt(a, s); return AdmissionStatus.Ready; }
            catch { IDisposable owned = s ?? (IDisposable)os; IDisposable leaf = a ?? (IDisposable)l; bool ownedClosed = CloseOnly.Try(owned); bool leafClosed = CloseOnly.Try(leaf); CloseFailed = !ownedClosed || !leafClosed || (s != null && s.CloseFailed) || (a != null && a.CloseFailed); return AdmissionStatus.Refused; } } }
    }

    /// <summary>
    /// Process-wide counters updated with Interlocked so concurrent callers can add without locks.
    /// Snapshot reads each field separately, so its values need not come from a single instant.
    /// </summary>
    internal static class UpdateDiag
    {
        internal static long Verifies, VerifyMs, AuthorityReads, AuthorityMs, Policies, PolicyMs, StorageValidates, Unprotects;
        internal static long FactsMs, AnchorMs, AuthLegMs, TailMs;
        internal static long ReadAnchorMs, ReadReceiptMs, ReadCustodyMs, ReadNowMs;
        internal static long StageReadMs, StageDrainMs, StageHashes, StageHashMs, StageSealMs, StageVerifyMs, StagePublishMs;
        internal static void Add(ref long counter) { Interlocked.Increment(ref counter); }
        internal static void Add(ref long counter, ref long ms, long elapsed) { Interlocked.Increment(ref counter); Interlocked.Add(ref ms, elapsed); }
        internal static void Time(ref long ms, long elapsed) { Interlocked.Add(ref ms, elapsed); }
        /// <summary>
        /// Builds one line of text. The hash, verify, authread and policy entries show count slash
        /// total ms. The legs and read entries list four millisecond totals in field order.
        /// </summary>
        internal static string Snapshot()
        { return "stage=read" + Interlocked.Read(ref StageReadMs) + "_drain" + Interlocked.Read(ref StageDrainMs) + "_hash" + Interlocked.Read(ref StageHashes) + "/" + Interlocked.Read(ref StageHashMs) + "_seal" + Interlocked.Read(ref StageSealMs) + "_verify" + Interlocked.Read(ref StageVerifyMs) + "_publish" + Interlocked.Read(ref StagePublishMs) + " verify=" + Interlocked.Read(ref Verifies) + "/" + Interlocked.Read(ref VerifyMs) + "ms authread=" + Interlocked.Read(ref AuthorityReads) + "/" + Interlocked.Read(ref AuthorityMs) + "ms policy=" + Interlocked.Read(ref Policies) + "/" + Interlocked.Read(ref PolicyMs) + "ms storval=" + Interlocked.Read(ref StorageValidates) + " unprotect=" + Interlocked.Read(ref Unprotects) + " legs=" + Interlocked.Read(ref FactsMs) + "/" + Interlocked.Read(ref AnchorMs) + "/" + Interlocked.Read(ref AuthLegMs) + "/" + Interlocked.Read(ref TailMs) + " read=" + Interlocked.Read(ref ReadAnchorMs) + "/" + Interlocked.Read(ref ReadReceiptMs) + "/" + Interlocked.Read(ref ReadCustodyMs) + "/" + Interlocked.Read(ref ReadNowMs); }
    }
}
