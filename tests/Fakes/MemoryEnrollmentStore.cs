using System;
using System.IO;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// An enrollment store in memory. Journal, witness and anchor outlive each instance, so a new
    /// instance over an earlier one's files is a reopen after a restart. Appends must extend the
    /// file at its end, the anchor moves only from the expected bytes, and protection is the
    /// identity.
    /// </summary>
    internal sealed class MemoryEnrollmentStore : IProvisionableEnrollmentStore
    {
        /// <summary>
        /// Held apart from the instance so that reopens share them.
        /// </summary>
        private sealed class Files
        {
            internal readonly MemoryStream Data = new MemoryStream(), Witness = new MemoryStream();
            internal byte[] Anchor;
        }

        private readonly Files files;
        /// <summary>
        /// Marks only this instance closed; the files stay for the next reopen.
        /// </summary>
        internal bool Disposed;

        internal MemoryEnrollmentStore() { files = new Files(); }
        /// <summary>Reopens the files an earlier instance wrote.</summary>
        internal MemoryEnrollmentStore(MemoryEnrollmentStore earlier) { files = earlier.files; }

        /// <summary>
        /// The anchor, not the journal, marks the store as created.
        /// </summary>
        internal bool Exists { get { return files.Anchor != null; } }

        private MemoryStream File(bool witness) { Validate(); return witness ? files.Witness : files.Data; }

        public string Identity { get { Validate(); return "enrollment-root"; } }
        public void Validate() { if (Disposed) throw new IOException("ENROLLMENT_STORE_CLOSED"); }
        public long Length(bool witness) { return File(witness).Length; }
        public byte[] ReadAnchor() { return ReadAnchor(null); }

        public byte[] ReadAnchor(OperationGuard guard)
        {
            Validate();
            // A store with no anchor yet fails as a size error.
            if (files.Anchor == null) throw new IOException("ENROLLMENT_ANCHOR_SIZE");
            // A copy, so a caller editing the result cannot move the anchor.
            return (byte[])files.Anchor.Clone();
        }

        public void InitializeAnchor(byte[] first, OperationGuard guard)
        {
            Validate();
            // The anchor is set once; later moves go through AdvanceAnchor.
            if (files.Anchor != null) throw new IOException("ENROLLMENT_ANCHOR_EXISTS");
            files.Anchor = (byte[])first.Clone();
        }

        public void AdvanceAnchor(byte[] expected, byte[] next, OperationGuard guard)
        {
            // Compare-and-swap: the anchor moves only if it still holds expected, so a stale
            // writer gets ENROLLMENT_ANCHOR_MOVED.
            if (!KeyPublic.Equal(ReadAnchor(guard), expected)) throw new IOException("ENROLLMENT_ANCHOR_MOVED");
            files.Anchor = (byte[])next.Clone();
        }

        public byte[] Read(bool witness, long at, int count) { return Read(witness, at, count, null); }

        public byte[] Read(bool witness, long at, int count, OperationGuard guard)
        {
            byte[] all = File(witness).ToArray();
            // Count is clamped to the bytes after at: a 10-byte file with at 6 and count 8 gives
            // 4.
            int n = (int)Math.Max(0, Math.Min(count, all.Length - at));
            byte[] read = new byte[n];
            Buffer.BlockCopy(all, (int)at, read, 0, n);
            return read;
        }

        public int Append(bool witness, long at, byte[] bytes, OperationGuard guard)
        {
            MemoryStream file = File(witness);
            // Writes only extend the file. A 40-byte file accepts an append only at 40, so
            // overwriting or leaving a gap throws.
            if (at != file.Length) throw new IOException("ENROLLMENT_APPEND_OFFSET");
            file.Position = at;
            file.Write(bytes, 0, bytes.Length);
            return bytes.Length;
        }

        /// <summary>
        /// Writes are visible at once, so flushing only checks that the instance is open.
        /// </summary>
        public void Flush(bool witness, OperationGuard guard) { Validate(); }
        /// <summary>
        /// Protection is the identity, so the stored bytes are the plain bytes.
        /// </summary>
        public byte[] Protect(byte[] bytes) { Validate(); return (byte[])bytes.Clone(); }
        public byte[] Unprotect(byte[] bytes) { Validate(); return (byte[])bytes.Clone(); }
        public void Dispose() { Disposed = true; }
    }
}
