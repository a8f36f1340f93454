/*
 * Acquires a one-time lease on a slot directory under a known system folder, and gives bounded
 * native file I/O and machine-scoped DPAPI protection on top of it. Acquire opens every directory
 * from the drive root down to that folder and keeps each handle in pins. It checks each one's type
 * and ancestor ACL, then exclusively creates the slot directory relative to the last pinned
 * handle. It records the slot's volume-and-index identity. Every later member calls Validate
 * first, which re-inspects all pins, the slot identity and the slot ACL. NativeFile instances
 * re-run that whole chain before each operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge.Updates
{
    // Per-process exclusive non-volume machine lease and DPAPI Machine durability.
    internal sealed class WindowsStorageOs : IStorageOs, IDisposable
    {
        /// <summary>
        /// Security descriptor given to every object Create makes. Acl later requires the resulting
        /// owner and each allow grant to pass Trusted.
        /// </summary>
        private const string Sddl = "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)";
        private SafeFileHandle root;
        /// <summary>
        /// Id of the slot directory captured once by Acquire; Validate compares the live handle's
        /// Id against it to detect replacement.
        /// </summary>
        private string identity;
        /// <summary>
        /// Drive root such as "C:\", taken from the first three characters of the validated folder
        /// path; used for the drive-type check and FreeBytes.
        /// </summary>
        private string volume;
        /// <summary>
        /// Set before any check in Acquire, so a failed acquisition cannot be retried on the same
        /// instance.
        /// </summary>
        private bool attempted;
        private bool closed;
        [DllImport("shell32.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("kernel32.dll", ExactSpelling=true, CharSet=CharSet.Unicode)]
        private static extern uint GetDriveTypeW(string root);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("ntdll.dll", ExactSpelling=true)]
        private static extern int NtCreateFile(out IntPtr handle, uint access, ref Attributes attributes, out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options, IntPtr ea, uint eaLength);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info info);
        [DllImport("advapi32.dll", SetLastError=true)]
        private static extern uint GetSecurityInfo(SafeFileHandle h, int type, uint security, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
        [DllImport("advapi32.dll")]
        private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string s, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr p);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern bool GetDiskFreeSpaceExW(string path, out ulong available, out ulong total, out ulong free);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool SetFilePointerEx(SafeFileHandle h, long move, out long result, uint method);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool ReadFile(SafeFileHandle h, byte[] b, uint count, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool WriteFile(SafeFileHandle h, byte[] b, uint count, out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool FlushFileBuffers(SafeFileHandle h);
        // Retained no-delete-share handle components from the dispatch directory to
        // the lease parent. They prevent rename/move/delete through the pinned
        // objects while replacement of the new lease root remains a typed fault.
        private readonly List<SafeFileHandle> pins = new List<SafeFileHandle>();
        /// <summary>
        /// Captures the last Win32 error right away, so the call sites with SetLastError report the
        /// failing call's code.
        /// </summary>
        private static IOException Error(string operation)
        {
            return new IOException(operation + " failed; win32=" + Marshal.GetLastWin32Error());
        }
        private static bool Trusted(SecurityIdentifier sid)
        {
            return sid != null && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
        }
        /// <summary>
        /// Checks a created object's own descriptor. The owner must pass Trusted, the DACL must
        /// exist and be marked protected, every ACE must be a non-callback CommonAce, and every
        /// allow grant must go to a trusted SID. Deny ACEs are accepted as they are.
        /// </summary>
        private static void Acl(SafeFileHandle h, bool strict)
        {
            IntPtr owner, group, dacl, sacl, descriptor;
            uint status = GetSecurityInfo(h, 1, 5, out owner, out group, out dacl, out sacl, out descriptor);
            if (status != 0) throw new IOException("handle ACL unavailable");
            try
            {
                uint length = GetSecurityDescriptorLength(descriptor);
                // Bounds the copy from native memory; a zero or oversized length is treated as
                // unusable rather than marshalled.
                if (length == 0 || length > 65536) throw new IOException("ACL size");
                byte[] sd = new byte[length];
                Marshal.Copy(descriptor, sd, 0, (int)length);
                RawSecurityDescriptor raw = new RawSecurityDescriptor(sd, 0);
                if (!strict) throw new IOException("ancestor ACL requires position");
                if (!Trusted(raw.Owner) || raw.DiscretionaryAcl == null || (raw.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0)
                    throw new IOException("untrusted owner/DACL");
                foreach (GenericAce item in raw.DiscretionaryAcl)
                {
                    CommonAce ace = item as CommonAce;
                    if (ace == null || ace.IsCallback) throw new IOException("unsupported ACL");
                    if (ace.AceQualifier != AceQualifier.AccessAllowed) continue;
                    if (!Trusted(ace.SecurityIdentifier)) throw new IOException("untrusted ACL grant");
                }
            }
            finally { LocalFree(descriptor); }
        }
        /// <summary>
        /// Returns null when an ancestor directory is acceptable, otherwise a short reason string.
        /// Only allow ACEs that are not inherit-only and name an untrusted SID are limited, to the
        /// directory mask when parent is true and the file mask otherwise. Example: an untrusted
        /// grant of 0x001200AF on the parent leaves bits 0x06 outside 0x001200A9 and yields
        /// "ace:i:mask=0x001200af"; the same grant on a non-parent passes.
        /// </summary>
        internal static string AncestorDenial(RawSecurityDescriptor descriptor, bool parent)
        {
            if (descriptor == null || !Trusted(descriptor.Owner)) return "owner";
            if (descriptor.DiscretionaryAcl == null) return "dacl:null";
            int directory = 0x001200A9, file = 0x001200AF;
            // Counts every ACE in order, including skipped ones, so the reported index matches the
            // ACE's position in the DACL.
            int index = 0;
            foreach (GenericAce item in descriptor.DiscretionaryAcl)
            {
                CommonAce ace = item as CommonAce;
                if (ace == null || ace.IsCallback) return "ace:" + index + ":unsupported";
                if ((ace.AceFlags & AceFlags.InheritOnly) == 0 && ace.AceQualifier == AceQualifier.AccessAllowed
                    && !Trusted(ace.SecurityIdentifier) && (ace.AccessMask & ~(parent ? directory : file)) != 0)
                    return "ace:" + index + ":mask=0x" + ace.AccessMask.ToString("x8");
                index++;
            }
            return null;
        }
        /// <summary>
        /// Same descriptor fetch and size bounds as Acl, but judges the result with
        /// AncestorDenial's looser rules and puts the reason in the exception.
        /// </summary>
        private static void Ancestor(SafeFileHandle h, bool parent)
        {
            IntPtr owner, group, dacl, sacl, descriptor;
            uint status = GetSecurityInfo(h, 1, 5, out owner, out group, out dacl, out sacl, out descriptor);
            if (status != 0) throw new IOException("handle ACL unavailable");
            try
            {
                uint length = GetSecurityDescriptorLength(descriptor);
                if (length == 0 || length > 65536) throw new IOException("ACL size");
                byte[] sd = new byte[length];
                Marshal.Copy(descriptor, sd, 0, (int)length);
                string denial = AncestorDenial(new RawSecurityDescriptor(sd, 0), parent);
                if (denial != null) throw new IOException("untrusted ancestor ACL " + denial);
            }
            finally { LocalFree(descriptor); }
        }
        /// <summary>
        /// Rejects closed or invalid handles and reparse points. With file true it requires a
        /// non-directory with exactly one link; otherwise it requires a directory.
        /// </summary>
        private static Info Inspect(SafeFileHandle h, bool file)
        {
            Info info;
            if (h == null || h.IsClosed || h.IsInvalid || !GetFileInformationByHandle(h, out info))
                throw Error("identity");
            if ((info.attributes & 0x400) != 0 || (file ? (info.attributes & 0x10) != 0 || info.links != 1
                : (info.attributes & 0x10) == 0)) throw new IOException("reparse/type/hardlink");
            return info;
        }
        /// <summary>
        /// Identity string is 8 hex digits of volume serial, a colon, then 16 hex digits of file
        /// index, e.g. "0000abcd:0000000100000002". It survives renames but changes if the object
        /// is replaced.
        /// </summary>
        private static string Id(SafeFileHandle h, bool file)
        {
            Info i = Inspect(h, file);
            return i.volume.ToString("x8") + ":" + i.indexHi.ToString("x8") + i.indexLo.ToString("x8");
        }
        /// <summary>
        /// Accepts only an ASCII drive letter, ":\" and 4 to 220 characters. Every component must
        /// be non-empty, not "." or "..", must not end in a dot or space, and must hold no control
        /// or reserved characters. "C:\Program Files" passes; "C:\" and "C:\a\" fail, the latter on
        /// its empty final component.
        /// </summary>
        internal static bool LocalPath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length < 4 || p.Length > 220 || !Char.IsLetter(p[0]) || p[0] > 127
                || p[1] != ':' || p[2] != '\\') return false;
            string[] parts = p.Substring(3).Split('\\');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) return false;
                foreach (char c in part) if (c < 32 || "/:\"*?<>|".IndexOf(c) >= 0) return false;
            }
            return true;
        }
        public void Acquire(IOperationGuard guard)
        {
            if (attempted || closed) throw new IOException("lease already attempted");
            attempted = true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new IOException("Windows required");
            try
            {
                // Fixed known-folder GUIDs are selected by OS bitness; the result is cross-checked
                // against the Environment folder on the next lines.
                Guid id = new Guid(Environment.Is64BitOperatingSystem ? "7c5a40ef-a0fb-4bfc-874a-c0f2e0b9fa8e" : "905e63b6-c1bf-494e-b29c-65b732d3d21a");
                IntPtr q = IntPtr.Zero; string path;
                try
                {
                    if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out q) != 0 || q == IntPtr.Zero) throw new IOException("known folder unavailable");
                    path = Marshal.PtrToStringUni(q);
                }
                finally { if (q != IntPtr.Zero) Marshal.FreeCoTaskMem(q); }
                string env = Environment.GetFolderPath((Environment.Is64BitOperatingSystem ?
                    Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles));
                // Both sources must agree, ignoring case, and the path must pass LocalPath before
                // any handle is opened.
                if (!LocalPath(path) || !String.Equals(path, env, StringComparison.OrdinalIgnoreCase)) throw new IOException("root authority mismatch");
                volume = path.Substring(0, 3);
                if (GetDriveTypeW(volume) != 3) throw new IOException("fixed disk required");
                List<string> chain = new List<string>();
                // Builds the chain root-first. For "C:\X\Y" it holds "C:\", "C:\X", "C:\X\Y";
                // GetDirectoryName of the drive root returns null and ends the loop.
                for (string current = path; current != null; current = Path.GetDirectoryName(current)) chain.Insert(0, current);
                for (int i = 0; i < chain.Count; i++)
                {
                    SafeFileHandle h = CreateFileW(chain[i], 0x20081, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                    // The handle joins pins before inspection, so Dispose closes it even when
                    // CreateFileW returned an invalid handle or a check throws. Only the last
                    // entry is judged as the parent.
                    pins.Add(h); Inspect(h, false); Ancestor(h, i == chain.Count - 1);
                }
                // Created relative to the pinned handle rather than by path, so a path swapped
                // after the checks cannot redirect it.
                root = Create(pins[pins.Count - 1], "SelnevanBridgeUpdateSlot", true, guard);
                identity = Id(root, false); Validate();
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Exclusively creates leaf as a child of the parent handle with the Sddl descriptor. The
        /// guard is consulted right before the native call. The result is accepted only if the
        /// status reports a newly created object and the handle passes Inspect and Acl. Unmanaged
        /// buffers are freed on every path.
        /// </summary>
        private static SafeFileHandle Create(SafeFileHandle parent, string leaf, bool directory, IOperationGuard guard)
        {
            IntPtr sd; uint sz;
            if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(Sddl, 1, out sd, out sz)) throw Error("SDDL");
            IntPtr name = Marshal.StringToHGlobalUni(leaf);
            IntPtr unicode = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
            try
            {
                // UNICODE_STRING lengths are in bytes: "journal.bin" (11 chars) gives length 22
                // and maximum 24, the extra two covering the terminator written by
                // StringToHGlobalUni.
                Marshal.StructureToPtr(new UnicodeName { length = (ushort)(leaf.Length * 2),
                    maximum = (ushort)((leaf.Length + 1) * 2), buffer = name }, unicode, false);
                Attributes a = new Attributes(); a.length = (uint)Marshal.SizeOf(typeof(Attributes));
                a.root = parent.DangerousGetHandle(); a.name = unicode; a.flags = 0x40; a.security = sd;
                UpdateStorage.Admit(guard);
                IntPtr h; IoStatus s;
                int nt = NtCreateFile(out h, (uint)(directory ? 0x00120087 : 0x0012019F), ref a, out s, IntPtr.Zero, 0x80, 0, 2U, (uint)(directory ? 0x00200021 : 0x00200060), IntPtr.Zero, 0);
                if (nt < 0) throw new IOException("exclusive CREATE_NEW refused NT=" + nt);
                SafeFileHandle safe = new SafeFileHandle(h, true);
                try
                {
                    // Rejects an outcome where an existing object was opened instead of created,
                    // keeping the exclusive-create guarantee.
                    if ((ulong)s.information != 2) throw new IOException("not newly acquired");
                    Inspect(safe, !directory); Acl(safe, true); return safe;
                }
                catch { safe.Dispose(); throw; }
            }
            finally { Marshal.FreeHGlobal(unicode); Marshal.FreeHGlobal(name); LocalFree(sd); }
        }
        /// <summary>
        /// Re-runs the full lease check before handing out the identity.
        /// </summary>
        public string Identity { get { Validate(); return identity; } }
        /// <summary>
        /// Called first by every lease-dependent member. It throws after Dispose or before a
        /// successful Acquire, and re-checks each pin's type and ancestor ACL, the slot identity
        /// and the slot ACL.
        /// </summary>
        public void Validate()
        {
            if (closed || root == null) throw new IOException("lease unavailable");
            // Mutable directory ACL is a typed tamper fault; parent rename/delete is pin-denied.
            for (int i = 0; i < pins.Count; i++) { Inspect(pins[i], false); Ancestor(pins[i], i == pins.Count - 1); }
            if (Id(root, false) != identity) throw new IOException("root replacement");
            Acl(root, true);
        }
        public long FreeBytes
        {
            get
            {
                // Reports bytes available to the caller on the lease volume; a value that would
                // overflow long is treated as a failure.
                Validate(); ulong a, t, f;
                if (!GetDiskFreeSpaceExW(volume, out a, out t, out f) || a > Int64.MaxValue) throw Error("free space");
                return (long)a;
            }
        }
        /// <summary>
        /// Only two fixed names exist. Since Create is exclusive, requesting the same kind again
        /// fails while that file is still present.
        /// </summary>
        public IStorageFile Create(bool journal, IOperationGuard guard)
        {
            Validate(); SafeFileHandle h = Create(root, journal ? "journal.bin" : "package.bin", false, guard);
            try { return new NativeFile(this, h); } catch { h.Dispose(); throw; }
        }
        /// <summary>
        /// File handle bound to a lease. Each operation re-validates the owning lease, the file's
        /// captured identity and its ACL before touching data.
        /// </summary>
        private sealed class NativeFile : IStorageFile, IDisposable
        {
            private readonly WindowsStorageOs owner;
            private readonly SafeFileHandle handle;
            private readonly string id;
            internal NativeFile(WindowsStorageOs o, SafeFileHandle h)
            {
                owner = o; handle = h; id = Id(h, true);
            }
            public string Identity { get { Validate(); return id; } }
            public long Length
            {
                // Joins the two 32-bit size halves: sizeHi 1 and sizeLo 16 give 4294967312.
                get { Validate(); Info i = Inspect(handle, true); return ((long)i.sizeHi << 32) | i.sizeLo; }
            }
            public void Validate()
            {
                owner.Validate(); if (Id(handle, true) != id) throw new IOException("file identity changed");
                Acl(handle, true);
            }
            private void Position(long at)
            {
                // Absolute seek; the resulting position must equal the request, and negative
                // offsets are rejected before the native call.
                Validate(); long r; if (at < 0 || !SetFilePointerEx(handle, at, out r, 0) || r != at) throw Error("seek");
            }
            private static void Bounds(byte[] b, int o, int n)
            {
                // Limits each transfer to 65536 bytes. Writing the range test as o > b.Length - n
                // avoids overflow in o + n; with length 10, o 8, n 4 it fails because 8 > 6.
                if (b == null || o < 0 || n < 0 || n > 65536 || o > b.Length - n) throw new IOException("IO bounds");
            }
            /// <summary>
            /// Reads into a fresh buffer because ReadFile takes an array from index 0. Returns the
            /// count actually read, which can be less than n and is 0 at end of file, so callers
            /// must loop.
            /// </summary>
            public int Read(long at, byte[] b, int o, int n)
            {
                Bounds(b, o, n); byte[] tmp = new byte[n]; Position(at); uint read;
                if (!ReadFile(handle, tmp, (uint)n, out read, IntPtr.Zero) || read > n) throw Error("read");
                Buffer.BlockCopy(tmp, 0, b, o, (int)read); return (int)read;
            }
            public int Write(long at, byte[] b, int o, int n, IOperationGuard guard)
            {
                // Snapshots the caller's slice before seeking. The returned count may be short, so
                // callers must check it against n.
                Bounds(b, o, n); byte[] tmp = new byte[n]; Buffer.BlockCopy(b, o, tmp, 0, n); Position(at);
                UpdateStorage.Admit(guard); uint written;
                if (!WriteFile(handle, tmp, (uint)n, out written, IntPtr.Zero) || written > n) throw Error("write");
                return (int)written;
            }
            public void Flush(IOperationGuard guard)
            {
                // Validates and consults the guard before forcing buffered data for this handle to
                // disk.
                Validate(); UpdateStorage.Admit(guard); if (!FlushFileBuffers(handle)) throw Error("flush");
            }
            public void Dispose() { handle.Dispose(); }
        }
        /// <summary>
        /// Machine-scope DPAPI with fixed entropy bytes; Unprotect must use the identical entropy,
        /// and the output is tied to this machine rather than a user.
        /// </summary>
        public byte[] Protect(byte[] bytes)
        {
            Validate();
            return ProtectedData.Protect(bytes, Encoding.ASCII.GetBytes("Selnevan.Update.Storage.1"),
                DataProtectionScope.LocalMachine);
        }
        public byte[] Unprotect(byte[] bytes)
        {
            Validate();
            return ProtectedData.Unprotect(bytes, Encoding.ASCII.GetBytes("Selnevan.Update.Storage.1"),
                DataProtectionScope.LocalMachine);
        }
        /// <summary>
        /// Marks the instance closed so Validate fails, then releases the slot handle and the pins
        /// from deepest to drive root.
        /// </summary>
        public void Dispose()
        {
            closed = true; if (root != null) root.Dispose();
            for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose();
            pins.Clear();
        }
        /// <summary>
        /// Field order must match the native object-attributes layout passed by reference to
        /// NtCreateFile.
        /// </summary>
        private struct Attributes { internal uint length; internal IntPtr root; internal IntPtr name; internal uint flags; internal IntPtr security; internal IntPtr qos; }
        /// <summary>
        /// Mirrors BY_HANDLE_FILE_INFORMATION field for field; reordering would corrupt every
        /// identity and size read.
        /// </summary>
        private struct Info { internal uint attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME created; internal System.Runtime.InteropServices.ComTypes.FILETIME accessed; internal System.Runtime.InteropServices.ComTypes.FILETIME written; internal uint volume; internal uint sizeHi; internal uint sizeLo; internal uint links; internal uint indexHi; internal uint indexLo; }
        /// <summary>
        /// The information field carries the create outcome that Create checks.
        /// </summary>
        private struct IoStatus { internal IntPtr status; internal UIntPtr information; }
        private struct UnicodeName { internal ushort length; internal ushort maximum; internal IntPtr buffer; }
    }
}
