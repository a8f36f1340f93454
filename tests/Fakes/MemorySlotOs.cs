using System;
using System.Collections.Generic;
using System.IO;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// Slot images in memory; the files outlive each lease. Create makes a fresh writable file for
    /// one candidate slot, sealing makes it read-only under the same identity, and both the signed
    /// check and a known pin require the bytes to hash to the image.
    /// </summary>
    internal sealed class MemorySlotOs : ISlotOs
    {
        private readonly Dictionary<Slot, MemoryFile> files;
        /// <summary>
        /// Acquire sets acquired once and Dispose sets closed for good; created allows one fresh
        /// slot per lease.
        /// </summary>
        private bool acquired, closed, created;
        internal MemorySlotOs(Dictionary<Slot, MemoryFile> files) { this.files = files; }

        internal static Dictionary<Slot, MemoryFile> Installed(byte[] image)
        {
            var file = new MemoryFile("slot-Installed");
            file.Write(0, image, 0, image.Length, new Open());
            // The installed image is written and then made read-only, as a sealed slot would be.
            file.Writable = false;
            return new Dictionary<Slot, MemoryFile> { { Slot.Installed, file } };
        }

        /// <summary>
        /// A lease is acquired at most once; a second Acquire throws even after Dispose.
        /// </summary>
        public void Acquire(IOperationGuard guard) { UpdateStorage.Admit(guard); if (acquired) throw new IOException("LEASE_ATTEMPTED"); acquired = true; }
        public string Identity { get { Validate(); return "slot-root"; } }
        public long FreeBytes { get { Validate(); return 1L << 40; } }
        public void Validate() { if (!acquired || closed) throw new IOException("LEASE_UNAVAILABLE"); }
        public ISlotFile Create(Slot slot, IOperationGuard guard)
        {
            Validate(); UpdateStorage.Admit(guard);
            // One candidate slot per lease, and never the installed slot.
            if (created || slot == Slot.Installed) throw new IOException("ONE_FRESH_SLOT");
            created = true;
            // Replaces any file already held for that slot.
            return files[slot] = new MemoryFile("slot-" + slot);
        }
        public ISlotFile SealAndReopen(ISlotFile writer, Image expected, IOperationGuard guard)
        {
            Validate(); UpdateStorage.Admit(guard);
            ((MemoryFile)writer).Writable = false;
            return writer;
        }
        internal static void Verify(MemoryFile file, Image image)
        {
            // Hashes the current bytes on every call, so a pin's Validate catches a change made
            // after the pin was opened.
            if (Manifest.Digest(file.Bytes) != image.Hash) throw new IOException("SIGNED_HASH");
        }
        public void VerifySigned(ISlotFile file, Image image, IOperationGuard guard) { Validate(); UpdateStorage.Admit(guard); Verify((MemoryFile)file, image); }
        public void Publish(ISlotFile file, IOperationGuard guard) { Validate(); UpdateStorage.Admit(guard); }
        public IImagePin OpenKnown(Image image, IOperationGuard guard)
        {
            Validate(); UpdateStorage.Admit(guard);
            MemoryFile file;
            // A pin needs a file for the image's slot; an unknown slot throws KNOWN_SLOT.
            if (!files.TryGetValue(image.Slot, out file)) throw new IOException("KNOWN_SLOT");
            return new Pin(file, image);
        }
        public void Dispose() { closed = true; }

        private sealed class Open : IOperationGuard { public bool Check() { return true; } }

        private sealed class Pin : IImagePin
        {
            private readonly MemoryFile file;
            private readonly Image image;
            internal Pin(MemoryFile file, Image image) { this.file = file; this.image = image; }
            public Image Image { get { return image; } }
            public void Validate() { Verify(file, image); }
            public void Dispose() { }
        }
    }
}
