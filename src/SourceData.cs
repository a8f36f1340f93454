/*
 * Runs one upload cycle of source data: DataPump reads a DataEnvelope from a POS adapter after the
 * checkpoint cursor, stages it in the checkpoint, sends it through an ingest, verifies the
 * returned IngestReceipt and commits the new cursor. An envelope left pending by a failed cycle is
 * resent before anything new is read. DataEnvelope holds a validated, privately copied request
 * body whose id StableId can derive. A pump built from the three Missing types never reaches
 * ACKNOWLEDGED, because each of them refuses.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge
{
    /// <summary>
    /// Immutable batch ready to send. The constructor checks the body through ValidateEnvelope
    /// using Id as the batch id and the invariant decimal text of Cursor as the cursor, so batch_id
    /// must be that exact UUID string and the cursor field must read, for example, "45" for Cursor
    /// 45.
    /// </summary>
    internal sealed class DataEnvelope
    {
        internal readonly string Id, Binding;
        internal readonly long Cursor;
        internal readonly int Rows;
        private readonly byte[] bytes;

        internal DataEnvelope(string id, string binding, long cursor, int rows, byte[] bytes)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(binding) || binding.Length > 64 || cursor < 1 || rows < 1 || rows > 20 || bytes == null || bytes.Length < 1 || bytes.Length > 16384) throw new ArgumentException("DATA_ENVELOPE_INVALID");
            // Id and Binding must be printable ASCII without spaces ('!' to '~'); Binding also may
            // not contain ':' and is at most 64 characters.
            for (int i = 0; i < id.Length; i++) if (id[i] < '!' || id[i] > '~') throw new ArgumentException("DATA_ENVELOPE_INVALID");
            for (int i = 0; i < binding.Length; i++) if (binding[i] < '!' || binding[i] > '~' || binding[i] == ':') throw new ArgumentException("DATA_ENVELOPE_INVALID");
            try
            {
                SourceDataCodec.ValidateEnvelope(bytes, id, cursor.ToString(System.Globalization.CultureInfo.InvariantCulture), rows);
            }
            catch (FormatException) { throw new ArgumentException("DATA_ENVELOPE_INVALID"); }
            Id = id;
            Binding = binding;
            Cursor = cursor;
            Rows = rows;
            // The body is cloned on the way in and out (CopyBytes), so no caller can change the
            // bytes after validation or after PayloadHash was compared.
            this.bytes = (byte[])bytes.Clone();
        }

        /// <summary>
        /// Derives a repeatable UUID-formatted id from binding, cursor, row count and Product.Hash
        /// of the body, so rebuilding the same batch yields the same id. The first 16 bytes of the
        /// SHA-256 are used after byte 6 takes high nibble 8 (UUID version 8) and byte 8 takes top
        /// bits 10 (RFC 4122 variant), giving the 36-character lowercase form that the codec's Uuid
        /// check accepts.
        /// </summary>
        internal static string StableId(string binding, long cursor, int rows, byte[] value)
        {
            if (value == null) throw new ArgumentNullException("value");
            byte[] material = Encoding.UTF8.GetBytes("selnevan-bridge-batch-v1|" + binding + "|" + cursor.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + rows.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Product.Hash(value));
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(material);
            hash[6] = (byte)((hash[6] & 0x0f) | 0x80);
            hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
            string hex = BitConverter.ToString(hash, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
            return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) +
                   "-" + hex.Substring(16, 4) + "-" + hex.Substring(20, 12);
        }

        internal byte[] CopyBytes()
        {
            return (byte[])bytes.Clone();
        }

        /// <summary>
        /// Recomputed from the stored bytes on each read; DataPump compares it before and after
        /// staging and against the receipt.
        /// </summary>
        internal string PayloadHash { get { return SourceDataCodec.PayloadHash(bytes); } }
    }

    /// <summary>
    /// Receipt fields DataPump compares against the sent envelope; the proof bytes are cloned in
    /// and out, and a null proof stays null.
    /// </summary>
    internal sealed class IngestReceipt
    {
        internal readonly string Id, Binding, PayloadHash;
        internal readonly long Cursor;
        private readonly byte[] proof;

        internal IngestReceipt(string id, string binding, long cursor, string payloadHash, byte[] proofBytes)
        {
            Id = id;
            Binding = binding;
            Cursor = cursor;
            PayloadHash = payloadHash;
            proof = proofBytes == null ? null : (byte[])proofBytes.Clone();
        }

        internal byte[] CopyProof()
        {
            return proof == null ? null : (byte[])proof.Clone();
        }
    }

    /// <summary>
    /// Always throws, so a cycle with no pending envelope ends in Run's general catch.
    /// </summary>
    internal sealed class MissingPosAdapter : IReadOnlyPosAdapter
    {
        public DataEnvelope ReadAfter(long cursor, Budget budget, IControlPermit permit)
        {
            throw new InvalidOperationException("UNCONFIGURED: enrollment, scoped consent and POS mapping not verified");
        }
    }

    internal sealed class MissingDataIngest : IDataIngest
    {
        public IngestReceipt Send(DataEnvelope value, Budget budget, IControlPermit permit)
        {
            throw new InvalidOperationException("UNCONFIGURED: enrollment, scoped consent and POS mapping not verified");
        }
    }

    /// <summary>
    /// Always returns false, so Run rejects every receipt with ACK_INVALID_OR_UNAUTHENTICATED and
    /// never commits.
    /// </summary>
    internal sealed class MissingReceiptVerifier : IReceiptVerifier
    {
        public bool Verify(IngestReceipt receipt, DataEnvelope value, IControlPermit permit)
        {
            return false;
        }
    }

    internal sealed class DataPump
    {
        private readonly string binding;
        private readonly IReadOnlyPosAdapter adapter;
        private readonly IDataIngest ingest;
        private readonly IReceiptVerifier verifier;
        private readonly IAckCheckpoint checkpoint;
        /// <summary>
        /// 0 when idle and 1 while a Run is active; swapped atomically so only one Run proceeds at
        /// a time.
        /// </summary>
        private int busy;

        /// <summary>
        /// Status label of the last Run, read as a plain string.
        /// </summary>
        internal string State = "UNCONFIGURED";

        internal DataPump(string bindingIdentity, IReadOnlyPosAdapter a, IDataIngest i, IReceiptVerifier v, IAckCheckpoint c)
        {
            if (string.IsNullOrEmpty(bindingIdentity)) throw new ArgumentNullException("bindingIdentity");
            if (a == null) throw new ArgumentNullException("a");
            if (i == null) throw new ArgumentNullException("i");
            if (v == null) throw new ArgumentNullException("v");
            if (c == null) throw new ArgumentNullException("c");
            binding = bindingIdentity;
            adapter = a;
            ingest = i;
            verifier = v;
            checkpoint = c;
        }

        /// <summary>
        /// Order matters: terminal hold, then permit, then either reuse the staged envelope or
        /// read, check and stage a new one, then send, verify and commit. The permit is re-checked
        /// after every external call so a mid-cycle revocation stops before the next side effect,
        /// and the budget is checked around each call. Returns true only for NO_NEW_DATA and
        /// ACKNOWLEDGED.
        /// </summary>
        internal bool Run(IControlPermit permit)
        {
            // An overlapping call returns at once without touching busy, which the running call
            // resets.
            if (System.Threading.Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                State = "OVERLAP_DEFERRED";
                return false;
            }
            Budget budget = null;
            try
            {
                var terminalHold = checkpoint as ITerminalDataCheckpoint;
                // While the checkpoint reports terminal, every Run stops here before the permit or
                // budget is touched.
                if (terminalHold != null && terminalHold.IsTerminal)
                {
                    State = "TERMINAL_HOLD";
                    return false;
                }
                if (permit == null || !permit.Valid())
                {
                    State = "REVOKED_OR_UNCONFIGURED";
                    return false;
                }
                budget = Budget.DataCycle();
                long cursor = checkpoint.Cursor;
                if (cursor < 0) throw new InvalidOperationException("CURSOR_INVALID");

                // A pending envelope means an earlier cycle staged but did not commit; it is
                // resent unchanged, without a new read, so the ingest sees the same id and bytes
                // again.
                DataEnvelope e = checkpoint.Pending;
                if (e == null)
                {
                    budget.Check();
                    if (!permit.Valid()) { State = "REVOKED_NO_READ"; return false; }
                    e = adapter.ReadAfter(cursor, budget, permit);
                    budget.Check();
                    if (!permit.Valid()) { State = "REVOKED_NO_SEND"; return false; }
                    if (e == null) { State = "NO_NEW_DATA"; return true; }
                    // The envelope must advance the cursor by exactly its row count: from cursor
                    // 40 with 5 rows, Cursor must be 45.
                    if (e.Binding != binding || e.Cursor != cursor + e.Rows) throw new InvalidOperationException("ENVELOPE_SCOPE_OR_CURSOR_INVALID");
                    string id = e.Id, hash = e.PayloadHash, stagedBinding = e.Binding;
                    long stagedCursor = e.Cursor;
                    int stagedRows = e.Rows;
                    checkpoint.Stage(e, budget, permit);
                    budget.Check();
                    // Re-read after Stage to confirm the checkpoint kept the same batch, compared
                    // field by field including the payload hash.
                    e = checkpoint.Pending;
                    if (e == null || e.Id != id || e.PayloadHash != hash || e.Binding != stagedBinding || e.Cursor != stagedCursor || e.Rows != stagedRows) throw new InvalidOperationException("PENDING_STAGE_MISMATCH");
                }
                // Applies to both a fresh and a resent envelope, so a pending batch from another
                // binding or cursor position is refused.
                if (e == null || e.Binding != binding || e.Cursor != cursor + e.Rows) throw new InvalidOperationException("PENDING_ENVELOPE_INVALID");

                budget.Check();
                if (!permit.Valid()) { State = "REVOKED_NO_SEND"; return false; }
                IngestReceipt r = ingest.Send(e, budget, permit);
                budget.Check();
                if (!permit.Valid()) { State = "REVOKED_ACK_NOT_COMMITTED"; return false; }
                // The receipt must echo id, binding, cursor and payload hash and pass the verifier
                // before the cursor may move.
                if (r == null || r.Id != e.Id || r.Binding != e.Binding || r.Cursor != e.Cursor || r.PayloadHash != e.PayloadHash || !verifier.Verify(r, e, permit))
                    throw new InvalidOperationException("ACK_INVALID_OR_UNAUTHENTICATED");
                if (!permit.Valid()) { State = "REVOKED_ACK_NOT_COMMITTED"; return false; }
                checkpoint.Commit(e, budget, permit);
                // After commit the checkpoint must report the envelope's cursor and no pending
                // batch.
                if (checkpoint.Cursor != e.Cursor || checkpoint.Pending != null) throw new InvalidOperationException("ACK_COMMIT_INVALID");
                State = "ACKNOWLEDGED";
                return true;
            }
            catch (SourceDataRevokedException ex) { return HoldTerminal(ex.Reason, budget, permit); }
            catch (SourceDataChangedBodyException) { return HoldTerminal("IDEMPOTENCY_KEY_REUSE_MISMATCH", budget, permit); }
            catch
            {
                // Any other failure keeps the pending batch for the next Run; the state only
                // records whether the permit still holds, and a permit that throws here gives
                // HOLD_PERMIT_FAULT.
                try
                {
                    State = permit != null && permit.Valid() ? "RETRY_OR_RECONCILE" : "REVOKED_FAIL_CLOSED";
                }
                catch { State = "HOLD_PERMIT_FAULT"; }
                return false;
            }
            finally { System.Threading.Interlocked.Exchange(ref busy, 0); }
        }

        /// <summary>
        /// Starts from RETRY_OR_RECONCILE and switches to TERMINAL_HOLD only when the checkpoint
        /// supports terminal holds, budget and permit exist and are valid, and the checkpoint
        /// afterwards reports terminal with the same reason; any exception keeps
        /// RETRY_OR_RECONCILE. budget is null when the exception came before Budget.DataCycle, and
        /// then no hold is written. Always returns false.
        /// </summary>
        private bool HoldTerminal(string reason, Budget budget, IControlPermit permit)
        {
            State = "RETRY_OR_RECONCILE";
            try
            {
                var terminal = checkpoint as ITerminalDataCheckpoint;
                if (terminal != null && budget != null && permit != null && permit.Valid())
                {
                    budget.Check();
                    terminal.HoldTerminal(reason, budget, permit);
                    budget.Check();
                    if (permit.Valid() && terminal.IsTerminal && terminal.TerminalReason == reason)
                    {
                        State = "TERMINAL_HOLD";
                    }
                }
            }
            catch { State = "RETRY_OR_RECONCILE"; }
            return false;
        }
    }
}
