using System;
using System.Collections.Generic;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// A file in memory with a stable identity and a content version that moves on every write.
    /// TearNextWrite = n makes the next write store only its first n bytes and then fail, as a crash
    /// in the middle of a write would.
    /// </summary>
    internal sealed class MemoryFile : ISlotFile, IStorageContentVersion
    {
        private readonly string id;
        private byte[] bytes = new byte[0];
        private long version;
        internal bool Writable = true;
        internal int TearNextWrite = -1;
        internal MemoryFile(string identity) { id = identity; }
        /// <summary>
        /// A copy, so a test cannot change stored content without going through Write.
        /// </summary>
        internal byte[] Bytes { get { return (byte[])bytes.Clone(); } }
        public string Identity { get { return id; } }
        public long Length { get { return bytes.Length; } }
        public string ContentVersion { get { return version.ToString(); } }
        public void Validate() { }
        public int Read(long at, byte[] b, int offset, int count)
        {
            // A read at the end returns 0, and one that crosses the end returns what exists:
            // length 10, at 8, count 5 gives 2.
            int n = (int)Math.Max(0, Math.Min(count, bytes.Length - at));
            Buffer.BlockCopy(bytes, (int)at, b, offset, n);
            return n;
        }
        public int ReadGuarded(long at, byte[] b, int offset, int count, IOperationGuard guard) { UpdateStorage.Admit(guard); return Read(at, b, offset, count); }
        public int Write(long at, byte[] b, int offset, int count, IOperationGuard guard)
        {
            // The read-only check comes before the guard, so a sealed file refuses a write
            // whatever the guard says.
            if (!Writable) throw new IOException("READ_ONLY");
            UpdateStorage.Admit(guard);
            // The version moves even on a torn write, so a half-written file never keeps the
            // version of its earlier contents.
            version++;
            // With TearNextWrite = 3 and count 10, 3 bytes are stored and TORN_WRITE follows; the
            // setting resets, so only one write tears.
            int n = TearNextWrite >= 0 ? Math.Min(TearNextWrite, count) : count;
            // A write past the end grows the file, and Array.Resize leaves any gap zero-filled.
            if (at + n > bytes.Length) Array.Resize(ref bytes, (int)(at + n));
            Buffer.BlockCopy(b, offset, bytes, (int)at, n);
            if (TearNextWrite >= 0) { TearNextWrite = -1; throw new IOException("TORN_WRITE"); }
            return n;
        }
        public void Flush(IOperationGuard guard) { UpdateStorage.Admit(guard); }
        public void Dispose() { }
    }

    /// <summary>One storage lease in memory: each file kind is created once, protection is the identity.</summary>
    internal sealed class MemoryStorageOs : IStorageOs
    {
        /// <summary>
        /// Keyed by the journal flag: true holds the journal file, false the package file.
        /// </summary>
        internal readonly Dictionary<bool, MemoryFile> Files = new Dictionary<bool, MemoryFile>();
        private bool acquired, closed;
        public void Acquire(IOperationGuard guard) { UpdateStorage.Admit(guard); if (acquired) throw new IOException("LEASE_ATTEMPTED"); acquired = true; }
        public string Identity { get { Validate(); return "storage-root"; } }
        public void Validate() { if (!acquired || closed) throw new IOException("LEASE_UNAVAILABLE"); }
        public long FreeBytes { get { Validate(); return 1L << 40; } }
        public IStorageFile Create(bool journal, IOperationGuard guard)
        {
            Validate(); UpdateStorage.Admit(guard);
            // Each kind is created once per lease; a second Create for it throws EXISTS.
            if (Files.ContainsKey(journal)) throw new IOException("EXISTS");
            return Files[journal] = new MemoryFile(journal ? "journal.bin" : "package.bin");
        }
        /// <summary>
        /// Protection is a plain copy, so protected bytes equal the input.
        /// </summary>
        public byte[] Protect(byte[] bytes) { Validate(); return (byte[])bytes.Clone(); }
        public byte[] Unprotect(byte[] bytes) { Validate(); return (byte[])bytes.Clone(); }
        public void Dispose() { closed = true; }
    }
}
