using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// A journal store in memory. The file outlives each IJournalOs, so a new instance over the same
    /// file is a reopen after a restart. Create refuses an existing file and open a missing one;
    /// protection is the identity.
    /// </summary>
    internal sealed class MemoryJournalOs : IJournalOs
    {
        internal MemoryFile File;
        private bool acquired, closed;
        internal MemoryJournalOs() { }
        /// <summary>Reopens the file an earlier instance created.</summary>
        internal MemoryJournalOs(MemoryJournalOs earlier) { File = earlier.File; }
        public void Acquire(bool create, IOperationGuard guard)
        {
            UpdateStorage.Admit(guard);
            if (acquired || (create && File != null) || (!create && File == null)) throw new IOException("JOURNAL_STORE_STATE");
            if (create) File = new MemoryFile("journal.bin");
            acquired = true;
        }
        public string Identity { get { Validate(); return "journal-root"; } }
        public long FreeBytes { get { Validate(); return 1L << 40; } }
        public void Validate() { if (!acquired || closed) throw new IOException("LEASE_UNAVAILABLE"); }
        public IStorageFile Open(bool create, IOperationGuard guard) { Validate(); UpdateStorage.Admit(guard); return File; }
        public byte[] Protect(byte[] b) { Validate(); return (byte[])b.Clone(); }
        public byte[] Unprotect(byte[] b) { Validate(); return (byte[])b.Clone(); }
        public void Dispose() { closed = true; }
    }
}
