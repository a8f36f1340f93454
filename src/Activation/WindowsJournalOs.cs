/*
 * Locates a machine-wide directory store under the Program Files folder and holds it open for a
 * helper process. It then serves a single journal file inside that store. Acquire walks every
 * ancestor directory from the drive root down, holding each one open as a pin. It checks each
 * pin's type and ACL, then opens or creates the store leaf relative to the last pin with a fixed
 * private ACL. Validate re-checks the pins and the leaf identity on each use, and rechecks ACLs at
 * most once per AclWindowMs on a shared stopwatch. NativeFile adds the same checks per file, plus
 * bounded positioned I/O and a write counter; Protect and Unprotect wrap machine-scope DPAPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Activation
{
    /// <summary>
    /// Each instance owns one store selected by storeKind and may call Acquire once; Exists is a
    /// separate read-only probe that does not use the lease state.
    /// </summary>
    internal sealed class WindowsJournalOs : IJournalOs, IDisposable
    {
        /// <summary>
        /// P/Invoke signatures for the Win32 and NT calls used below; the struct parameters must
        /// match the native layouts declared at the end of the class.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern int SHGetKnownFolderPath(
            ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)] static extern uint GetDriveTypeW(string root);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateFileW(
            string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("ntdll.dll", ExactSpelling = true)] static extern int NtCreateFile(out IntPtr handle, uint access, ref Attributes attributes,
            out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options, IntPtr ea, uint eaLength);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info info);
        [DllImport("advapi32.dll", SetLastError = true)] static extern uint GetSecurityInfo(SafeFileHandle h, int type, uint security,
            out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
        [DllImport("advapi32.dll")] static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
            string s, uint revision, out IntPtr descriptor, out uint size);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr p);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetDiskFreeSpaceExW(
            string path, out ulong available, out ulong total, out ulong free);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetFilePointerEx(SafeFileHandle h, long move, out long result, uint method);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadFile(SafeFileHandle h, byte[] b, uint count, out uint read, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool WriteFile(SafeFileHandle h, byte[] b, uint count, out uint written, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool FlushFileBuffers(SafeFileHandle h);

        /// <summary>
        /// Kind 0 falls through every comparison in StoreLeaf and ProtectionPurpose, so it selects
        /// the activation journal names; the factories below pick kinds 1 to 5.
        /// </summary>
        internal WindowsJournalOs() : this(0) { }
        readonly int storeKind;
        private WindowsJournalOs(int kind) { storeKind = kind; }
        internal static WindowsJournalOs InitialBinding() { return new WindowsJournalOs(4); }
        internal static WindowsJournalOs LocalInitialize() { return new WindowsJournalOs(5); }
        internal static WindowsJournalOs StartupContext() { return new WindowsJournalOs(3); }
        internal static WindowsJournalOs LocalAnchor() { return new WindowsJournalOs(1); }
        internal static WindowsJournalOs HeadPublication() { return new WindowsJournalOs(2); }
        /// <summary>
        /// Directory name created under the Program Files folder; each kind gets its own leaf, so
        /// stores never share a directory.
        /// </summary>
        internal string StoreLeaf { get {
            return storeKind == 5 ? "SelnevanBridgeLocalInitialize"
                : storeKind == 4 ? "SelnevanBridgeInitialBinding"
                : storeKind == 3 ? "SelnevanBridgeStartupContext"
                : storeKind == 2 ? "SelnevanBridgePublishedHead"
                : storeKind == 1 ? "SelnevanBridgeLocalAnchor" : "SelnevanBridgeActivationJournal"; } }
        /// <summary>
        /// Used as DPAPI entropy, so a blob protected under one kind cannot be unprotected under
        /// another.
        /// </summary>
        internal string ProtectionPurpose { get {
            return storeKind == 5 ? "Selnevan.LocalInitialize.DPAPI.1"
                : storeKind == 4 ? "Selnevan.InitialBinding.DPAPI.1"
                : storeKind == 3 ? "Selnevan.StartupContext.DPAPI.1"
                : storeKind == 2 ? "Selnevan.PublishedHead.DPAPI.1"
                : storeKind == 1 ? "Selnevan.LocalAnchor.DPAPI.1" : "Selnevan.Activation.Journal.DPAPI.1"; } }

        /// <summary>
        /// Reads the last Win32 error, so it must be called directly after the failing P/Invoke
        /// that set it.
        /// </summary>
        static IOException Error(string operation) { return new IOException(operation + " failed; win32=" + Marshal.GetLastWin32Error()); }
        internal const uint OwnerGroupDacl = (uint)(SecurityInfos.Owner | SecurityInfos.Group | SecurityInfos.DiscretionaryAcl);
        /// <summary>
        /// Owner and group SYSTEM, a protected DACL with exactly two full-access entries: SYSTEM
        /// first, then the helper SID. ValidatePrivate compares handles against this exact shape.
        /// </summary>
        internal static readonly string Sddl = "O:SYG:SYD:" + "P(A;;FA;;;SY)(A;;FA;;;" + Selnevan.Bridge.Updates.StageIdentity.HelperSid + ")";
        /// <summary>
        /// Returns false for null; otherwise accepts Builtin Administrators, LocalSystem or the one
        /// fixed SID listed.
        /// </summary>
        static bool Trusted(SecurityIdentifier sid) { return sid != null && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"); }
        /// <summary>
        /// Requires an exact match with Sddl: same owner and group, protected DACL, two ACEs in the
        /// same order with identical flags, qualifier, mask and SID. Any extra entry, such as an
        /// inherited one, makes the count differ and throws.
        /// </summary>
        internal static void ValidatePrivate(RawSecurityDescriptor descriptor)
        {
            RawSecurityDescriptor expected = new RawSecurityDescriptor(Sddl);
            if (descriptor.Owner != expected.Owner || descriptor.Group != expected.Group || descriptor.DiscretionaryAcl == null
                || (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || descriptor.DiscretionaryAcl.Count != 2) throw new IOException("journal private ACL");
            for (int i = 0; i < 2; i++)
            {
                CommonAce actual = descriptor.DiscretionaryAcl[i] as CommonAce, rule = expected.DiscretionaryAcl[i] as CommonAce;
                if (actual == null || actual.IsCallback || actual.AceFlags != rule.AceFlags || actual.AceQualifier != rule.AceQualifier
                    || actual.AccessMask != rule.AccessMask || actual.SecurityIdentifier != rule.SecurityIdentifier) throw new IOException("journal private ACE");
            }
        }
        /// <summary>
        /// Shortens domain and local account SIDs for diagnostics, e.g. S-1-5-21-111-222-333-1001
        /// becomes S-1-5-21-*-1001; other SIDs pass through unchanged.
        /// </summary>
        internal static string SidLabel(SecurityIdentifier sid)
        {
            if (sid == null) return "null";
            string value = sid.Value;
            if (value.StartsWith("S-1-5-21-", StringComparison.Ordinal)) return "S-1-5-21-*-" + value.Substring(value.LastIndexOf('-') + 1);
            return value;
        }
        /// <summary>
        /// The direct parent is checked against the narrower mask and higher ancestors against the
        /// wider one; both are fixed bit sets with no per-bit meaning in this code.
        /// </summary>
        internal const int AncestorParentMask = 0x001200A9;
        internal const int AncestorUpperMask = 0x001200AF;
        /// <summary>
        /// Returns null when the ancestor is accepted, otherwise a short reason string. Only allow
        /// entries that apply to the directory itself and belong to a SID that Trusted rejects are
        /// judged. They fail if they grant any bit outside the mask. Example: an entry with mask
        /// 0x001200AF passes for an upper ancestor but fails for the parent, because 0x001200AF
        /// &amp; ~0x001200A9 = 0x6. Deny and inherit-only entries never fail.
        /// </summary>
        internal static string AncestorDenial(RawSecurityDescriptor descriptor, bool parent)
        {
            if (descriptor == null) return "descriptor";
            if (!Trusted(descriptor.Owner)) return "owner:" + SidLabel(descriptor.Owner);
            if (descriptor.DiscretionaryAcl == null) return "dacl:null";
            int readMask = parent ? AncestorParentMask : AncestorUpperMask;
            int index = 0;
            foreach (GenericAce ruleAce in descriptor.DiscretionaryAcl)
            {
                CommonAce ace = ruleAce as CommonAce;
                // Object or callback ACEs cannot be judged by mask alone, so their presence
                // rejects the directory.
                if (ace == null || ace.IsCallback) return "ace:" + index + ":unsupported";
                bool inheritOnly = (ace.AceFlags & AceFlags.InheritOnly) != 0, allow = ace.AceQualifier == AceQualifier.AccessAllowed;
                if (!inheritOnly && allow && !Trusted(ace.SecurityIdentifier)
                    && (ace.AccessMask & ~readMask) != 0)
                    return "ace:" + index + ":" + SidLabel(ace.SecurityIdentifier) + ":mask=0x" + ace.AccessMask.ToString("x8") + ":flags=0x" + ((byte)ace.AceFlags).ToString("x2");
                index++;
            }
            return null;
        }
        /// <summary>
        /// Returns null with the GetSecurityInfo code on failure. Otherwise it copies the native
        /// descriptor, capped at 64 KiB, into a managed RawSecurityDescriptor. The finally frees
        /// the native buffer even when the size check or parsing throws.
        /// </summary>
        private static RawSecurityDescriptor Descriptor(SafeFileHandle h, out uint code)
        {
            IntPtr owner, group, dacl, sacl, raw; uint result = GetSecurityInfo(h, (int)ResourceType.FileObject, OwnerGroupDacl, out owner, out group, out dacl, out sacl, out raw);
            code = result; if (result != 0) return null;
            try { uint size = GetSecurityDescriptorLength(raw); if (size == 0 || size > 65536) throw new IOException("ACL size");
                byte[] bytes = new byte[size]; Marshal.Copy(raw, bytes, 0, (int)size); return new RawSecurityDescriptor(bytes, 0); }
            finally { LocalFree(raw); }
        }
        private static string AclDenial(SafeFileHandle h, bool parent) { uint result; RawSecurityDescriptor d = Descriptor(h, out result);
            return d == null ? "acl-unavailable:" + result : AncestorDenial(d, parent); }
        /// <summary>
        /// The strict flag must be true; callers always pass true, and the check is the exact
        /// private-ACL match.
        /// </summary>
        private static void Acl(SafeFileHandle h, bool strict)
        {
            if (!strict) throw new IOException("ancestor ACL requires position"); uint result; RawSecurityDescriptor d = Descriptor(h, out result);
            if (d == null) throw new IOException("handle ACL unavailable"); ValidatePrivate(d);
        }
        private static void Ancestor(SafeFileHandle h, bool parent) { string denial = AclDenial(h, parent); if (denial != null) throw new IOException("untrusted ancestor ACL " + denial); }
        /// <summary>
        /// Rejects reparse points. A file must not be a directory and must have exactly one link; a
        /// directory must carry the directory attribute. Returns the full handle information for
        /// callers that need size or index.
        /// </summary>
        private static Info Inspect(SafeFileHandle h, bool file)
        {
            Info value; if (h == null || h.IsClosed || h.IsInvalid || !GetFileInformationByHandle(h, out value)) throw Error("identity");
            if ((value.attributes & 0x0400) != 0 || (file ? ((value.attributes & 0x10) != 0 || value.links != 1)
                : (value.attributes & 0x10) == 0)) throw new IOException("reparse/type/hardlink"); return value;
        }
        /// <summary>
        /// Identity is the volume serial plus the 64-bit file index in hex, e.g. volume 0x1A2B3C4D
        /// with index 5 gives 1a2b3c4d:0000000000000005; comparing it later detects a replaced
        /// object.
        /// </summary>
        private static string Id(SafeFileHandle h, bool file) { Info v = Inspect(h, file); return v.volume.ToString("x8") + ":" + v.indexHi.ToString("x8") + v.indexLo.ToString("x8"); }
        /// <summary>
        /// Accepts only drive-letter absolute paths from 4 to 220 characters. "C:\Program Files"
        /// passes. "C:\" is too short, "C:\a\\b" and "C:\a\" contain an empty component, and
        /// "C:\a." ends with a dot.
        /// </summary>
        internal static bool LocalPath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length < 4 || p.Length > 220 || !char.IsLetter(p[0]) || p[0] > 127
                || p[1] != ':' || p[2] != '\\') return false; foreach (string part in p.Substring(3).Split('\\'))
            { if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) return false;
            foreach (char c in part) if (c < 32 || @"/:""*?<>|".IndexOf(c) >= 0) return false; }
            return true;
        }

        /// <summary>
        /// Exists updates these as it advances, so after a return or throw they show the last step
        /// reached, the ancestor index with any ACL reason, and the NT or Win32 code.
        /// </summary>
        internal string ProbeStep = "none", ProbeDetail = string.Empty;
        internal int ProbeNt, ProbeWin32;
        /// <summary>
        /// Reports whether the store leaf exists without creating it. It applies the same platform,
        /// identity and ancestor checks as Acquire. All ancestor handles are released in the
        /// finally.
        /// </summary>
        internal bool Exists()
        {
            ProbeStep = "platform"; if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new IOException("Windows required");
            ProbeStep = "identity"; if (!StageIdentity.Helper(WindowsStagePipe.CurrentPeer())) throw new IOException("helper SYSTEM plus enabled service SID required");
            var pins = new List<SafeFileHandle>();
            try
            {
                ProbeStep = "ancestors"; string volumeName; List<string> ancestors = Ancestors(out volumeName);
                for (int i = 0; i < ancestors.Count; i++)
                {
                    ProbeStep = "ancestor-open"; ProbeDetail = "i=" + i + "/" + ancestors.Count;
                    SafeFileHandle h = CreateFileW(ancestors[i], 0x00020081, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                    // The handle is pinned before inspection so the finally disposes it even when
                    // Inspect throws on an invalid handle.
                    if (h == null || h.IsInvalid) ProbeWin32 = Marshal.GetLastWin32Error(); pins.Add(h); ProbeStep = "ancestor-inspect"; Inspect(h, false);
                    // Only the last ancestor, the Program Files folder itself, is judged as the
                    // parent.
                    ProbeStep = "ancestor-acl"; string denial = AclDenial(h, i == ancestors.Count - 1);
                    if (denial != null) { ProbeDetail = "i=" + i + "/" + ancestors.Count + ":" + denial; throw new IOException("untrusted ancestor ACL " + denial); }
                }
                ProbeDetail = string.Empty;
                string leaf = StoreLeaf;
                IntPtr name = Marshal.StringToHGlobalUni(leaf), unicodeName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
                try {
                Marshal.StructureToPtr(new UnicodeName { length = (ushort)(leaf.Length * 2), maximum = (ushort)((leaf.Length+1) * 2), buffer = name }, unicodeName, false);
                // The leaf name is resolved relative to the last pinned handle rather than by full
                // path, so the probe targets the directory that was just checked.
                Attributes a = new Attributes { length = (uint)Marshal.SizeOf(typeof(Attributes)), root = pins[pins.Count-1].DangerousGetHandle(), name = unicodeName, flags = 0x40 };
                ProbeStep = "leaf-probe"; IntPtr h; IoStatus status = new IoStatus();
                // Disposition 1 only opens, so probing never creates the leaf.
                int nt = NtCreateFile(out h, 0x00100080, ref a, out status, IntPtr.Zero, 0, 7, 1, 0x00200021, IntPtr.Zero, 0);
                // Only this one status means the leaf is absent; every other failure status throws
                // instead of reporting false.
                ProbeNt = nt; if (nt == -1073741772) { ProbeStep = "leaf-absent"; return false; } if (nt < 0) throw new IOException("journal residue probe refused NT=" + nt);
                // A present leaf must be a plain directory; Inspect throws for a reparse point or
                // a file.
                ProbeStep = "leaf-inspect"; using (var file = new SafeFileHandle(h, true)) Inspect(file, false);
                ProbeStep = "leaf-present"; return true;
                } finally { Marshal.FreeHGlobal(unicodeName); Marshal.FreeHGlobal(name); }
            }
            finally { for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose(); }
        }
        /// <summary>
        /// Returns every directory from the drive root down to the Program Files folder, root
        /// first. For "C:\Program Files (x86)" it yields "C:\" then "C:\Program Files (x86)", and
        /// sets volume to "C:\".
        /// </summary>
        private static List<string> Ancestors(out string volume)
        {
            Guid known = new Guid(Environment.Is64BitOperatingSystem ? "7c5a40ef-a0fb-4bfc-874a-c0f2e0b9fa8e" : "905e63b6-c1bf-494e-b29c-65b732d3d21a");
            IntPtr raw = IntPtr.Zero; string current;
            try {
                if (SHGetKnownFolderPath(ref known, 0, IntPtr.Zero, out raw) != 0 || raw == IntPtr.Zero) throw new IOException("known folder unavailable");
                current = Marshal.PtrToStringUni(raw);
            } finally { if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw); }
            string programFiles = Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            // The known-folder result must be a valid local path and must equal the folder path
            // the framework reports. On 64-bit systems that is the x86 Program Files folder.
            if (!LocalPath(current) || !string.Equals(current, programFiles, StringComparison.OrdinalIgnoreCase)) throw new IOException("root authority mismatch");
            volume = current.Substring(0, 3); if (GetDriveTypeW(volume) != 3) throw new IOException("fixed disk required");
            var result = new List<string>();
            // GetDirectoryName returns null at the drive root, which ends the loop; inserting at
            // index 0 keeps root-first order.
            for (string item = current; item != null; item = Path.GetDirectoryName(item)) result.Insert(0, item);
            return result;
        }

        /// <summary>
        /// Ancestor handles kept open for the lifetime of the lease, in root-first order; the last
        /// one is the parent of root.
        /// </summary>
        private readonly List<SafeFileHandle> pins = new List<SafeFileHandle>();
        private SafeFileHandle root;
        private string identity;
        private string volume;
        private bool attempted, closed;
        /// <summary>
        /// Stopwatch time of the last ACL sweep; -1 forces a sweep on the first Validate.
        /// </summary>
        private long aclSweptAt = -1;
        /// <summary>
        /// One attempt per instance, even after failure. Any exception disposes the partial state,
        /// closing whichever pins and root were opened, before rethrowing.
        /// </summary>
        public void Acquire(bool create, IOperationGuard guard)
        {
            if (attempted || closed) throw new IOException("lease already attempted"); attempted = true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new IOException("Windows required");
            try {
                if (!StageIdentity.Helper(WindowsStagePipe.CurrentPeer())) throw new IOException("helper SYSTEM plus enabled service SID required");
                List<string> ancestors = Ancestors(out volume);
                for (int i = 0; i < ancestors.Count; i++)
                {
                    SafeFileHandle h = CreateFileW(ancestors[i], 0x00020081, 3, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
                    pins.Add(h); Inspect(h, false); Ancestor(h, i == ancestors.Count - 1);
                }
                // Opens the store leaf as a directory under the last pin, creating it only when
                // create is true.
                root = OpenLeaf(pins[pins.Count - 1], StoreLeaf, true, create, guard);
                identity = Id(root, false);
                Validate();
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Opens or creates a leaf relative to parent with no sharing and the Sddl descriptor
        /// attached, so a newly created object carries the private ACL. The reported disposition
        /// must match the request. Create fails rather than opening an existing object, and open
        /// fails rather than creating one. The result must then pass the type and exact ACL checks,
        /// or its handle is closed.
        /// </summary>
        private static SafeFileHandle OpenLeaf(SafeFileHandle parent, string leaf, bool directory, bool create, IOperationGuard guard)
        {
            IntPtr sd; uint sdSize; if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(Sddl, 1, out sd, out sdSize)) throw Error("SDDL");
            IntPtr name = Marshal.StringToHGlobalUni(leaf), unicodeName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
            try
            {
                Marshal.StructureToPtr(new UnicodeName { length = (ushort)(leaf.Length * 2), maximum = (ushort)((leaf.Length + 1) * 2), buffer = name }, unicodeName, false);
                Attributes a = new Attributes { length = (uint)Marshal.SizeOf(typeof(Attributes)), root = parent.DangerousGetHandle(), name = unicodeName, flags = 0x40, security = sd };
                // The guard is passed to UpdateStorage.Admit immediately before the native open,
                // after all buffers are prepared.
                Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                IntPtr h; IoStatus status;
                int nt = NtCreateFile(out h, directory ? 0x00120087u : 0x0012019Fu, ref a, out status, IntPtr.Zero, 0x80, 0,
                    create ? 2u : 1u, directory ? 0x00200021u : 0x00200060u, IntPtr.Zero, 0);
                if (nt < 0) throw new IOException("exclusive journal open/create refused NT=" + nt);
                SafeFileHandle result = new SafeFileHandle(h, true);
                try { if (status.information.ToUInt64() != (create ? 2u : 1u)) throw new IOException("unexpected open/create disposition"); Inspect(result, !directory); Acl(result, true); return result; }
                catch { result.Dispose(); throw; }
            }
            finally { Marshal.FreeHGlobal(unicodeName); Marshal.FreeHGlobal(name); LocalFree(sd); }
        }
        /// <summary>
        /// Validates before returning, so a stale or replaced lease throws instead of reporting its
        /// old identity.
        /// </summary>
        public string Identity { get { Validate(); return identity; } }
        /// <summary>
        /// Throws after Dispose or before a successful Acquire. Pin types and root identity are
        /// checked on every call. ACL checks on pins and root run only when AclWindowMs (200000 ms
        /// by default) has elapsed since the last sweep, so an ACL change can go unnoticed for up
        /// to that long.
        /// </summary>
        public void Validate()
        {
            if (closed || root == null) throw new IOException("lease unavailable");
            bool sweep = aclSweptAt < 0 || (aclClock.ElapsedMilliseconds - aclSweptAt) >= AclWindowMs;
            for (int i = 0; i < pins.Count; i++) { Inspect(pins[i], false); if (sweep) Ancestor(pins[i], i == pins.Count - 1); }
            if (Id(root, false) != identity) throw new IOException("root replacement");
            if (sweep) { Acl(root, true); aclSweptAt = aclClock.ElapsedMilliseconds; }
        }
        /// <summary>
        /// Bytes available to this process on the store's volume; a value above long.MaxValue is
        /// treated as failure rather than wrapped.
        /// </summary>
        public long FreeBytes { get { Validate(); ulong available, total, free; if (!GetDiskFreeSpaceExW(volume, out available, out total, out free) || available > long.MaxValue) throw Error("free space"); return (long)available; } }
        /// <summary>
        /// Each call opens journal.bin under root with the same exclusive, exact-ACL rules; if
        /// wrapping fails, the new handle is closed.
        /// </summary>
        public IStorageFile Open(bool create, IOperationGuard guard) { Validate(); SafeFileHandle h = OpenLeaf(root, "journal.bin", false, create, guard); try { return new NativeFile(this, h); } catch { h.Dispose(); throw; } }
        /// <summary>
        /// Plaintext is capped at 2048 bytes and ciphertext at 4092; both use machine scope with
        /// ProtectionPurpose as entropy.
        /// </summary>
        public byte[] Protect(byte[] bytes) { if (bytes == null || bytes.Length > 2048) throw new IOException("protect bounds"); Validate(); return ProtectedData.Protect(bytes, Encoding.ASCII.GetBytes(ProtectionPurpose), DataProtectionScope.LocalMachine); }
        public byte[] Unprotect(byte[] bytes) { if (bytes == null || bytes.Length > 4092) throw new IOException("unprotect bounds"); Validate(); return ProtectedData.Unprotect(bytes, Encoding.ASCII.GetBytes(ProtectionPurpose), DataProtectionScope.LocalMachine); }
        /// <summary>
        /// Idempotent through closed. Root is closed first, then pins leaf-to-root. Every close is
        /// attempted before a single exception reports any failure.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            bool clean = CloseOnly.Try(root);
            root = null;
            for (int i = pins.Count - 1; i >= 0; i--) if (!CloseOnly.Try(pins[i])) clean = false;
            pins.Clear();
            if (!clean) throw new IOException("journal handle close");
        }
        /// <summary>
        /// Static and shared by every instance and every NativeFile, so changing it alters the
        /// sweep interval for all open stores.
        /// </summary>
        internal static long AclWindowMs = 200000;
        private static readonly Stopwatch aclClock = Stopwatch.StartNew();
        /// <summary>
        /// One open journal file. Every operation first revalidates the owning store and this
        /// file's identity; ACL rechecks use a separate timestamp per file.
        /// </summary>
        private sealed class NativeFile : IStorageFile, IStorageContentVersion, IDisposable
        {
            /// <summary>
            /// Incremented once per Write call, before the native write runs, so a failed write
            /// still advances it.
            /// </summary>
            private long contentVersion;
            readonly WindowsJournalOs owner; readonly SafeFileHandle handle; readonly string id; long fileAclAt = -1;
            internal NativeFile(WindowsJournalOs o, SafeFileHandle h) { owner = o; handle = h; id = Id(h, true); }
            public string ContentVersion { get { Validate(); return Interlocked.Read(ref contentVersion).ToString(System.Globalization.CultureInfo.InvariantCulture); } }
            public string Identity { get { Validate(); return id; } }
            /// <summary>
            /// Combines the two 32-bit halves, e.g. sizeHi 1 and sizeLo 16 give 4294967312.
            /// </summary>
            public long Length { get { Validate(); Info i = Inspect(handle, true); return ((long)i.sizeHi << 32) | i.sizeLo; } }
            public void Validate()
            {
                owner.Validate();
                if (Id(handle, true) != id) throw new IOException("file identity changed");
                if (fileAclAt < 0 || (WindowsJournalOs.aclClock.ElapsedMilliseconds - fileAclAt) >= WindowsJournalOs.AclWindowMs) { Acl(handle, true); fileAclAt = WindowsJournalOs.aclClock.ElapsedMilliseconds; }
            }
            /// <summary>
            /// Seeks from the start of the file and requires the resulting position to equal at
            /// exactly.
            /// </summary>
            private void Position(long at)
            {
                Validate();
                long actual;
                if (at < 0 || !SetFilePointerEx(handle, at, out actual, 0) || actual != at) throw Error("seek");
            }
            /// <summary>
            /// Limits each transfer to 64 KiB and keeps [o, o+n) inside b; for b of length 10, o=8
            /// and n=3 fail because 8 &gt; 7.
            /// </summary>
            private static void Bounds(byte[] b, int o, int n) { if (b == null || o < 0 || n < 0 || n > 65536 || o > b.Length - n) throw new IOException("IO bounds"); }
            /// <summary>
            /// Reads into a fresh buffer and copies only the bytes actually read. The return can be
            /// less than n, and is 0 at end of file.
            /// </summary>
            public int Read(long at, byte[] b, int o, int n) { Bounds(b, o, n); byte[] d = new byte[n]; Position(at); uint read;
                if (!ReadFile(handle, d, (uint)n, out read, IntPtr.Zero) || read > (uint)n) throw Error("read"); Buffer.BlockCopy(d, 0, b, o, (int)read); return (int)read; }
            /// <summary>
            /// Copies the caller's bytes before seeking, so the data written is the data seen at
            /// call time. Returns the count written, which may be less than n.
            /// </summary>
            public int Write(long at, byte[] b, int o, int n, IOperationGuard guard) { Bounds(b, o, n); byte[] d = new byte[n]; Buffer.BlockCopy(b, o, d, 0, n); Position(at); Selnevan.Bridge.Updates.UpdateStorage.Admit(guard);
                Interlocked.Increment(ref contentVersion);
                uint written; if (!WriteFile(handle, d, (uint)n, out written, IntPtr.Zero) || written > (uint)n) throw Error("write"); return (int)written; }
            public void Flush(IOperationGuard guard) { Validate(); Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); if (!FlushFileBuffers(handle)) throw Error("flush"); } public void Dispose() { handle.Dispose(); }
        }
        /// <summary>
        /// Native object-attributes layout for NtCreateFile; field order and sizes must match, and
        /// length is set from the marshalled size.
        /// </summary>
        private struct Attributes { internal uint length; internal IntPtr root; internal IntPtr name; internal uint flags; internal IntPtr security; internal IntPtr qos; }
        /// <summary>
        /// Native by-handle file information layout; volume, index, size and link count feed
        /// Inspect, Id and Length.
        /// </summary>
        private struct Info { internal uint attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written; internal uint volume, sizeHi, sizeLo, links, indexHi, indexLo; }
        private struct IoStatus { internal IntPtr status; internal UIntPtr information; }
        /// <summary>
        /// Counted UTF-16 name. Length excludes the terminator; maximum includes it. For a
        /// 25-character leaf that is 50 and 52 bytes.
        /// </summary>
        private struct UnicodeName { internal ushort length, maximum; internal IntPtr buffer; }
    }
}
