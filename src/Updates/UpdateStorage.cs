using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selnevan.Bridge.Updates
{
    /// <summary>
    /// The reporting-only update store over one exclusive IStorageOs lease: a protected journal
    /// record (IJournal) and one capped package stage (IStaging). The static helpers are the
    /// guard and read primitives every storage caller shares.
    /// </summary>
    internal sealed class UpdateStorage : IJournal, IStaging, IDisposable
    {
        private const int Frame = 4096;
        private const long Reserve = 1048576;
        private IStorageOs os;
        private IStorageFile journal;
        private Stage stage;
        private string rootId;
        private string journalId;
        private Record head;
        private bool held;
        private bool closed;
        private bool closeFailed;

        /// <summary>
        /// Throws when the guard is missing or refuses, so a revoked operation stops before its
        /// next step.
        /// </summary>
        internal static void Admit(IOperationGuard guard)
        {
            // A null guard counts as revoked.
            if (guard == null || !guard.Check()) throw new IOException("UPDATE_GUARD_REVOKED");
        }

        /// <summary>
        /// Fills the whole buffer from the given offset in transfers of at most 64 KiB; a zero or
        /// oversized count is a short read.
        /// </summary>
        internal static void ReadExact(IStorageFile file, long at, byte[] buffer)
        {
            if (file == null || buffer == null || at < 0) throw new IOException("STORAGE_READ_INPUT");
            int offset = 0;
            while (offset < buffer.Length)
            {
                int wanted = Math.Min(65536, buffer.Length - offset);
                int n = file.Read(at + offset, buffer, offset, wanted);
                // A zero-byte read counts as short, so a file shorter than the buffer throws
                // instead of looping forever.
                if (n < 1 || n > wanted) throw new IOException("STORAGE_SHORT_READ");
                offset += n;
            }
        }

        /// <summary>
        /// Acquires the lease, creates the journal file and commits the seed record; any failure
        /// closes what was opened.
        /// </summary>
        internal UpdateStorage(IStorageOs storage, Record seed)
        {
            os = storage;
            // On any failure the store is marked held before closing, so the Live guard already
            // reports false.
            try
            {
                if (os == null || seed == null || seed.Revision != 0) throw new IOException("STORAGE_INPUT");
                Live live = new Live(this);
                os.Acquire(live);
                rootId = os.Identity;
                journal = os.Create(true, live);
                journalId = journal.Identity;
                // The journal must start empty, and the volume must have room for the reserve plus
                // one frame.
                if (journal.Length != 0 || os.FreeBytes < Reserve + Frame) throw new IOException("STORAGE_NOT_FRESH");
                Write(seed.Copy(), live);
            }
            catch { held = true; CloseOnly.Try(this); throw; }
        }

        private void Custody()
        {
            // Any failure in Read, Commit or Create sets held, and nothing clears it, so every
            // later operation through here fails.
            if (held || closed) throw new IOException("STORAGE_HOLD");
            UpdateDiag.Add(ref UpdateDiag.StorageValidates);
            os.Validate(); journal.Validate();
            // Identities recorded at construction; a replaced root or journal file fails custody.
            if (os.Identity != rootId || journal.Identity != journalId) throw new IOException("STORAGE_CUSTODY");
        }

        private static byte[] Encode(Record r, string root, string file)
        {
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m, Encoding.UTF8))
            {
                // The record carries the store's root and journal identities, so Decode rejects a
                // frame copied from another store. A null hash is written as an empty string and
                // read back as null, so the two cannot be told apart.
                w.Write("Selnevan.UpdateStorage.1"); w.Write(root); w.Write(file);
                w.Write(r.Revision); w.Write(r.Sequence); w.Write(r.Floor); w.Write(r.LastTime); w.Write(r.Epoch);
                w.Write((int)r.Phase); w.Write(r.ManifestHash ?? string.Empty);
                w.Write(r.CurrentHash ?? string.Empty); w.Write(r.GoodHash ?? string.Empty);
                w.Write(r.CurrentVersion); w.Write(r.CurrentSecurity); w.Write(r.GoodVersion); w.Write(r.GoodSecurity);
                w.Flush(); return m.ToArray();
            }
        }

        private Record Decode(byte[] plain)
        {
            using (MemoryStream m = new MemoryStream(plain, false))
            using (BinaryReader r = new BinaryReader(m, Encoding.UTF8))
            {
                if (r.ReadString() != "Selnevan.UpdateStorage.1" || r.ReadString() != rootId || r.ReadString() != journalId) throw new IOException("STORAGE_SCOPE");
                Record x = new Record();
                x.Revision = r.ReadInt64(); x.Sequence = r.ReadInt64(); x.Floor = r.ReadInt64(); x.LastTime = r.ReadInt64(); x.Epoch = r.ReadInt64();
                x.Phase = (Phase)r.ReadInt32(); x.ManifestHash = r.ReadString();
                x.CurrentHash = r.ReadString(); x.GoodHash = r.ReadString();
                x.CurrentVersion = r.ReadInt64(); x.CurrentSecurity = r.ReadInt64(); x.GoodVersion = r.ReadInt64(); x.GoodSecurity = r.ReadInt64();
                if (x.ManifestHash.Length == 0) x.ManifestHash = null;
                if (x.CurrentHash.Length == 0) x.CurrentHash = null;
                if (x.GoodHash.Length == 0) x.GoodHash = null;
                // Trailing bytes or an undefined Phase value reject the record.
                if (m.Position != m.Length || !Enum.IsDefined(typeof(Phase), x.Phase)) throw new IOException("STORAGE_ENCODING");
                return x;
            }
        }

        /// <summary>
        /// One fixed 4096-byte frame at offset 0: a 4-byte cipher length, the cipher, zero
        /// padding. The record is read back and must match before it becomes the head.
        /// </summary>
        private void Write(Record next, IOperationGuard guard)
        {
            Custody();
            byte[] cipher = os.Protect(Encode(next, rootId, journalId));
            // The cipher must fit in the frame after the 4-byte length prefix: 1 to 4092 bytes.
            if (cipher == null || cipher.Length < 1 || cipher.Length > Frame - 4) throw new IOException("STORAGE_CIPHER");
            byte[] frame = new byte[Frame];
            // The length is written and read with BitConverter, so both sides use the host byte
            // order.
            Buffer.BlockCopy(BitConverter.GetBytes(cipher.Length), 0, frame, 0, 4);
            Buffer.BlockCopy(cipher, 0, frame, 4, cipher.Length);
            Admit(guard);
            if (journal.Write(0, frame, 0, Frame, guard) != Frame) throw new IOException("STORAGE_WRITE");
            journal.Flush(guard);
            // The head is cleared before the readback, so a failed readback leaves no head and
            // every later Commit fails with STORAGE_CHANGED.
            head = null;
            Record read = Load();
            if (!next.Same(read)) throw new IOException("STORAGE_READBACK");
            head = read;
        }

        private Record Load()
        {
            Custody();
            if (journal.Length != Frame) throw new IOException("STORAGE_LENGTH");
            byte[] frame = new byte[Frame];
            ReadExact(journal, 0, frame);
            int length = BitConverter.ToInt32(frame, 0);
            if (length < 1 || length > Frame - 4) throw new IOException("STORAGE_FRAME");
            // Every byte after the cipher must be zero.
            for (int i = 4 + length; i < Frame; i++) if (frame[i] != 0) throw new IOException("STORAGE_PADDING");
            byte[] cipher = new byte[length];
            Buffer.BlockCopy(frame, 4, cipher, 0, length);
            UpdateDiag.Add(ref UpdateDiag.Unprotects);
            byte[] plain = os.Unprotect(cipher);
            if (plain == null || plain.Length > 2048) throw new IOException("STORAGE_PLAIN");
            Record r = Decode(plain);
            // Custody is checked again after the unprotect, so a root or journal swapped during
            // the read is caught.
            Custody();
            return r;
        }

        /// <summary>
        /// Returns a private copy of the durable record, or null once anything failed; a failure
        /// holds the store for good.
        /// </summary>
        public Record Read()
        {
            lock (this)
            {
                try
                {
                    Record r = Load();
                    // A durable record that differs from the last one written or read back is an
                    // outside change and holds the store.
                    if (head != null && !head.Same(r)) throw new IOException("STORAGE_CHANGED");
                    // Returning a copy keeps callers from changing the head.
                    return r.Copy();
                }
                catch { held = true; return null; }
            }
        }

        /// <summary>
        /// Commits only at the expected revision and only the next revision; a stale revision
        /// returns false without writing.
        /// </summary>
        public bool Commit(long expectedRevision, Record next, IOperationGuard guard)
        {
            lock (this)
            {
                try
                {
                    Admit(guard);
                    Record current = Load();
                    if (head == null || !head.Same(current)) throw new IOException("STORAGE_CHANGED");
                    // A stale revision returns false without setting held and without writing.
                    if (current.Revision != expectedRevision) return false;
                    // The MaxValue check keeps expectedRevision + 1 from overflowing.
                    if (next == null || expectedRevision == long.MaxValue || next.Revision != expectedRevision + 1) throw new IOException("STORAGE_REVISION");
                    Write(next.Copy(), guard);
                    Admit(guard);
                    return true;
                }
                catch { held = true; return false; }
            }
        }

        /// <summary>
        /// One stage per store, capped at 8 MiB, with the volume reserve kept free.
        /// </summary>
        public IStage Create(long cap, IOperationGuard guard)
        {
            lock (this)
            {
                // Unlike Read and Commit, a failure here both holds the store and rethrows.
                try
                {
                    Admit(guard);
                    // The stage field is cleared only by Dispose, so each store allows one stage
                    // for its lifetime.
                    if (stage != null || cap < 1 || cap > Manifest.MaxPackage) throw new IOException("STAGE_SCOPE");
                    Custody();
                    // The free space must cover the whole cap plus the reserve.
                    if (os.FreeBytes < cap + Reserve) throw new IOException("STAGE_RESERVE");
                    IStorageFile file = os.Create(false, guard);
                    // If the file is not empty, the Stage constructor throws and the new file is
                    // closed here.
                    try { stage = new Stage(this, file, cap); }
                    catch { CloseOnly.Try(file); throw; }
                    Admit(guard);
                    return stage;
                }
                catch { held = true; throw; }
            }
        }

        internal bool CloseFailed { get { return closeFailed; } }

        /// <summary>
        /// Closes the stage, the journal and the lease even if one fails; a failure is
        /// remembered in CloseFailed and thrown.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (closed) return;
                // Setting held too makes the Live guard report false from here on.
                closed = held = true;
                Stage s = stage; IStorageFile j = journal; IStorageOs o = os;
                stage = null; journal = null; os = null;
                // All three closes run even if an earlier one fails.
                bool a = CloseOnly.Try(s), b = CloseOnly.Try(j), c = CloseOnly.Try(o);
                closeFailed = !a || !b || !c;
                if (closeFailed) throw new IOException("STORAGE_CLOSE_HOLD");
            }
        }

        private sealed class Live : IOperationGuard
        {
            private readonly UpdateStorage owner;
            internal Live(UpdateStorage value) { owner = value; }
            public bool Check() { return !owner.held && !owner.closed; }
        }

        /// <summary>
        /// The package file as a seekable stream. Writes land at the current position, never past
        /// the cap, and stop once sealed; guarded writes also admit the caller's guard.
        /// </summary>
        private sealed class Stage : IStage, IGuardedStage
        {
            private readonly UpdateStorage owner;
            private readonly IStorageFile file;
            private readonly string id;
            private readonly long cap;
            private readonly PackageStream stream;
            private bool isSealed;
            private bool closed;

            internal Stage(UpdateStorage o, IStorageFile f, long limit)
            {
                owner = o; file = f; cap = limit; id = f.Identity;
                // A stage file must start empty.
                if (f.Length != 0) throw new IOException("STAGE_NOT_FRESH");
                stream = new PackageStream(this);
            }

            public Stream Bytes { get { Custody(); return stream; } }

            private void Custody()
            {
                if (closed) throw new IOException("STAGE_CLOSED");
                owner.Custody(); file.Validate();
                if (file.Identity != id) throw new IOException("STAGE_REPLACED");
            }

            internal long Length { get { Custody(); return file.Length; } }

            internal int ReadAt(long at, byte[] b, int offset, int count)
            {
                Custody();
                return file.Read(at, b, offset, Math.Min(count, 65536));
            }

            internal void WriteAt(long at, byte[] b, int offset, int count, IOperationGuard guard)
            {
                Custody();
                if (isSealed) throw new IOException("STAGE_SEALED");
                // Writes only append: at must equal the current file length, so there are no gaps
                // or overwrites, and the end must stay within the cap.
                if (at < 0 || count < 0 || at + count > cap || at != file.Length) throw new IOException("STAGE_CAP");
                int done = 0;
                while (done < count)
                {
                    int n = Math.Min(65536, count - done);
                    Admit(guard);
                    if (file.Write(at + done, b, offset + done, n, guard) != n) throw new IOException("STAGE_SHORT_WRITE");
                    done += n;
                }
            }

            public void Write(byte[] b, int offset, int count, IOperationGuard guard)
            {
                Admit(guard);
                stream.Write(b, offset, count, guard);
                Admit(guard);
            }

            /// <summary>
            /// The file must hold exactly the declared length and hash; after sealing no write is
            /// accepted.
            /// </summary>
            public void Seal(long length, string hash, IOperationGuard guard)
            {
                Admit(guard);
                // The file must already be exactly the declared length before hashing.
                if (length < 1 || length > cap || Length != length) throw new IOException("STAGE_SEAL_LENGTH");
                byte[] buffer = new byte[65536]; long at = 0;
                using (SHA256 sha = SHA256.Create())
                {
                    while (at < length)
                    {
                        Admit(guard);
                        // For example, a 100000-byte package is hashed as one 65536-byte read,
                        // then one 34464-byte read.
                        int wanted = (int)Math.Min(buffer.Length, length - at);
                        int n = ReadAt(at, buffer, 0, wanted);
                        if (n < 1 || n > wanted) throw new IOException("STAGE_SEAL_SHORT");
                        sha.TransformBlock(buffer, 0, n, buffer, 0); at += n;
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    // The hash is compared as lowercase hex with no separators, so an uppercase
                    // hash never matches.
                    if (BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant() != hash) throw new IOException("STAGE_SEAL_HASH");
                }
                // The length is checked again after hashing, so bytes added during the hash fail
                // the seal.
                if (Length != length) throw new IOException("STAGE_SEAL_CHANGED");
                isSealed = true;
                Admit(guard);
            }

            public void FlushDurable(IOperationGuard guard)
            {
                Admit(guard); Custody(); file.Flush(guard); Admit(guard);
            }

            public void Dispose()
            {
                if (closed) return;
                closed = true;
                file.Dispose();
            }

            private sealed class PackageStream : Stream
            {
                private readonly Stage owner;
                private long position;
                internal PackageStream(Stage o) { owner = o; }
                public override bool CanRead { get { return true; } }
                public override bool CanSeek { get { return true; } }
                public override bool CanWrite { get { return true; } }
                public override long Length { get { return owner.Length; } }
                public override long Position
                {
                    get { return position; }
                    // Position may be set up to the cap, past the current length, but WriteAt only
                    // accepts writes at the current end.
                    set { if (value < 0 || value > owner.cap) throw new IOException("STAGE_SEEK"); position = value; }
                }
                public override void Flush() { }
                public override int Read(byte[] buffer, int offset, int count)
                {
                    if (buffer == null || offset < 0 || count < 0 || offset > buffer.Length - count) throw new IOException("STAGE_READ_BOUNDS");
                    long left = owner.Length - position;
                    // Reads stop at the current file length.
                    if (left <= 0 || count == 0) return 0;
                    int n = owner.ReadAt(position, buffer, offset, (int)Math.Min(count, left));
                    if (n < 0) throw new IOException("STAGE_READ");
                    position += n; return n;
                }
                // Writes go through IGuardedStage.Write, which carries the caller's guard.
                public override void Write(byte[] buffer, int offset, int count) { throw new IOException("STAGE_GUARD_REQUIRED"); }
                internal void Write(byte[] buffer, int offset, int count, IOperationGuard guard)
                {
                    if (buffer == null || offset < 0 || count < 0 || offset > buffer.Length - count) throw new IOException("STAGE_WRITE_BOUNDS");
                    owner.WriteAt(position, buffer, offset, count, guard);
                    // Position advances only after the whole write succeeded.
                    position += count;
                }
                public override long Seek(long offset, SeekOrigin origin)
                {
                    // An End seek is relative to the current file length.
                    long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : owner.Length + offset;
                    Position = target; return position;
                }
                public override void SetLength(long value) { throw new IOException("STAGE_SET_LENGTH"); }
            }
        }
    }

    /// <summary>
    /// No local evidence is configured for the reporting-only endpoint, so no lease is ever
    /// handed out.
    /// </summary>
    internal sealed class UnconfiguredEvidenceSource : ILocalEvidenceSource
    {
        public EvidenceLease Acquire() { return null; }
    }

    /// <summary>
    /// Each Create hands out a fresh Windows storage lease; the store acquires it.
    /// </summary>
    internal sealed class WindowsUpdateStorageFactory : IUpdateStorageFactory
    {
        public IStorageOs Create() { return new WindowsStorageOs(); }
    }
}
