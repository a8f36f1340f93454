/*
 * Drives one update through journaled phases. Engine loads a Record from the journal, stages a
 * signed package into a slot while hashing it, and Apply activates it, probes health and rolls
 * back to the known-good build on failure. Gate runs before almost every step and re-reads
 * Authority to check time, the manifest window, binding, signature and security floors. Each phase
 * change goes through Persist, which commits a new revision and reads it back. Guard gives callees
 * a check that fails once the engine's record has changed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selnevan.Bridge.Updates
{
    // Freshly fused decision evidence. A boolean cannot substitute for this record.
    internal sealed class Authority
    {
        internal long Now;
        internal long ValidUntil;   // exclusive evidence lifetime (at most 24h past Now)
        internal long Epoch;
        internal long Floor;
        internal long Consent;
        internal string Binding;
        internal string OS;
        internal string Arch;
        internal string Channel;
        /// <summary>
        /// Gate requires UpdateAllowed true, ReleaseRevoked false and a non-null Release that
        /// verifies the manifest signature.
        /// </summary>
        internal bool UpdateAllowed;
        internal bool ReleaseRevoked;
        internal ReleaseAuthority Release;
    }

    /// <summary>
    /// Journal state. Persist raises Revision by one on each commit and passes the previous
    /// revision along with the new record.
    /// </summary>
    internal sealed class Record
    {
        internal long Revision, Sequence, Floor, LastTime, Epoch;
        internal Phase Phase;
        internal string ManifestHash;
        internal string CurrentHash, GoodHash;
        internal long CurrentVersion, CurrentSecurity, GoodVersion, GoodSecurity;
        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        internal Record Copy() { return (Record)MemberwiseClone(); }
        /// <summary>
        /// Field-by-field equality, used to confirm that the journal read-back matches what Persist
        /// committed.
        /// </summary>
        internal bool Same(Record r)
        {
            return r != null && Revision == r.Revision && Sequence == r.Sequence && Floor == r.Floor
                && LastTime == r.LastTime && Epoch == r.Epoch && Phase == r.Phase
                && ManifestHash == r.ManifestHash && CurrentHash == r.CurrentHash && GoodHash == r.GoodHash
                && CurrentVersion == r.CurrentVersion && CurrentSecurity == r.CurrentSecurity
                && GoodVersion == r.GoodVersion && GoodSecurity == r.GoodSecurity;
        }
    }

    // Fail-closed activation boundary: it never activates, reports health or rolls back.
    internal sealed class UnavailableActivation : IActivation
    {
        public Effect Activate(IStage p, string h, long v, IOperationGuard guard) { return Effect.Refused; }
        public Health Probe(string h, long v, int t, IOperationGuard guard) { return Health.Unknown; }
        public Effect Rollback(string h, long v, IOperationGuard guard) { return Effect.Refused; }
    }

    internal sealed class Engine
    {
        private readonly IAuthority authority;
        private readonly IJournal journal;
        private readonly IStaging staging;
        private readonly IActivation activation;
        private Record state;
        private Manifest manifest;
        private byte[] signature;
        private IStage slot;
        private Stream stageBytes;
        /// <summary>
        /// Authority epoch fixed by the first Gate in Stage. Every later Gate requires exactly this
        /// epoch.
        /// </summary>
        private long epoch;
        /// <summary>
        /// Once set, nothing clears it: Stage and Apply return false and Status reports Hold.
        /// </summary>
        private bool poison;
        /// <summary>
        /// Gate fails once the engine is 300000 ms old.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch lifetime = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// An invalid journal record poisons the engine and is replaced by an empty Record. Invalid
        /// means negative counters, a floor below 1, non-hex hashes, versions below 1, or security
        /// below the floor.
        /// </summary>
        internal Engine(IAuthority a, IJournal j, IStaging s, IActivation x)
        {
            authority = a; journal = j; staging = s; activation = x; state = j.Read();
            if (state == null || state.Revision < 0 || state.Sequence < 0 || state.Floor < 1 || state.LastTime < 0
                || state.Epoch < 0 || !Manifest.Hex(state.CurrentHash) || !Manifest.Hex(state.GoodHash)
                || state.CurrentVersion < 1 || state.GoodVersion < 1
                || state.CurrentSecurity < state.Floor || state.GoodSecurity < state.Floor)
            { poison = true; state = new Record(); }
            // A record left in an intermediate phase, such as Reserved or Staged, poisons the
            // engine rather than being resumed.
            if (state.Phase != Phase.Idle && state.Phase != Phase.Complete && state.Phase != Phase.RolledBack) poison = true;
        }
        internal Phase Status { get { return poison ? Phase.Hold : state.Phase; } }

        /// <summary>
        /// Uses manifest and signature, so it only runs after Stage has parsed them. Example:
        /// ValidUntil more than 86400 past Now fails, as does Now at or after manifest.Expires. The
        /// effective floor is the larger of the stored and authority floors, and the manifest
        /// floor, security and rollback security must all reach it. On success, only LastTime
        /// advances in memory; the next Persist writes it.
        /// </summary>
        private bool Gate(bool initial)
        {
            if (lifetime.ElapsedMilliseconds >= 300000) return false;
            Authority a = authority.Read();
            if (a == null || a.Release == null || !a.UpdateAllowed || a.ReleaseRevoked) return false;
            if (a.Now < state.LastTime || a.Now < manifest.Issued || a.Now >= manifest.Expires || a.Now >= a.ValidUntil
                || a.ValidUntil - a.Now > 86400 || a.Epoch < 1 || a.Epoch < state.Epoch || a.Floor < 1
                || a.Consent != manifest.Consent || a.Binding != manifest.Binding
                || a.OS != manifest.OS || a.Arch != manifest.Arch || a.Channel != manifest.Channel
                || !a.Release.Verify(manifest, signature)) return false;
            if (!initial && a.Epoch != epoch) return false;
            long floor = Math.Max(state.Floor, a.Floor);
            if (manifest.Floor < floor || manifest.Security < floor || manifest.RollbackSecurity < floor) return false;
            if (initial) epoch = a.Epoch;
            state.LastTime = a.Now;
            return true;
        }
        /// <summary>
        /// A slot created while the guard was never checked, or after the engine was poisoned, is
        /// disposed and discarded.
        /// </summary>
        private IStage CreateSlot()
        {
            using (Guard g = new Guard(this))
            {
                IStage created = staging.Create(Manifest.MaxPackage, g);
                if (!g.Checked || poison) { if (created != null) created.Dispose(); return null; }
                return created;
            }
        }
        /// <summary>
        /// Stages without IGuardedStage get a plain stream write. Guarded ones must call Check
        /// during the write, or this throws.
        /// </summary>
        private void WriteSlot(Stream target, byte[] bytes, int count)
        {
            IGuardedStage guarded = slot as IGuardedStage;
            if (guarded == null) { target.Write(bytes, 0, count); return; }
            using (Guard g = new Guard(this)) { guarded.Write(bytes, 0, count, g); if (!g.Checked || poison) throw new IOException("write guard"); }
        }
        /// <summary>
        /// Unguarded stages count as sealed. Guarded ones are sealed against the manifest size and
        /// hash.
        /// </summary>
        private bool SealSlot()
        {
            IGuardedStage guarded = slot as IGuardedStage;
            if (guarded == null) return true;
            using (Guard g = new Guard(this)) { guarded.Seal(manifest.Size, manifest.Hash, g); return g.Checked && !poison; }
        }
        private bool FlushSlot()
        {
            using (Guard g = new Guard(this)) { slot.FlushDurable(g); return g.Checked && !poison; }
        }
        private Effect ActivateSlot()
        {
            using (Guard g = new Guard(this)) { Effect e = activation.Activate(slot, manifest.Hash, manifest.Version, g); return g.Checked && !poison ? e : Effect.Refused; }
        }
        private Health ProbeApp(string hash, long version)
        {
            using (Guard g = new Guard(this)) { Health health = activation.Probe(hash, version, 30, g); return g.Checked && !poison ? health : Health.Unknown; }
        }
        private Effect RollbackApp()
        {
            using (Guard g = new Guard(this)) { Effect effect = activation.Rollback(state.GoodHash, state.GoodVersion, g); return g.Checked && !poison ? effect : Effect.Refused; }
        }
        /// <summary>
        /// Example: at revision 4, next becomes revision 5 and is committed with 4 as the prior
        /// revision. The read-back must equal next field for field before state is replaced, so any
        /// failure leaves state at revision 4. At long.MaxValue it refuses rather than overflow.
        /// </summary>
        private bool Persist(Phase phase)
        {
            if (!Gate(false) || state.Revision == long.MaxValue) return false;
            Record next = state.Copy(); next.Revision++; next.Phase = phase;
            using (Guard g = new Guard(this))
            {
                if (!journal.Commit(state.Revision, next, g) || !g.Checked || poison) return false;
            }
            Record read = journal.Read(); if (!next.Same(read)) return false;
            state = next; return true;
        }
        private bool Fail() { poison = true; return false; }

        /// <summary>
        /// Checks run in this order: signature length 256, parse, then the first Gate, which fixes
        /// the epoch. The manifest must then advance both sequence and version, and name exactly
        /// the stored known-good build as its rollback target, with a floor no higher than that
        /// build's security.
        /// </summary>
        internal bool Stage(byte[] wire, byte[] sig, Stream package)
        {
            if (poison || slot != null || package == null) return false;
            try
            {
                if (sig == null || sig.Length != 256) return Fail();
                manifest = Manifest.Parse(wire);
                signature = (byte[])sig.Clone();
                if (!Gate(true) || manifest.Sequence <= state.Sequence || manifest.Version <= state.CurrentVersion
                    || manifest.RollbackHash != state.GoodHash || manifest.RollbackVersion != state.GoodVersion
                    || manifest.RollbackSecurity != state.GoodSecurity || manifest.Floor > state.GoodSecurity) return Fail();
                // These changes stay in memory until Persist(Reserved) writes them.
                state.Sequence = manifest.Sequence; state.Floor = manifest.Floor; state.Epoch = epoch;
                state.ManifestHash = Manifest.Digest(manifest.Wire);
                // Reservation is committed BEFORE any candidate byte is created.
                if (!Persist(Phase.Reserved) || !Gate(false)) return Fail();
                slot = CreateSlot(); if (slot == null) return Fail();
                Stream target = slot.Bytes; stageBytes = target;
                // The slot stream must start empty and be seekable, readable and writable, because
                // CheckStaged rereads it from the beginning.
                if (target == null || !target.CanSeek || !target.CanRead || !target.CanWrite || target.Length != 0 || !Gate(false)) return Fail();
                byte[] buffer = new byte[65536]; long total = 0;
                using (SHA256 sha = SHA256.Create())
                {
                    while (total < manifest.Size)
                    {
                        if (!Gate(false)) return Fail(); int count = package.Read(buffer, 0, (int)Math.Min(buffer.Length, manifest.Size - total));
                        // The package must deliver exactly manifest.Size bytes; the check after the
                        // loop then requires end of stream so trailing bytes are refused.
                        if (count <= 0 || count > Math.Min(buffer.Length, manifest.Size - total)) return Fail();
                        // The slot must keep returning the same stream object between chunks.
                        if (!object.ReferenceEquals(slot.Bytes, target) || !Gate(false)) return Fail();
                        WriteSlot(target, buffer, count);
                        sha.TransformBlock(buffer, 0, count, buffer, 0); total += count;
                    }
                    if (!Gate(false) || package.ReadByte() != -1) return Fail();
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    string actual = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
                    if (actual != manifest.Hash || !Gate(false)) return Fail();
                }
                if (!FlushSlot()) return Fail();
                // Bytes are flushed, then reread and rehashed from the slot by CheckStaged, then
                // sealed, and only then is Staged committed.
                if (!Gate(false) || !CheckStaged() || !SealSlot() || !Persist(Phase.Staged)) return Fail();
                return true;
            }
            catch (Exception ex)
            {
                // Only the types listed in Expected become a poisoned false; any other exception
                // propagates. The finally block still disposes a poisoned slot either way.
                if (!Expected(ex)) throw; return Fail();
            }
            finally { if (poison && slot != null) { slot.Dispose(); slot = null; } }
        }

        // Prepared bytes are revalidated with Gate(false): expiry, replay floor, signer
        // and consent may not lapse silently while the Apply primitive is still armed.
        private bool CheckStaged()
        {
            if (slot == null) return false;
            // The stream must be the same object written during Stage and exactly manifest.Size
            // long.
            Stream s = slot.Bytes; if (s == null || !object.ReferenceEquals(s, stageBytes) || s.Length != manifest.Size || !Gate(false)) return false;
            s.Position = 0;
            byte[] buffer = new byte[65536]; long remaining = manifest.Size;
            using (SHA256 sha = SHA256.Create())
            {
                while (remaining > 0)
                {
                    if (!Gate(false)) return false; int n = s.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
                    if (n <= 0 || n > remaining) return false;
                    sha.TransformBlock(buffer, 0, n, buffer, 0); remaining -= n;
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant() != manifest.Hash) return false;
            }
            // Leaves the stream rewound to position 0 for the next reader.
            if (!Gate(false)) return false; s.Position = 0; return Gate(false);
        }

        /// <summary>
        /// Runs only from Staged. The phases go ActivationIntent, then HealthPending, then either
        /// Complete on Healthy or RollbackIntent and RolledBack on Failed. An Unknown health result
        /// fails without attempting rollback. The slot is disposed whatever the outcome.
        /// </summary>
        internal bool Apply()
        {
            if (poison || state.Phase != Phase.Staged) return false;
            try
            {
                if (!CheckStaged() || !Persist(Phase.ActivationIntent) || !Gate(false)) return Fail();
                Effect effect = ActivateSlot(); if (effect != Effect.Applied) return Fail();
                if (!Persist(Phase.HealthPending) || !Gate(false)) return Fail();
                Health health = ProbeApp(manifest.Hash, manifest.Version);
                // On Healthy the new build becomes both current and known-good.
                if (health == Health.Healthy)
                {
                    state.CurrentHash = manifest.Hash; state.CurrentVersion = manifest.Version; state.CurrentSecurity = manifest.Security;
                    state.GoodHash = manifest.Hash; state.GoodVersion = manifest.Version; state.GoodSecurity = manifest.Security;
                    if (!Persist(Phase.Complete)) return Fail();
                    return true;
                }
                if (health != Health.Failed || !Persist(Phase.RollbackIntent) || !Gate(false)) return Fail();
                Effect rb = RollbackApp(); if (rb != Effect.Applied || !Gate(false)) return Fail();
                // The rollback counts only after the known-good build itself probes Healthy.
                if (ProbeApp(state.GoodHash, state.GoodVersion) != Health.Healthy || !Gate(false)) return Fail();
                // Only the current build reverts; the known-good fields stay unchanged.
                state.CurrentHash = state.GoodHash; state.CurrentVersion = state.GoodVersion; state.CurrentSecurity = state.GoodSecurity;
                if (!Persist(Phase.RolledBack)) return Fail();
                return true;
            }
            catch (Exception ex) { if (!Expected(ex)) throw; return Fail(); }
            finally { if (slot != null) { slot.Dispose(); slot = null; } }
        }

        /// <summary>
        /// These types turn into a poisoned false return; any other exception is rethrown to the
        /// caller.
        /// </summary>
        private static bool Expected(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is FormatException || ex is InvalidOperationException;
        }

        /// <summary>
        /// Snapshots revision, sequence, epoch, phase and manifest hash at creation. Check succeeds
        /// only if all of them are unchanged and Gate passes, and a failed Gate poisons the engine.
        /// Checked records whether the callee made at least one successful Check. After Dispose,
        /// Check returns false.
        /// </summary>
        private sealed class Guard : IOperationGuard, IDisposable
        {
            private Engine owner;
            private readonly long revision, sequence, epoch;
            private readonly Phase phase;
            private readonly string hash;
            internal bool Checked;
            internal Guard(Engine e) { owner = e; if (e.state != null) { revision = e.state.Revision; sequence = e.state.Sequence; epoch = e.state.Epoch; phase = e.state.Phase; hash = e.state.ManifestHash; } }
            public bool Check()
            {
                Engine e = owner;
                if (e == null || e.poison || e.state == null || e.state.Revision != revision || e.state.Sequence != sequence || e.state.Epoch != epoch || e.state.Phase != phase || e.state.ManifestHash != hash) return false;
                if (!e.Gate(false)) { e.Fail(); return false; }
                Checked = true; return true;
            }
            public void Dispose() { owner = null; }
        }
    }

    /// <summary>
    /// Reports a fixed unconfigured state: Configured is always false, and Status is a constant
    /// string.
    /// </summary>
    public static class ProductionUpdatePolicy
    {
        public static bool Configured { get { return false; } }
        public static string Status { get { return "UPDATE_UNCONFIGURED_WINDOWS_ACTIVATION_UNVERIFIED"; } }
    }
}
