using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// The worker's data root in memory: the SelnevanBridgeSourceData folder under C:\ProgramData,
    /// its files by name. As on NTFS, a rename that replaces a file with a handle still open on it is
    /// refused. FailWrite makes writes fail, as a full disk would.
    /// </summary>
    internal sealed class MemoryDataRootOs : IDataRootOs
    {
        /// <summary>
        /// Open counts the handles not yet disposed, and Replace checks it before renaming.
        /// </summary>
        sealed class Node { internal string Id; internal bool Directory; internal byte[] Bytes; internal int Open; }
        sealed class Handle : DataRootHandle
        {
            internal readonly Node Node;
            bool closed;
            internal Handle(Node node) { Node = node; node.Open++; }
            /// <summary>
            /// The closed flag makes a second Dispose do nothing, so Open drops only once per
            /// handle.
            /// </summary>
            public override void Dispose() { if (!closed) { closed = true; Node.Open--; } }
        }
        /// <summary>
        /// Built once, so every Inspect reports the same descriptor bytes for both files and
        /// directories.
        /// </summary>
        static readonly byte[] Security = Descriptor("O:SYG:SYD:P(A;;FA;;;SY)(A;;FA;;;BA)");
        readonly Node folder = new Node { Id = "folder", Directory = true };
        readonly Dictionary<string, Node> files = new Dictionary<string, Node>();
        internal bool FailWrite;
        /// <summary>
        /// Gives file ids in order: context.bin is file0, checkpoint.bin is file1, and each created
        /// file takes the next number.
        /// </summary>
        int next;
        internal MemoryDataRootOs(byte[] context, byte[] checkpoint) { Add("context.bin", context); Add("checkpoint.bin", checkpoint); }
        void Add(string name, byte[] bytes) { files[name] = new Node { Id = "file" + next++, Bytes = bytes }; }
        static byte[] Descriptor(string sddl) { var d = new RawSecurityDescriptor(sddl); var b = new byte[d.BinaryLength]; d.GetBinaryForm(b, 0); return b; }
        static Node Of(DataRootHandle h) { return ((Handle)h).Node; }
        public void RequireWorker() { }
        public string ProgramData() { return @"C:\ProgramData"; }
        public uint DriveType(string drive) { return 3; }
        /// <summary>
        /// Each call makes a new node that is not stored, so its identity is just the path it was
        /// given.
        /// </summary>
        public DataRootHandle OpenAncestor(string path) { return new Handle(new Node { Id = path, Directory = true }); }
        public DataRootHandle Open(DataRootHandle parent, string leaf, bool directory, bool create, uint access, uint share, string descriptor, Budget budget, IControlPermit permit)
        {
            // Every directory open returns the one folder node, whatever the leaf.
            if (directory) return new Handle(folder);
            if (create && files.ContainsKey(leaf)) throw new IOException("ROOT_NT_OPEN_C0000035");
            // The new empty file falls through to the lookup below and comes back open.
            if (create) Add(leaf, new byte[0]);
            Node node;
            if (!files.TryGetValue(leaf, out node)) throw new IOException("ROOT_NT_OPEN_C0000034");
            return new Handle(node);
        }
        public void RequireAbsent(DataRootHandle root, string leaf, Budget budget, IControlPermit permit) { if (files.ContainsKey(leaf)) throw new IOException("ROOT_UNCERTAIN_TEMP"); }
        public DataRootFacts Inspect(DataRootHandle handle)
        {
            Node n = Of(handle);
            return new DataRootFacts { Identity = n.Id, Directory = n.Directory, Links = 1, Length = n.Directory ? 0 : n.Bytes.Length, Security = Security };
        }
        public byte[] Read(DataRootHandle handle, int count, Budget budget, IControlPermit permit)
        {
            // The result is always count bytes: a shorter file is padded with zeros and a longer
            // one is cut. Reading 4 bytes of {2} gives {2,0,0,0}.
            byte[] b = new byte[count], bytes = Of(handle).Bytes;
            Buffer.BlockCopy(bytes, 0, b, 0, Math.Min(count, bytes.Length));
            return b;
        }
        public void WriteFlush(DataRootHandle handle, byte[] bytes, Budget budget, IControlPermit permit)
        {
            if (FailWrite) throw new IOException("root write refused win32=112");
            // Cloning means later changes to the caller's array do not change the stored file.
            Of(handle).Bytes = (byte[])bytes.Clone();
        }
        public void Replace(DataRootHandle temporary, DataRootHandle root, string leaf, Budget budget, IControlPermit permit)
        {
            Node target;
            if (files.TryGetValue(leaf, out target) && target.Open > 0) throw new IOException("ROOT_RENAME_C0000022");
            // The checkpoint.next name is dropped whatever the leaf, and the old target node
            // leaves the map.
            files.Remove("checkpoint.next");
            files[leaf] = Of(temporary);
        }
        public void Discard(DataRootHandle temporary)
        {
            Node node;
            // The node must match, so discarding some other handle leaves checkpoint.next in
            // place.
            if (files.TryGetValue("checkpoint.next", out node) && node == Of(temporary)) files.Remove("checkpoint.next");
        }
    }
}
