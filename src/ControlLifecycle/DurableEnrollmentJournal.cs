/*
 * Keeps an enrollment's checkpoint history as a hash-chained, append-only journal in an
 * IEnrollmentStore, using two streams and an anchor. The data stream holds length-prefixed
 * protected frames, each encoding one checkpoint plus the SHA-256 of the frame before it. The
 * witness stream holds a 40-byte record per frame, and the anchor holds the newest witness. The
 * constructor replays and checks the whole history, Verify re-reads all three against cached
 * copies before each read, identity query or commit, and Commit appends one legal successor. Any
 * failure sets poison, after which those calls stop with ENROLLMENT_STORAGE_HOLD; all of them are
 * serialized on gate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.ControlClient;

namespace Selnevan.Bridge.ControlLifecycle
{
    internal sealed class DurableEnrollmentJournal : IGuardedEnrollmentJournal, IEnrollmentJournal, IDisposable
    {
        /// <summary>
        /// Caps a whole frame including its 4-byte length prefix, so a protected payload may be at
        /// most 65532 bytes.
        /// </summary>
        internal const int MaxFrame = 65536;
        internal const int MaxBytes = 8388608;
        /// <summary>
        /// Load accepts at most 256 records (revisions 0 to 255); Commit's revision check and the
        /// 10240-byte witness cap in ReadAll (256 × 40) keep the same limit.
        /// </summary>
        internal const int MaxRecords = 256;
        /// <summary>
        /// Largest step Sequence may take in one transition; e.g. from 10 a successor may reach at
        /// most 1048586.
        /// </summary>
        internal const int MaxSequenceReservation = 1048576;
        private readonly IEnrollmentStore store;
        private readonly EnrollmentContext context;
        private readonly object gate = new object();
        /// <summary>
        /// Last checkpoint proven by Load or stored by Commit; Commit requires callers to pass this
        /// exact instance as expected.
        /// </summary>
        private EnrollmentCheckpoint current;
        /// <summary>
        /// Byte-exact copies of the two streams as last verified; Verify compares the store against
        /// them, so any outside change to either stream is detected.
        /// </summary>
        private byte[] dataPrefix;
        private byte[] witnessPrefix;
        /// <summary>
        /// Set on any failed load, commit, read or close and never cleared.
        /// </summary>
        private bool poison;
        private bool closed;
        private bool closeFailed;
        /// <summary>
        /// True while a Commit runs; lock is reentrant on the same thread, so a nested Commit finds
        /// it set and poisons the journal instead of interleaving writes.
        /// </summary>
        private bool writing;

        internal DurableEnrollmentJournal(IEnrollmentStore store, EnrollmentContext context)
            : this(store, context, null)
        {
        }

        internal DurableEnrollmentJournal(IEnrollmentStore store,
            EnrollmentContext context, OperationGuard guard)
        {
            if (store == null || context == null)
                throw new ArgumentNullException();
            this.store = store;
            this.context = context;
            // On any failure here the journal is poisoned, the store is disposed and the exception
            // is rethrown, so no partly loaded instance is returned.
            try
            {
                CheckRead(guard);
                store.Validate();
                CheckRead(guard);
                Load(guard);
            }
            catch
            {
                poison = true;
                Close();
                throw;
            }
        }
        internal bool Poisoned { get { return poison; } }
        internal bool CloseFailed { get { return closeFailed; } }
        internal string OperationId { get { return context.OperationId; } }
        /// <summary>
        /// Returns the store identity only after a full Verify, checking the guard before and after
        /// reading it.
        /// </summary>
        internal string StoreIdentity(OperationGuard guard)
        {
            lock (gate)
            {
                Verify(guard);
                CheckRead(guard);
                string identity = store.Identity;
                CheckRead(guard);
                return identity;
            }
        }

        /// <summary>
        /// Accepts a DTO only if it has at most 16384 characters and 16384 strict UTF-8 bytes,
        /// parses under schema, and re-serializes to exactly the same bytes; the input string is
        /// returned unchanged, so callers keep the exact canonical text.
        /// </summary>
        internal static string Canonical(string schema, string value)
        {
            if (value == null || value.Length > 16384)
                throw new IOException("DTO_CAP");
            byte[] raw = new UTF8Encoding(false, true).GetBytes(value);
            if (raw.Length > 16384)
                throw new IOException("DTO_CAP");
            byte[] serialized = TypedCodec.Serialize(schema, TypedCodec.Parse(schema, raw));
            if (!KeyPublic.Equal(raw, serialized))
                throw new IOException("NONCANONICAL_DTO");
            return value;
        }
        internal static byte[] Hash(byte[] b)
        {
            using (SHA256 s = SHA256.Create()) return s.ComputeHash(b);
        }
        /// <summary>
        /// Base64 of a 32-byte SHA-256 is 44 characters, within the 64-byte cap Decode reads it
        /// with.
        /// </summary>
        private static string Fingerprint(string s)
        {
            return Convert.ToBase64String(Hash(Encoding.UTF8.GetBytes(s)));
        }

        /// <summary>
        /// The flags are checked again after Validate, so a close or poison that happened while it
        /// ran still stops the caller.
        /// </summary>
        private void Live()
        {
            if (closed || poison)
                throw new IOException("ENROLLMENT_STORAGE_HOLD");
            store.Validate();
            if (closed || poison)
                throw new IOException("ENROLLMENT_STORAGE_HOLD");
        }
        private static void Require(bool value)
        {
            if (!value) throw new IOException("ENROLLMENT_RECORD_MISMATCH");
        }
        /// <summary>
        /// The cap is checked before ReadBytes, so a corrupt length cannot request more than cap
        /// bytes; a short read at end of stream is also a mismatch.
        /// </summary>
        private static string Text(BinaryReader r, int cap)
        {
            int n = r.ReadInt32();
            Require(n >= 0 && n <= cap);
            byte[] raw = r.ReadBytes(n);
            Require(raw.Length == n);
            return new UTF8Encoding(false, true).GetString(raw);
        }
        /// <summary>
        /// Null is written as an empty string; Decode maps an empty challenge or binding back to
        /// null.
        /// </summary>
        private static void Text(BinaryWriter w, string s)
        {
            byte[] raw = Encoding.UTF8.GetBytes(s ?? string.Empty);
            w.Write(raw.Length);
            w.Write(raw);
        }

        /// <summary>
        /// Checks one checkpoint on its own: numeric ranges, a defined phase other than
        /// Unconfigured, canonical DTOs, and which optional fields each phase must or must not
        /// carry.
        /// </summary>
        internal static void Valid(EnrollmentCheckpoint p)
        {
            Require(p != null && p.Revision >= 0 && p.Time >= 0 &&
                p.Time <= 253402300799L && p.Expires >= 0 &&
                p.Expires <= 253402300799L && p.Consent >= 0 && p.Sequence >= 0 &&
                Enum.IsDefined(typeof(EnrollmentPhase), p.Phase) && p.Phase != EnrollmentPhase.Unconfigured);
            Canonical("E1_request", p.Enrollment);
            if (p.Challenge != null)
            {
                Guid c;
                // Round-tripping through ToString("D") rejects uppercase and other spellings, so a
                // challenge has one stored form.
                Require(Guid.TryParseExact(p.Challenge, "D", out c) &&
                    c != Guid.Empty && c.ToString("D") == p.Challenge);
            }
            if (p.Binding != null)
            {
                Canonical("E3_response_200", p.Binding);
                E3Response200 binding = (E3Response200)TypedCodec.Parse("E3_response_200",
                    Encoding.UTF8.GetBytes(p.Binding));
                // The binding must point its status endpoint at its own device id, carry a consent
                // revision not above the checkpoint's, and exist only alongside a challenge.
                Require(binding.StatusEndpoint == "/api/bridge/v1/devices/" +
                    binding.DeviceId + "/status" &&
                    p.Consent >= binding.ConsentRevision && p.Challenge != null);
            }
            if (p.Phase == EnrollmentPhase.Prepared || p.Phase == EnrollmentPhase.Opening)
                Require(p.Challenge == null && p.Binding == null && p.Consent == 0 &&
                    p.Sequence == 0);
            if (p.Phase == EnrollmentPhase.Pending || p.Phase == EnrollmentPhase.Approved ||
                p.Phase == EnrollmentPhase.Retrieving)
                Require(p.Challenge != null && p.Binding == null);
            if (p.Phase == EnrollmentPhase.BoundObserved || p.Phase == EnrollmentPhase.StatusUnknown ||
                p.Phase == EnrollmentPhase.Revoked)
                Require(p.Binding != null);
        }
        private static bool Terminal(EnrollmentPhase p)
        {
            return p == EnrollmentPhase.Revoked || p == EnrollmentPhase.Expired || p == EnrollmentPhase.ExpiredAfterApproval ||
                p == EnrollmentPhase.Hold || p == EnrollmentPhase.Stopped;
        }
        /// <summary>
        /// Checks that b may directly follow a: revision exactly one higher, same enrollment,
        /// non-decreasing time, consent and sequence, and challenge, binding and a nonzero Expires
        /// frozen once set.
        /// </summary>
        internal static void Transition(EnrollmentCheckpoint a, EnrollmentCheckpoint b)
        {
            Valid(b);
            Require(a.Revision < long.MaxValue && b.Revision == a.Revision + 1 &&
                a.Enrollment == b.Enrollment && b.Time >= a.Time && b.Consent >= a.Consent &&
                b.Sequence >= a.Sequence && b.Sequence <= (long)a.Sequence + MaxSequenceReservation);
            Require(a.Challenge == null || a.Challenge == b.Challenge);
            Require(a.Binding == null || a.Binding == b.Binding);
            Require(a.Expires == 0 || a.Expires == b.Expires);
            // A terminal phase can only be repeated with the same phase and sequence; later
            // revisions may still raise time or consent.
            if (Terminal(a.Phase))
            {
                Require(a.Phase == b.Phase && a.Sequence == b.Sequence);
                return;
            }
            // Hold and Stopped may be entered from any non-terminal phase.
            if (b.Phase == EnrollmentPhase.Hold || b.Phase == EnrollmentPhase.Stopped)
                return;
            // Staying in the same phase is allowed; the switch adds each phase's permitted forward
            // moves.
            bool valid = a.Phase == b.Phase;
            switch (a.Phase)
            {
                case EnrollmentPhase.Prepared:
                    valid |= b.Phase == EnrollmentPhase.Opening; break;
                case EnrollmentPhase.Opening:
                    valid |= b.Phase == EnrollmentPhase.Pending || b.Phase == EnrollmentPhase.Expired; break;
                case EnrollmentPhase.Pending:
                    valid |= b.Phase == EnrollmentPhase.Approved || b.Phase == EnrollmentPhase.Expired; break;
                case EnrollmentPhase.Approved:
                    valid |= b.Phase == EnrollmentPhase.Retrieving || b.Phase == EnrollmentPhase.Expired; break;
                case EnrollmentPhase.Retrieving:
                    // Retrieving is the only phase that can reach BoundObserved, so a binding
                    // first appears on this move.
                    valid |= b.Phase == EnrollmentPhase.Pending || b.Phase == EnrollmentPhase.BoundObserved || b.Phase == EnrollmentPhase.ExpiredAfterApproval; break;
                case EnrollmentPhase.BoundObserved:
                    valid |= b.Phase == EnrollmentPhase.StatusUnknown || b.Phase == EnrollmentPhase.Revoked; break;
                case EnrollmentPhase.StatusUnknown:
                    valid |= b.Phase == EnrollmentPhase.BoundObserved || b.Phase == EnrollmentPhase.Revoked; break;
            }
            Require(valid);
            // Sequence may change only when leaving BoundObserved for BoundObserved or
            // StatusUnknown, and entering StatusUnknown must raise it: 5 to 5 fails, 5 to 6
            // passes.
            if (b.Sequence != a.Sequence)
                Require(a.Phase == EnrollmentPhase.BoundObserved &&
                    (b.Phase == EnrollmentPhase.StatusUnknown ||
                    b.Phase == EnrollmentPhase.BoundObserved));
            if (a.Phase == EnrollmentPhase.BoundObserved &&
                b.Phase == EnrollmentPhase.StatusUnknown)
                Require(b.Sequence > a.Sequence);
        }

        /// <summary>
        /// Writes a header tying the record to this store identity, operation, origin, optional
        /// configuration fingerprint, enrollment fingerprint and key profile, then the 32-byte
        /// previous-frame hash and the checkpoint; Decode must read fields in this same order.
        /// </summary>
        internal static byte[] Encode(IEnrollmentStore s, EnrollmentContext c,
            EnrollmentCheckpoint p, byte[] previous)
        {
            Valid(p);
            Require(previous.Length == 32 && p.Enrollment == c.Enrollment);
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Format 2 differs only by the extra configuration fingerprint field, so the
                // version string tells Decode whether to expect it.
                Text(bw, c.ConfigurationFingerprint == null ? "Selnevan.Enrollment.1" : "Selnevan.Enrollment.2");
                Text(bw, s.Identity);
                Text(bw, c.OperationId);
                Text(bw, c.Origin);
                if (c.ConfigurationFingerprint != null) Text(bw, c.ConfigurationFingerprint);
                Text(bw, Fingerprint(c.Enrollment));
                E1Request request = (E1Request)TypedCodec.Parse("E1_request", Encoding.UTF8.GetBytes(p.Enrollment));
                Text(bw, PublicKeyProfile.Validate(request));
                Text(bw, request.CreateFingerprint);
                bw.Write(previous);
                bw.Write(p.Revision);
                bw.Write((int)p.Phase);
                bw.Write(p.Time);
                bw.Write(p.Expires);
                bw.Write(p.Consent);
                bw.Write(p.Sequence);
                Text(bw, p.Enrollment);
                Text(bw, p.Challenge);
                Text(bw, p.Binding);
                bw.Flush();
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Accepts only records written for this exact store and context: every header field must
        /// match and the chained hash must equal previous.
        /// </summary>
        private EnrollmentCheckpoint Decode(byte[] bytes, byte[] previous)
        {
            Require(bytes != null && bytes.Length <= MaxFrame);
            using (MemoryStream ms = new MemoryStream(bytes, false))
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
            {
                Require(Text(br, 64) == (context.ConfigurationFingerprint == null ? "Selnevan.Enrollment.1" : "Selnevan.Enrollment.2") &&
                    Text(br, 2048) == store.Identity &&
                    Text(br, 36) == context.OperationId &&
                    Text(br, 2048) == context.Origin);
                if (context.ConfigurationFingerprint != null)
                    Require(Text(br, 64) == context.ConfigurationFingerprint);
                Require(Text(br, 64) == Fingerprint(context.Enrollment));
                E1Request request = (E1Request)TypedCodec.Parse("E1_request",
                    Encoding.UTF8.GetBytes(context.Enrollment));
                Require(Text(br, 64) == PublicKeyProfile.Validate(request) &&
                    Text(br, 1024) == request.CreateFingerprint &&
                    KeyPublic.Equal(br.ReadBytes(32), previous));
                long revision = br.ReadInt64();
                EnrollmentPhase phase = (EnrollmentPhase)br.ReadInt32();
                long time = br.ReadInt64();
                long expires = br.ReadInt64();
                int consent = br.ReadInt32();
                int sequence = br.ReadInt32();
                string enrollment = Text(br, 16384);
                string challenge = Text(br, 36);
                string binding = Text(br, 16384);
                // Trailing bytes after the last field make the record invalid.
                Require(ms.Position == ms.Length && enrollment == context.Enrollment);
                EnrollmentCheckpoint p = new EnrollmentCheckpoint(revision, phase,
                    enrollment, challenge == string.Empty ? null : challenge,
                    binding == string.Empty ? null : binding,
                    time, expires, consent, sequence);
                Valid(p);
                return p;
            }
        }

        /// <summary>
        /// Writes revision 0 into an empty store: a Prepared checkpoint with zero time, expiry,
        /// consent and sequence, chained to 32 zero bytes. The witness, then the data frame, then
        /// the anchor are each written, flushed and read back before the next; Load requires
        /// exactly this record at index 0.
        /// </summary>
        internal static void Provision(IProvisionableEnrollmentStore s,
            EnrollmentContext c, OperationGuard guard)
        {
            if (s == null || c == null)
                throw new ArgumentNullException();
            CheckRead(guard);
            s.Validate();
            Require(s.Length(true) == 0 && s.Length(false) == 0);
            EnrollmentCheckpoint zero = new EnrollmentCheckpoint(
                0, EnrollmentPhase.Prepared, c.Enrollment,
                null, null, 0, 0, 0, 0);
            byte[] plain = Encode(s, c, zero, new byte[32]);
            byte[] frame = Frame(s.Protect(plain));
            byte[] witness = Witness(0, frame);
            CheckRead(guard);
            Require(s.Append(true, 0, witness, guard) == witness.Length);
            s.Flush(true, guard);
            Require(KeyPublic.Equal(s.Read(true, 0, witness.Length, guard), witness));
            CheckRead(guard);
            Require(s.Append(false, 0, frame, guard) == frame.Length);
            s.Flush(false, guard);
            Require(KeyPublic.Equal(s.Read(false, 0, frame.Length, guard), frame));
            CheckRead(guard);
            s.InitializeAnchor(witness, guard);
            Require(KeyPublic.Equal(s.ReadAnchor(guard), witness));
            s.Validate();
        }
        /// <summary>
        /// The length prefix uses BitConverter byte order, matching how Load and Commit parse it;
        /// e.g. 100 cipher bytes give a 104-byte frame.
        /// </summary>
        internal static byte[] Frame(byte[] cipher)
        {
            Require(cipher != null && cipher.Length > 0 && cipher.Length <= MaxFrame - 4);
            byte[] f = new byte[cipher.Length + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(cipher.Length), 0, f, 0, 4);
            Buffer.BlockCopy(cipher, 0, f, 4, cipher.Length);
            return f;
        }
        /// <summary>
        /// Revision in the first 8 bytes, SHA-256 of the whole frame, prefix included, in the last
        /// 32.
        /// </summary>
        internal static byte[] Witness(long revision, byte[] frame)
        {
            byte[] w = new byte[40];
            Buffer.BlockCopy(BitConverter.GetBytes(revision), 0, w, 0, 8);
            Buffer.BlockCopy(Hash(frame), 0, w, 8, 32);
            return w;
        }

        private static void CheckRead(OperationGuard guard)
        {
            if (guard != null) guard.Check();
        }
        private byte[] ReadAll(bool witness) { return ReadAll(witness, null); }
        /// <summary>
        /// Reads a whole stream after checking its length is positive and within cap (10240 witness
        /// bytes or MaxBytes data bytes), checking the guard around each store call.
        /// </summary>
        private byte[] ReadAll(bool witness, OperationGuard guard)
        {
            CheckRead(guard);
            long l = store.Length(witness);
            CheckRead(guard);
            Require(l > 0 && l <= (witness ? 10240 : MaxBytes));
            byte[] r = store.Read(witness, 0, (int)l, guard);
            CheckRead(guard);
            Require(r != null && r.Length == l);
            return r;
        }
        private byte[] ReadAnchor(OperationGuard guard)
        {
            CheckRead(guard);
            byte[] anchor = store.ReadAnchor(guard);
            CheckRead(guard);
            return anchor;
        }
        /// <summary>
        /// Replays the data stream frame by frame: each frame is unprotected, decoded against the
        /// previous frame's hash, must carry its index as revision, must match its witness record,
        /// and must be a legal Transition from the one before.
        /// </summary>
        private void Load(OperationGuard guard)
        {
            dataPrefix = ReadAll(false, guard);
            witnessPrefix = ReadAll(true, guard);
            Require(witnessPrefix.Length % 40 == 0);
            int offset = 0, index = 0;
            byte[] prev = new byte[32];
            EnrollmentCheckpoint prior = null;
            while (offset < dataPrefix.Length)
            {
                // A trailing fragment shorter than a length prefix, or a 257th record, fails the
                // load.
                Require(index < MaxRecords && dataPrefix.Length - offset >= 4);
                int n = BitConverter.ToInt32(dataPrefix, offset);
                Require(n > 0 && n <= MaxFrame - 4 && n <= dataPrefix.Length - offset - 4);
                byte[] cipher = new byte[n];
                byte[] frame = new byte[n + 4];
                Buffer.BlockCopy(dataPrefix, offset + 4, cipher, 0, n);
                Buffer.BlockCopy(dataPrefix, offset, frame, 0, frame.Length);
                CheckRead(guard);
                byte[] plain = store.Unprotect(cipher);
                CheckRead(guard);
                EnrollmentCheckpoint p = Decode(plain, prev);
                Require(p.Revision == index && witnessPrefix.Length >= 40 * (index + 1));
                byte[] actual = new byte[40];
                Buffer.BlockCopy(witnessPrefix, index * 40, actual, 0, 40);
                Require(KeyPublic.Equal(actual, Witness(p.Revision, frame)));
                if (prior == null)
                {
                    // The first record must be exactly what Provision writes.
                    Require(p.Phase == EnrollmentPhase.Prepared && p.Revision == 0 &&
                        p.Time == 0 && p.Expires == 0);
                }
                else Transition(prior, p);
                prior = p;
                prev = Hash(frame);
                offset += frame.Length;
                index++;
            }
            // Rejects an empty data stream and any witness records beyond the last frame.
            Require(prior != null && index * 40 == witnessPrefix.Length);
            Require(KeyPublic.Equal(ReadAnchor(guard), LastWitness()));
            // When the context names a binding, the newest checkpoint must hold exactly that one.
            if (context.ExpectedBinding != null)
                Require(prior.Binding == context.ExpectedBinding);
            current = prior;
            // A final Verify re-reads the store, so a change made during replay fails
            // construction.
            Verify(guard);
        }
        private byte[] LastWitness()
        {
            byte[] w = new byte[40];
            Buffer.BlockCopy(witnessPrefix, witnessPrefix.Length - 40, w, 0, 40);
            return w;
        }
        private void Verify() { Verify(null); }
        /// <summary>
        /// Confirms the journal is live and the store still holds exactly the cached data, witness
        /// and anchor bytes, then validates the store again; it never updates the caches.
        /// </summary>
        private void Verify(OperationGuard guard)
        {
            CheckRead(guard);
            Live();
            CheckRead(guard);
            Require(KeyPublic.Equal(ReadAll(false, guard), dataPrefix) &&
                KeyPublic.Equal(ReadAll(true, guard), witnessPrefix) &&
                KeyPublic.Equal(ReadAnchor(guard), LastWitness()));
            CheckRead(guard);
            store.Validate();
            CheckRead(guard);
            if (closed || poison)
                throw new IOException("ENROLLMENT_STORAGE_HOLD");
        }
        public EnrollmentCheckpoint Read() { return Read(null); }

        /// <summary>
        /// Cancellation passes through without poisoning; any other failure poisons the journal.
        /// </summary>
        public EnrollmentCheckpoint Read(OperationGuard guard)
        {
            lock (gate)
            {
                try
                {
                    Verify(guard);
                    return current;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    poison = true;
                    throw;
                }
            }
        }
        private static byte[] Join(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
        public void Commit(EnrollmentCheckpoint expected, EnrollmentCheckpoint next)
        {
            Commit(expected, next, null);
        }

        /// <summary>
        /// The caller must pass the current instance as expected, so a caller holding an older
        /// checkpoint fails. Here any exception, cancellation included, poisons the journal.
        /// </summary>
        public void Commit(EnrollmentCheckpoint expected, EnrollmentCheckpoint next,
            OperationGuard guard)
        {
            lock (gate)
            {
                if (writing)
                {
                    poison = true;
                    throw new IOException("ENROLLMENT_REENTRY");
                }
                writing = true;
                try
                {
                    if (guard != null) guard.Check();
                    Verify(guard);
                    Require(object.ReferenceEquals(expected, current) && expected.Revision == current.Revision);
                    Transition(current, next);
                    // Keeps next.Revision at most 255, so the journal never exceeds MaxRecords.
                    Require(current.Revision < 255);
                // Walks the length prefixes to the start of the last frame; e.g. frames of 104 and
                // 124 bytes leave previous at 104 and a 124-byte last frame whose hash chains into
                // next.
                int o = 0, previous = 0;
                for (; o < dataPrefix.Length; o += 4 + BitConverter.ToInt32(dataPrefix, o))
                    previous = o;
                byte[] last = new byte[dataPrefix.Length - previous];
                Buffer.BlockCopy(dataPrefix, previous, last, 0, last.Length);
                byte[] frame = Frame(store.Protect(Encode(store, context, next, Hash(last))));
                byte[] witness = Witness(next.Revision, frame);
                // Written as a subtraction so the size check cannot overflow.
                Require(dataPrefix.Length <= MaxBytes - frame.Length);
                // Verifies again after encoding, so a store change in between stops the commit
                // before anything is written.
                Verify(guard);
                Require(object.ReferenceEquals(expected, current));
                if (guard != null) guard.Check();
                // The anchor advances first, then the witness record, then the data frame; if the
                // sequence stops part way, a later Load fails its anchor or witness-count check
                // rather than accepting a partial commit.
                store.AdvanceAnchor(LastWitness(), witness, guard);
                Live();
                Require(KeyPublic.Equal(ReadAnchor(guard), witness));
                Live();
                Require(store.Append(true, witnessPrefix.Length, witness, guard) == witness.Length);
                Live();
                store.Flush(true, guard);
                Live();
                // The witness stream must read back as the old bytes plus the new record before
                // the data frame is appended.
                Require(KeyPublic.Equal(ReadAll(true, guard), Join(witnessPrefix, witness)));
                Require(store.Append(false, dataPrefix.Length, frame, guard) == frame.Length);
                Live();
                store.Flush(false, guard);
                Live();
                // Caches grow only after both flushes, and current changes last, after a full
                // Verify.
                dataPrefix = Join(dataPrefix, frame);
                witnessPrefix = Join(witnessPrefix, witness);
                Verify(guard);
                if (guard != null) guard.Check();
                current = next;
                }
                catch
                {
                    poison = true;
                    throw;
                }
                finally
                {
                    writing = false;
                }
            }
        }

        private void Close()
        {
            // closed is set before disposing, so a throwing store disposal still leaves the
            // journal closed and later calls return early.
            if (closed) return;
            closed = true;
            try
            {
                store.Dispose();
            }
            catch
            {
                // The failure is recorded rather than thrown, so the constructor's cleanup keeps
                // the original exception.
                poison = true;
                closeFailed = true;
            }
        }
        /// <summary>
        /// Every call after a failed store disposal throws ENROLLMENT_PROVIDER_CLOSE, because
        /// closeFailed stays set.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                Close();
                if (closeFailed) throw new IOException("ENROLLMENT_PROVIDER_CLOSE");
            }
        }
    }
}
