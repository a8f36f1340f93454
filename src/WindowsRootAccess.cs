/*
 * Gives a bridge component controlled file access beneath one Windows directory root, plus three
 * helpers: a runtime check, a resolver for the permanent root path, and a source-data request
 * descriptor. WindowsRootAccess keeps handles open on the root and on every ancestor directory.
 * Each public operation first calls Validate, and file operations then pin the file through Lock
 * and compare volume-and-index identity strings from Id before and after touching the file.
 * RuntimeHealth.Run turns environment checks into numeric status codes. PermanentRoot.Resolve
 * cross-checks a known-folder path against Environment folders and the Windows directory.
 * SourceDataPurpose freezes the fields and body that PopCodec canonicalizes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Globalization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge {
    /// <summary>
    /// Holds its handles for its whole lifetime, so Dispose must be called. Pinned file handles
    /// live in files until Unlock, RemoveEmptyRoot or Dispose closes them.
    /// </summary>
    internal sealed class WindowsRootAccess : RootAccess {
        private readonly string path;
        private readonly string identity;
        /// <summary>
        /// Ordered from the outermost ancestor down to the root itself, which is always the last
        /// element. Several methods take directories[Count - 1] as the root handle, or as the
        /// parent while the root is still being created.
        /// </summary>
        private readonly List<SafeFileHandle> directories = new List<SafeFileHandle>();
        private readonly Dictionary<string, SafeFileHandle> files = new Dictionary<string, SafeFileHandle>();
        /// <summary>
        /// Each new pin gets the next counter value, so re-locking a name after Unlock changes its
        /// number. For example, if "a" is pinned as 1, then unlocked and locked again with no other
        /// pins in between, it becomes 2.
        /// </summary>
        private readonly Dictionary<string, long> pinVersions = new Dictionary<string, long>();
        private long nextPin;
        /// <summary>
        /// -1 means the root ACL has never been validated. Other values are aclClock milliseconds.
        /// </summary>
        private long rootAclAt = -1;
        /// <summary>
        /// Entries are never removed, so a name that is unlocked and locked again inside the window
        /// skips the ACL recheck.
        /// </summary>
        private readonly Dictionary<string, long> fileAclAt = new Dictionary<string, long>();
        /// <summary>
        /// With the delay below, OpenExclusive makes at most 40 attempts with up to 39 sleeps of
        /// 100 ms, about 3.9 seconds, before it gives up.
        /// </summary>
        internal const int RewriteSharingAttempts = 40;
        internal const int RewriteSharingDelayMs = 100;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        /// <summary>
        /// Field order must match the native BY_HANDLE_FILE_INFORMATION layout. Id reads only
        /// attributes, volume, links and the two index halves.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Info { internal uint attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written; internal uint volume, sizeHi, sizeLo, links, indexHi, indexLo; }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);

        /// <summary>
        /// Called with information class 4 and a one-byte true value to set the delete disposition,
        /// as DeleteOnce and RemoveEmptyRoot do.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, ref byte value, uint size);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            string s, uint revision, out IntPtr descriptor, out uint size);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr p);

        /// <summary>
        /// Used with NtCreateFile so that name is resolved relative to the directory handle in root
        /// rather than as a full path string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectAttributes {
            internal uint length;
            internal IntPtr root;
            internal IntPtr name;
            internal uint attributes;
            internal IntPtr security;
            internal IntPtr qos;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeName { internal ushort length, maximum; internal IntPtr buffer; }
        [StructLayout(LayoutKind.Sequential)]
        private struct IoStatus { internal IntPtr status; internal UIntPtr information; }

        [DllImport("ntdll.dll", ExactSpelling = true)]
        private static extern int NtCreateFile(out IntPtr handle, uint access, ref ObjectAttributes attributes,
            out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options,
            IntPtr ea, uint eaLength);

        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes { internal int length; internal IntPtr descriptor; internal int inherit; }

        /// <summary>
        /// Opens the ancestors first, because creating a fresh root resolves its leaf against the
        /// last opened parent handle. If anything throws, Dispose closes the handles opened so far
        /// before the exception propagates.
        /// </summary>
        internal WindowsRootAccess(string root, bool fresh) {
            if (!WindowsAcl.IsWindows) throw new InvalidOperationException("WINDOWS_ROOT_REQUIRED");
            path = System.IO.Path.GetFullPath(root);
            try {
                List<string> parents = new List<string>();
                // GetDirectoryName returns null past the drive root, and Insert(0) puts the
                // outermost directory first. For C:\a\b this yields [C:\, C:\a].
                for (string parent = System.IO.Path.GetDirectoryName(path); parent != null; parent = System.IO.Path.GetDirectoryName(parent)) parents.Insert(0, parent);
                foreach (string parent in parents) directories.Add(OpenDirectory(parent));
                // A fresh root must not already exist. An existing one is opened the same way as
                // the ancestors.
                SafeFileHandle child = fresh ? CreateExclusiveDirectory() : OpenDirectory(path);
                directories.Add(child);
                identity = Id(child, false);
                Validate();
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Creates the root leaf with NtCreateFile relative to the parent handle, using a
        /// create-new disposition so an existing entry fails. The directory receives a protected
        /// descriptor of its own. The 1 to 200 character limit keeps the checked ushort byte
        /// lengths in range: 200 characters give length 400 and maximum 402.
        /// </summary>
        private SafeFileHandle CreateExclusiveDirectory() {
            if (directories.Count == 0) throw new InvalidOperationException("PARENT_HANDLE_REQUIRED");
            string leaf = System.IO.Path.GetFileName(path);
            if (leaf.Length < 1 || leaf.Length > 200) throw new InvalidOperationException("ROOT_LEAF_INVALID");
            IntPtr descriptor; uint size;
            // A protected explicit control-root descriptor.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;LS)(A;OICI;0x1200a9;;;BU)",
                1, out descriptor, out size)) throw new Win32Exception();
            // Both unmanaged buffers and the LocalAlloc'd descriptor are freed in the finally
            // block on every path.
            IntPtr name = Marshal.StringToHGlobalUni(leaf);
            IntPtr unicodeName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
            try {
                Marshal.StructureToPtr(new UnicodeName { length = checked((ushort)(leaf.Length * 2)),
                    maximum = checked((ushort)((leaf.Length + 1) * 2)), buffer = name }, unicodeName, false);
                ObjectAttributes attributes = new ObjectAttributes {
                    length = checked((uint)Marshal.SizeOf(typeof(ObjectAttributes))),
                    root = directories[directories.Count - 1].DangerousGetHandle(), name = unicodeName,
                    attributes = 0x40, security = descriptor };
                const uint desiredAccess = 0x00100000 | 0x00020000 | 0x00000080 | 0x00000001;
                const uint share = 0x00000001 | 0x00000002;
                const uint fileAttributes = 0x00000080;
                const uint createNew = 0x00000002;
                const uint directoryOptions = 0x00000001 | 0x00000020 | 0x00200000;
                IntPtr created; IoStatus status;
                int result = NtCreateFile(out created, desiredAccess, ref attributes, out status,
                    IntPtr.Zero, fileAttributes, share, createNew, directoryOptions, IntPtr.Zero, 0);
                // A negative NTSTATUS signals failure.
                if (result < 0) throw new InvalidOperationException("EXCLUSIVE_ROOT_ACQUISITION_FAILED");
                SafeFileHandle handle = new SafeFileHandle(created, true);
                try {
                    // Requires the IO status information value 2, which NtCreateFile reports for a
                    // newly created object, so an opened pre-existing entry is refused.
                    if (handle.IsInvalid || status.information.ToUInt64() != 2) throw new InvalidOperationException("ROOT_NOT_CREATED");
                    // Called only for its reparse check. The constructor computes the identity
                    // again from the returned handle.
                    Id(handle, false);
                    return handle;
                } catch { handle.Dispose(); throw; }
            } finally {
                Marshal.FreeHGlobal(unicodeName); Marshal.FreeHGlobal(name); LocalFree(descriptor);
            }
        }
        /// <summary>
        /// Share value 3 omits delete sharing, so other openers cannot get delete access to a held
        /// directory. The flags 0x02200000 combine backup semantics, needed to open a directory,
        /// with opening a reparse point itself, which Id then rejects.
        /// </summary>
        private static SafeFileHandle OpenDirectory(string path) {
            SafeFileHandle handle = CreateFile(path, 0x80000000, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            try { Id(handle, false); return handle; } catch { handle.Dispose(); throw; }
        }
        /// <summary>
        /// Formats the identity as volume ":" index high and index low, each as eight hex digits.
        /// For example, volume 0x1234abcd with index 0:0x2a gives "1234abcd:000000000000002a". The
        /// reparse-point attribute is always rejected, and for files so are directories and link
        /// counts other than one.
        /// </summary>
        private static string Id(SafeFileHandle h, bool file) {
            Info info;
            if (!GetFileInformationByHandle(h, out info)) throw new Win32Exception();
            if ((info.attributes & 0x400) != 0 || (file && ((info.attributes & 0x10) != 0 || info.links != 1)))
                throw new InvalidOperationException("REPARSE_OR_HARDLINK_REJECTED");
            return info.volume.ToString("x8") + ":" + info.indexHi.ToString("x8") + info.indexLo.ToString("x8");
        }
        internal override string Path { get { return path; } }
        internal override string Identity { get { return identity; } }

        private static readonly Stopwatch aclClock = Stopwatch.StartNew();

        /// <summary>
        /// Runs WindowsAcl.ValidateRoot at most once per RootJournal.RehashWindowMs. The time is
        /// stored only after a successful check, so a failing check runs again on the next call.
        /// </summary>
        private void ValidateRootAcl() {
            if (rootAclAt >= 0 && aclClock.ElapsedMilliseconds - rootAclAt < RootJournal.RehashWindowMs)
                return;
            WindowsAcl.ValidateRoot(path);
            rootAclAt = aclClock.ElapsedMilliseconds;
        }
        /// <summary>
        /// Same throttle as the root check, kept separately for each name.
        /// </summary>
        private void ValidateFileAcl(string name) {
            long at;
            if (fileAclAt.TryGetValue(name, out at) && aclClock.ElapsedMilliseconds - at < RootJournal.RehashWindowMs)
                return;
            WindowsAcl.ValidateFile(Name(name));
            fileAclAt[name] = aclClock.ElapsedMilliseconds;
        }

        /// <summary>
        /// Called at the start of every public operation. It checks the path text, the throttled
        /// root ACL, and that the held root handle still has the identity recorded at construction.
        /// </summary>
        internal override void Validate() {
            SafePaths.Check(path);
            ValidateRootAcl();
            if (Id(directories[directories.Count - 1], false) != identity) throw new InvalidOperationException("ROOT_IDENTITY_CHANGED");
        }
        private string Name(string name) { return SafePaths.Child(path, name); }
        /// <summary>
        /// Returns the cached pin after an ACL recheck. Otherwise it opens the file by path with
        /// read access, sharing read only (1), and open-existing, so other writers are refused
        /// while the pin is held. The handle is cached only after the identity and ACL checks pass,
        /// and is closed if they fail.
        /// </summary>
        private SafeFileHandle Lock(string name) {
            SafeFileHandle handle;
            if (files.TryGetValue(name, out handle)) {
                ValidateFileAcl(name);
                return handle;
            }
            handle = CreateFile(Name(name), 0x80000000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
            try {
                Id(handle, true);
                ValidateFileAcl(name);
                files.Add(name, handle);
                // The checked increment throws on overflow instead of reusing a pin number.
                pinVersions[name] = nextPin = checked(nextPin + 1);
                return handle;
            } catch { handle.Dispose(); throw; }
        }
        /// <summary>
        /// Does nothing for a name that is not pinned. Closing the handle lets exclusive openers
        /// such as OpenExclusive succeed.
        /// </summary>
        private void Unlock(string name) {
            SafeFileHandle handle;
            if (files.TryGetValue(name, out handle)) {
                handle.Dispose();
                files.Remove(name); pinVersions.Remove(name);
            }
        }
        internal override bool Exists(string name) { Validate(); return File.Exists(Name(name)); }
        /// <summary>
        /// Returns only leaf names, in the order Directory.GetFileSystemEntries gives them.
        /// </summary>
        internal override string[] Entries() {
            Validate();
            string[] raw = Directory.GetFileSystemEntries(path);
            string[] entries = new string[raw.Length];
            for (int i = 0; i < raw.Length; i++) entries[i] = System.IO.Path.GetFileName(raw[i]);
            return entries;
        }
        /// <summary>
        /// Returns true only when opening the name relative to the root handle fails with the
        /// delete-pending status. Invalid names, successful opens and every other failure,
        /// including a missing file, return false. Minimal access with full sharing (7) keeps the
        /// probe from conflicting with existing holders.
        /// </summary>
        internal override bool DeletePending(string name) {
            Validate();
            // A separator would let the relative name reach outside the root directory.
            if (name.Length < 1 || name.Length > 200 ||
                name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0) return false;
            const uint fileReadAttributes = 0x80;
            const uint synchronize = 0x00100000;
            const uint openExisting = 0x00000001;
            const uint openReparsePoint = 0x00200000;
            const uint synchronousNonalert = 0x00000020;
            const uint share = 1 | 2 | 4;
            IntPtr name16 = Marshal.StringToHGlobalUni(name);
            IntPtr unicodeName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
            try {
                Marshal.StructureToPtr(new UnicodeName { length = checked((ushort)(name.Length * 2)),
                    maximum = checked((ushort)((name.Length + 1) * 2)), buffer = name16 }, unicodeName, false);
                ObjectAttributes attributes = new ObjectAttributes {
                    length = checked((uint)Marshal.SizeOf(typeof(ObjectAttributes))),
                    root = directories[directories.Count - 1].DangerousGetHandle(),
                    name = unicodeName, attributes = 0x40 };
                IntPtr opened; IoStatus status;
                int result = NtCreateFile(out opened, fileReadAttributes | synchronize, ref attributes,
                    out status, IntPtr.Zero, 0, share, openExisting,
                    openReparsePoint | synchronousNonalert, IntPtr.Zero, 0);
                if (result >= 0) {
                    // Only whether an ordinary open succeeds matters, so the handle is closed at
                    // once.
                    new SafeFileHandle(opened, true).Dispose();
                    return false;
                }
                // STATUS_DELETE_PENDING: the file is marked for deletion but still held open.
                return result == unchecked((int)0xC0000056);
            } finally {
                Marshal.FreeHGlobal(unicodeName); Marshal.FreeHGlobal(name16);
            }
        }
        /// <summary>
        /// Returns the empty string for "transaction" or an unpinned name, and never creates a pin
        /// itself. Otherwise it returns identity plus pin number, for example
        /// "1234abcd:000000000000002a:3". The token changes when the file is replaced or the pin is
        /// taken again.
        /// </summary>
        internal override string ReadOnlyPinToken(string name) {
            Validate();
            SafeFileHandle handle;
            long value;
            if (name == "transaction" || !files.TryGetValue(name, out handle) ||
                handle.IsClosed || handle.IsInvalid || !pinVersions.TryGetValue(name, out value))
                return String.Empty;
            ValidateFileAcl(name);
            return Id(handle, true) + ":" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Pins the file as a side effect, through Lock.
        /// </summary>
        internal override string FileIdentity(string name) { Validate(); return Id(Lock(name), true); }
        /// <summary>
        /// Opens with read/write access, no sharing and create-new disposition (1), so an existing
        /// file fails the call. After writing, it pins the name and requires the pinned file to be
        /// the one it created.
        /// </summary>
        internal override void Create(string name, byte[] data) {
            Validate();
            string id;
            IntPtr descriptor;
            uint size;
            // A protected explicit descriptor keeps inherited ACEs off the new file.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x1200a9;;;LS)(A;;0x1200a9;;;BU)",
                1, out descriptor, out size)) throw new Win32Exception();
            IntPtr attributes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecurityAttributes)));
            try {
                Marshal.StructureToPtr(new SecurityAttributes { length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    descriptor = descriptor }, attributes, false);
                using (SafeFileHandle handle = CreateFile(Name(name), 0xC0000000, 0, attributes, 1, 0x00200000, IntPtr.Zero)) {
                    if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                    id = Id(handle, true);
                    // The identity is recorded before any data is written, so the entry exists
                    // even when the write below throws.
                    CreatedFiles.Add(name, id);
                    using (FileStream output = new FileStream(handle, FileAccess.ReadWrite)) {
                        output.Write(data, 0, data.Length);
                        output.Flush();
                    }
                }
            } finally { Marshal.FreeHGlobal(attributes); LocalFree(descriptor); }
            // The exclusive handle is closed by now. Lock reopens by path, so a different file
            // under the name gives CREATED_FILE_REPLACED.
            if (Id(Lock(name), true) != id) throw new InvalidOperationException("CREATED_FILE_REPLACED");
        }
        /// <summary>
        /// Reads through a separate stream whose read sharing is compatible with the read-only pin.
        /// The file is capped at 8 MiB (8,388,608 bytes), and the loop handles short reads.
        /// Afterwards it requires the full length and an unchanged identity, checked again through
        /// FileIdentity.
        /// </summary>
        internal override byte[] Read(string name) {
            Validate();
            string before = Id(Lock(name), true);
            using (FileStream input = new FileStream(Name(name), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The limit is checked before allocating, which also keeps the int cast in range.
                if (input.Length > 8 * 1024 * 1024) throw new InvalidOperationException("FILE_TOO_LARGE");
                byte[] buffer = new byte[(int)input.Length];
                int offset = 0, read;
                while (offset < buffer.Length && (read = input.Read(buffer, offset, buffer.Length - offset)) > 0) offset += read;
                // A short offset means the file shrank while it was being read.
                if (offset != buffer.Length || FileIdentity(name) != before) throw new InvalidOperationException("FILE_CHANGED");
                return buffer;
            }
        }
        /// <summary>
        /// Releases only the "transaction" pin, the one name ReadOnlyPinToken never turns into a
        /// token.
        /// </summary>
        internal override void ReleaseMutablePins() {
            Unlock("transaction");
        }
        /// <summary>
        /// With no sharing it succeeds only when no other handle is open. It retries only sharing
        /// violations, and reports any other open error as FILE_IDENTITY_CHANGED.
        /// </summary>
        private static SafeFileHandle OpenExclusive(string path) {
            for (int attempt = 1;; attempt++) {
                SafeFileHandle handle = CreateFile(path, 0xC0000000, 0, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
                if (!handle.IsInvalid) return handle;
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                if (error != LockedDelete.SharingViolation || attempt >= WindowsRootAccess.RewriteSharingAttempts)
                    throw new InvalidOperationException(error == LockedDelete.SharingViolation ? "FILE_SHARING_VIOLATION" : "FILE_IDENTITY_CHANGED");
                Thread.Sleep(WindowsRootAccess.RewriteSharingDelayMs);
            }
        }
        /// <summary>
        /// Captures the pinned identity, drops its own pin, rewrites through an exclusive handle,
        /// then pins the file again and compares identities.
        /// </summary>
        internal override void Rewrite(string name, byte[] data) {
            Validate();
            string before = FileIdentity(name);
            // Required before OpenExclusive: the pin's own handle would otherwise cause a sharing
            // violation on every attempt until all 40 attempts are used up.
            Unlock(name);
            using (SafeFileHandle handle = OpenExclusive(Name(name))) {
                if (Id(handle, true) != before) throw new InvalidOperationException("FILE_IDENTITY_CHANGED");
                using (FileStream output = new FileStream(handle, FileAccess.ReadWrite)) {
                    output.SetLength(0); output.Write(data, 0, data.Length); output.Flush();
                }
            }
            if (FileIdentity(name) != before) throw new InvalidOperationException("FILE_IDENTITY_CHANGED");
        }
        /// <summary>
        /// expected is an identity string in the Id format, checked against the pinned file before
        /// the pin is dropped.
        /// </summary>
        internal override void Delete(string name, string expected) {
            Validate();
            if (FileIdentity(name) != expected) throw new InvalidOperationException("FILE_IDENTITY_CHANGED");
            Unlock(name);
            // Windows retains delete-pending files until their last handle closes.
            // A transient concurrent opener resolves with or without the pending
            // mark. After this bounded convergence attempt the file must be absent.
            LockedDelete.Run(name, delegate(int attempt, out string step) {
                return DeleteOnce(name, expected, attempt, out step);
            }, LockedDelete.Sleep);
        }
        /// <summary>
        /// Returns 0 once the file is gone, or LockedDelete.DeletePending if it is still visible
        /// after the disposition was set. An open or dispose failure returns its Win32 error, or -1
        /// when that error reads zero. step records where the attempt stopped, and an identity
        /// mismatch throws instead of returning.
        /// </summary>
        private int DeleteOnce(string name, string expected, int attempt, out string step) {
            step = "open";
            // Later attempts only converge a just-pending delete. Skip the open
            // (and every ordinary writer's sharing failure) in that case.
            if (attempt > 1 && !File.Exists(Name(name))) return 0;
            // Access 0x80010000 adds delete access to read access. Sharing read only refuses
            // concurrent writers.
            using (SafeFileHandle handle = CreateFile(Name(name), 0x80010000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) {
                if (handle.IsInvalid) {
                    int openError = Marshal.GetLastWin32Error();
                    return openError == 0 ? -1 : openError;
                }
                step = "identity";
                if (Id(handle, true) != expected) throw new InvalidOperationException("FILE_IDENTITY_CHANGED");
                step = "dispose";
                byte dispose = 1;
                // The delete disposition removes the file only when this handle closes at the end
                // of the using block, which is why the existence check follows the block.
                if (!SetFileInformationByHandle(handle, 4, ref dispose, 1)) {
                    int disposeError = Marshal.GetLastWin32Error();
                    return disposeError == 0 ? -1 : disposeError;
                }
            }
            step = "pending";
            return File.Exists(Name(name)) ? LockedDelete.DeletePending : 0;
        }
        // DPAPI binding outside the root defeats files replaced together with
        // their copied integrity artifact, not an attacker able to read
        // SYSTEM-protected DPAPI state. Filesystem ACLs remain the guard for
        // rollback by less-privileged principals.
        internal override byte[] Protect(byte[] b) { return ProtectedData.Protect(b, Encoding.ASCII.GetBytes("SelnevanBridgeOwnership2"), DataProtectionScope.LocalMachine); }
        internal override byte[] Unprotect(byte[] b) { return ProtectedData.Unprotect(b, Encoding.ASCII.GetBytes("SelnevanBridgeOwnership2"), DataProtectionScope.LocalMachine); }

        /// <summary>
        /// The returned object keeps the executable and all its ancestor directories open until it
        /// is disposed.
        /// </summary>
        internal static IDisposable PinExecutable(string executable) {
            return new ExecutablePin(executable);
        }
        /// <summary>
        /// Accepts only objects made by PinExecutable. Any other IDisposable, or null, throws.
        /// </summary>
        internal static string PinnedIdentity(IDisposable pin) {
            ExecutablePin value = pin as ExecutablePin;
            if (value == null || value.Identity == null)
                throw new InvalidOperationException("PIN_IDENTITY_UNAVAILABLE");
            return value.Identity;
        }
        /// <summary>
        /// One-shot identity without holding the file. Attribute-only access with full sharing (7)
        /// lets it succeed while other handles, a pin included, are open.
        /// </summary>
        internal static string ExecutableIdentity(string executable) {
            string value = System.IO.Path.GetFullPath(executable);
            SafePaths.Check(value);
            using (SafeFileHandle file = CreateFile(value, 0x80, 7, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero)) {
                if (file.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                return Id(file, true);
            }
        }
        /// <summary>
        /// Handles are stored from the outermost directory to the file, which comes last, and
        /// Dispose closes them in reverse.
        /// </summary>
        private sealed class ExecutablePin : IDisposable {
            internal string Identity;
            private readonly List<SafeFileHandle> held = new List<SafeFileHandle>();
            internal ExecutablePin(string value) {
                try {
                    string full = System.IO.Path.GetFullPath(value);
                    SafePaths.Check(full);
                    List<string> parents = new List<string>();
                    for (string parent = System.IO.Path.GetDirectoryName(full); parent != null;
                         parent = System.IO.Path.GetDirectoryName(parent))
                        parents.Insert(0, parent);
                    foreach (string parent in parents) held.Add(OpenDirectory(parent));
                    // Read sharing only, so opens of the executable for writing are refused while
                    // the pin is held.
                    SafeFileHandle file = CreateFile(full, 0x80000000, 1,
                        IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
                    if (file.IsInvalid) { file.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
                    held.Add(file);
                    Identity = Id(file, true);
                } catch { Dispose(); throw; }
            }
            /// <summary>
            /// Clearing the list makes repeated calls harmless. The constructor also calls this on
            /// failure with a partial list.
            /// </summary>
            public void Dispose() {
                for (int i = held.Count - 1; i >= 0; i--) held[i].Dispose();
                held.Clear();
            }
        }
        /// <summary>
        /// Drops every file pin and the root handle, whose missing delete sharing would block a
        /// delete-access open. It then reopens the root by path, checks its identity and sets the
        /// delete disposition. Error 145 returns false. The handles are already released whether it
        /// returns true, returns false or throws.
        /// </summary>
        internal override bool RemoveEmptyRoot() {
            Validate();
            foreach (SafeFileHandle handle in files.Values) handle.Dispose();
            files.Clear(); pinVersions.Clear();
            // The empty root's handle is retaining it; remove that one retaining
            // reference before the final identity-bound removal.
            SafeFileHandle retained = directories[directories.Count - 1];
            directories.RemoveAt(directories.Count - 1);
            retained.Dispose();
            // Full sharing plus delete and read-attribute access. Backup semantics and
            // reparse-point opening match OpenDirectory.
            using (SafeFileHandle handle = CreateFile(path, 0x00010000 | 0x00000080, 7, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (Id(handle, false) != identity) throw new InvalidOperationException("ROOT_IDENTITY_CHANGED");
                byte dispose = 1;
                if (!SetFileInformationByHandle(handle, 4, ref dispose, 1)) {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 145) return false;
                    throw new Win32Exception(error);
                }
            }
            return true;
        }
        /// <summary>
        /// Closes file pins first, then directories from the root outward. The cleared lists make a
        /// second call do nothing.
        /// </summary>
        public override void Dispose() {
            foreach (SafeFileHandle handle in files.Values) handle.Dispose(); files.Clear();
            for (int i = directories.Count - 1; i >= 0; i--) directories[i].Dispose(); directories.Clear();
        }
    }

    /// <summary>
    /// Run returns 0 when every check passes. Otherwise it returns 14 off Windows, 15 for a runtime
    /// or target mismatch, 16 for a registry view failing, 17 for an unexpected digest length, and
    /// 18 for any exception.
    /// </summary>
    internal static class RuntimeHealth {
        /// <summary>
        /// Only a boxed int at or above the threshold passes. A string or long value returns false.
        /// </summary>
        internal static bool ReleaseSupported(object value) {
            return value is int && (int)value >= 528040;
        }
        /// <summary>
        /// A missing key returns false, and the value must be stored as a DWORD.
        /// </summary>
        private static bool ViewReady(RegistryView view) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) {
                using (RegistryKey net = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false)) {
                    return net != null && net.GetValueKind("Release") == RegistryValueKind.DWord
                        && ReleaseSupported(net.GetValue("Release"));
                }
            }
        }
        internal static int Run() {
            if (!WindowsAcl.IsWindows) return 14;
            try {
                TargetFrameworkAttribute target = (TargetFrameworkAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(TargetFrameworkAttribute));
                if (Environment.Version.Major != 4 || target == null
                        || target.FrameworkName != ".NETFramework,Version=v4.8") return 15;
                // The 64-bit view is checked only on a 64-bit operating system.
                if (!ViewReady(RegistryView.Registry32) || (Environment.Is64BitOperatingSystem
                        && !ViewReady(RegistryView.Registry64))) return 16;
                // A smoke test that SHA256 can be created and produces a 32-byte digest.
                using (SHA256 hash = SHA256.Create()) {
                    byte[] digest = hash.ComputeHash(new byte[] { 1, 2, 3 });
                    if (digest.Length != 32) return 17;
                }
                return 0;
            } catch { return 18; }
        }
    }
    internal static class PermanentRoot {
        [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint GetSystemWindowsDirectoryW(StringBuilder path, uint size);
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint GetDriveTypeW(string root);
        /// <summary>
        /// Accepts only drive-letter paths of 4 to 220 characters with an ASCII drive letter. "C:\"
        /// fails on length, "C:\a" passes, and "C:\a\" fails on its empty last component.
        /// Components that are ".", "..", end in a dot or space, or hold control or listed reserved
        /// characters are rejected.
        /// </summary>
        internal static bool LocalAbsolute(string path) {
            if (string.IsNullOrEmpty(path) || path.Length < 4 || path.Length > 220 || !char.IsLetter(path[0])
                || path[0] > 127 || path[1] != ':' || path[2] != '\\') return false;
            string[] components = path.Substring(3).Split('\\');
            foreach (string component in components) {
                if (component.Length == 0 || component == "." || component == ".."
                    || component.EndsWith(".") || component.EndsWith(" ")) return false;
                foreach (char ch in component) if (ch < 32 || "/:\"*?<>|".IndexOf(ch) >= 0) return false;
            }
            return true;
        }
        /// <summary>
        /// Makes no OS calls and checks only its arguments. managed and known must match ignoring
        /// case, and known must be neither the Windows directory nor inside it. For example, known
        /// "C:\Apps" with Windows directory "C:\Windows" returns "C:\Apps\SelnevanBridgeCandidate".
        /// </summary>
        internal static string Validate(string managed, string known, string windows, uint driveType, bool exists, bool reparse) {
            if (!LocalAbsolute(managed) || !LocalAbsolute(known) || !LocalAbsolute(windows)
                || driveType != 3 || !exists || reparse) throw new InvalidOperationException("PERMANENT_ROOT_UNAVAILABLE");
            if (!string.Equals(managed, known, StringComparison.OrdinalIgnoreCase)
                || string.Equals(known, windows, StringComparison.OrdinalIgnoreCase)
                || known.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("PERMANENT_ROOT_AUTHORITY_MISMATCH");
            return known + "\\SelnevanBridgeCandidate";
        }
        /// <summary>
        /// Validates twice: first with exists true and reparse false, so the path shapes and
        /// authority are checked before the filesystem is touched, then again with the real
        /// attributes.
        /// </summary>
        internal static string Resolve() {
            string managed = Environment.GetFolderPath(Environment.Is64BitOperatingSystem
                ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            if (!LocalAbsolute(managed) || !WindowsAcl.IsWindows) throw new InvalidOperationException("PERMANENT_ROOT_UNAVAILABLE");
            Guid id = new Guid(Environment.Is64BitOperatingSystem
                ? "7c5a40ef-a0fb-4bfc-874a-c0f2e0b9fa8e" : "905e63b6-c1bf-494e-b29c-65b732d3d21a");
            IntPtr raw = IntPtr.Zero;
            try {
                if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out raw) != 0 || raw == IntPtr.Zero)
                    throw new InvalidOperationException("KNOWN_FOLDER_UNAVAILABLE");
                string known = Marshal.PtrToStringUni(raw);
                if (!LocalAbsolute(known)) throw new InvalidOperationException("KNOWN_FOLDER_INVALID");
                StringBuilder windows = new StringBuilder(260);
                uint count = GetSystemWindowsDirectoryW(windows, 260);
                // 0 means failure, and a value of 260 or more means the buffer was too small.
                if (count == 0 || count >= 260) throw new InvalidOperationException("WINDOWS_ROOT_UNAVAILABLE");
                // Safe because LocalAbsolute confirmed the form; this yields a drive root such as
                // "C:\".
                uint type = GetDriveTypeW(known.Substring(0, 3));
                Validate(managed, known, windows.ToString(), type, true, false);
                FileAttributes attrs = File.GetAttributes(known);
                return Validate(managed, known, windows.ToString(), type, (attrs & FileAttributes.Directory) != 0,
                    (attrs & FileAttributes.ReparsePoint) != 0);
            } finally {
                // The known-folder string is freed here on every path, including after the
                // exceptions thrown above.
                if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw);
            }
        }
    }
    /// <summary>
    /// The origin is normalized through ControlTransport.Policy, and the target is derived from the
    /// device. The byte body is copied both in and out, so it cannot change after construction.
    /// </summary>
    internal sealed class SourceDataPurpose {
        internal readonly string Origin;
        internal readonly string Device;
        internal readonly int Generation;
        internal readonly string Target;
        internal readonly string Date;
        internal readonly string Nonce;
        internal readonly string KeyId;
        private readonly byte[] body;
        internal SourceDataPurpose(string origin, string device, int generation,
                string date, string nonce, string kid, byte[] bytes) {
            Origin = new ControlTransport.Policy(origin).Origin;
            // Requires the lowercase "D" form, since ToString("D") emits lowercase. An uppercase
            // copy of a valid GUID fails this check, and a malformed 36-character string throws
            // from the Guid constructor.
            if (device == null || device.Length != 36 || new Guid(device).ToString("D") != device || generation < 1)
                throw new FormatException("S1_SCOPE");
            Device = device; Generation = generation;
            Target = "/api/bridge/v1/devices/" + device + "/source-data/orders";
            Date = date; Nonce = nonce; KeyId = kid;
            body = (byte[])bytes.Clone();
            // Called once so that input the codec rejects fails at construction.
            Canonical();
        }
        internal byte[] Body { get { return (byte[])body.Clone(); } }
        /// <summary>
        /// Always canonicalizes as a POST to Target, using the stored fields.
        /// </summary>
        internal byte[] Canonical() {
            return Control.PopCodec.Canonical(Origin, "POST", Target, Date, Nonce, body, Generation, Device, KeyId);
        }
    }
}
