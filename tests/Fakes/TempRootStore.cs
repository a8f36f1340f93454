using System;
using System.Collections.Generic;
using System.IO;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// IRootStore over a real temporary directory, through the product's own RootJournal: the
    /// fake is only the file layer (RootAccess) below it. Identities are handed out per created
    /// file and survive across leases; Protect is the identity (no DPAPI here).
    /// </summary>
    internal sealed class TempRootStore : IRootStore
    {
        /// <summary>
        /// Keyed by full child path with ordinal comparison and shared by every lease from this
        /// store, so identities persist across Acquire and Open.
        /// </summary>
        private readonly Dictionary<string, string> ids = new Dictionary<string, string>(StringComparer.Ordinal);
        private int next;

        public IRootLease Acquire(string path)
        {
            // Acquisition needs the directory to be absent; an existing root refuses, as an
            // exclusive acquisition would.
            if (Directory.Exists(path)) throw new InvalidOperationException("EXCLUSIVE_ROOT_ACQUISITION_FAILED");
            Directory.CreateDirectory(path);
            return new RootJournal(new Access(this, path), true);
        }
        public IRootLease Open(string path) { return new RootJournal(new Access(this, path), false); }

        private sealed class Access : RootAccess
        {
            private readonly TempRootStore store;
            private readonly string path;
            internal Access(TempRootStore store, string path)
            {
                if (!Directory.Exists(path)) throw new DirectoryNotFoundException("ROOT_MISSING");
                // The full path is stored, so Name and the ids map build the same key for the same
                // file.
                this.store = store; this.path = System.IO.Path.GetFullPath(path);
            }
            private string Name(string name) { return SafePaths.Child(path, name); }
            internal override string Path { get { return path; } }
            internal override string Identity { get { return "root:" + path.Length; } }
            internal override void Validate() { if (!Directory.Exists(path)) throw new InvalidOperationException("ROOT_IDENTITY_CHANGED"); }
            internal override bool Exists(string name) { return File.Exists(Name(name)); }
            internal override void Create(string name, byte[] data)
            {
                Validate();
                // CreateNew throws if the file exists, so Create never overwrites.
                using (FileStream output = new FileStream(Name(name), FileMode.CreateNew, FileAccess.Write))
                {
                    string id = "file:" + (++store.next);
                    store.ids[Name(name)] = id;
                    CreatedFiles.Add(name, id);
                    output.Write(data, 0, data.Length);
                }
            }
            internal override byte[] Read(string name) { Validate(); return File.ReadAllBytes(Name(name)); }
            /// <summary>
            /// FileIdentity runs first, so a missing file throws FILE_MISSING instead of being
            /// created by WriteAllBytes.
            /// </summary>
            internal override void Rewrite(string name, byte[] data) { FileIdentity(name); File.WriteAllBytes(Name(name), data); }
            internal override string FileIdentity(string name)
            {
                string id;
                if (!File.Exists(Name(name))) throw new FileNotFoundException("FILE_MISSING");
                // A file this store did not create gets an identity of its own, as a foreign file would.
                if (!store.ids.TryGetValue(Name(name), out id)) store.ids[Name(name)] = id = "file:" + (++store.next);
                return id;
            }
            internal override void Delete(string name, string identity)
            {
                // Deletes only the file the caller identified; a file replaced under the same name
                // carries another identity and refuses.
                if (FileIdentity(name) != identity) throw new InvalidOperationException("FILE_IDENTITY_CHANGED");
                // The identity goes with the file, so a later file of the same name gets a new
                // one.
                File.Delete(Name(name)); store.ids.Remove(Name(name));
            }
            internal override byte[] Protect(byte[] value) { return (byte[])value.Clone(); }
            internal override byte[] Unprotect(byte[] value) { return (byte[])value.Clone(); }
            internal override bool RemoveEmptyRoot()
            {
                // The directory is removed only when empty; a root that still holds entries
                // returns false.
                if (Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path, false);
                return !Directory.Exists(path);
            }
            public override void Dispose() { }
        }
    }
}
