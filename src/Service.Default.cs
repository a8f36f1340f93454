/*
 * Answers whether local pairing residue exists and deletes it, runs the helper service's serve
 * loops, validates update channel settings and builds the first update evidence anchor. Residue is
 * either a machine-wide CNG key or a named directory under a known system folder. Directories are
 * reached through a chain of pinned ancestor handles, and each level is opened relative to the
 * handle of the level above. HelperServiceRuntime runs exactly one serve mode on a background
 * thread. Its stop flag is shared with the permits it hands out, and a committed pairing run can
 * hand over to a successor runtime that later stop and status calls follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    sealed class WindowsLocalPairingForgetOs : ILocalPairingForgetOs
    {
        const uint ListDirectory = 1, ReadAttributes = 0x80, DeleteAccess = 0x00010000, Synchronize = 0x00100000;
        const uint ShareReadWrite = 3, ShareAll = 7, OpenExisting = 3, OpenFile = 1;
        const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
        const uint Directory = 16, ReparsePoint = 1024;
        const uint DirectoryOptions = 2097185, LeafOptions = 2097248;
        const int MachineKey = 0x20, Silent = 0x40;
        /// <summary>
        /// NtCreateFile and CNG status codes are compared as signed 32-bit ints, so failure values
        /// appear here as negative numbers.
        /// </summary>
        const int NotFound = -1073741772, PathNotFound = -1073741766, BadKeyset = -2146893802, KeyNotFound = -2146893807;
        const string ProgramFiles = "ProgramFilesX86", ProgramData = "ProgramData";
        /// <summary>
        /// The store folder is expected to hold these files and nothing else; Delete removes only
        /// the listed names before removing the folder.
        /// </summary>
        static readonly string[] JournalChildren = { "journal.bin" };
        static readonly string[] EnrollmentChildren = { "journal.bin", "witness.bin", "anchor.bin" };

        /// <summary>
        /// Describes a residue store: which known root folder it lives under, the directory name
        /// directly beneath that root, and the file names Delete removes from it.
        /// </summary>
        sealed class Store
        {
            internal readonly string Folder, Leaf;
            internal readonly string[] Children;
            internal Store(string folder, string leaf, string[] children) { Folder = folder; Leaf = leaf; Children = children; }
        }

        /// <summary>
        /// Laid out to match the record GetFileInformationByHandle fills in. Only attributes is
        /// read, to check whether the object is a directory or a reparse point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Info
        {
            internal uint attributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written;
            internal uint volume, sizeHi, sizeLo, links, indexHi, indexLo;
        }

        /// <summary>
        /// Counted UTF-16 name passed to NtCreateFile. The lengths are byte counts, and the buffer
        /// need not end in a terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct UnicodeName
        {
            internal ushort length, maximum;
            internal IntPtr buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct IoStatus
        {
            internal IntPtr status;
            internal UIntPtr information;
        }

        /// <summary>
        /// Object attributes for NtCreateFile. root holds the parent directory handle, so name is
        /// resolved relative to it rather than as a full path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Attributes
        {
            internal uint length;
            internal IntPtr root, name;
            internal uint flags;
            internal IntPtr security, qos;
        }

        [DllImport("shell32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("ntdll.dll", ExactSpelling = true)]
        static extern int NtCreateFile(out IntPtr handle, uint access, ref Attributes attributes, out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options, IntPtr ea, uint eaLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info info);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle h, int kind, ref byte value, uint size);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        static extern int NCryptOpenStorageProvider(out IntPtr provider, string name, int flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        static extern int NCryptOpenKey(IntPtr provider, out IntPtr key, string name, int legacy, int flags);

        [DllImport("ncrypt.dll")]
        static extern int NCryptDeleteKey(IntPtr key, int flags);

        [DllImport("ncrypt.dll")]
        static extern int NCryptFreeObject(IntPtr handle);

        public WindowsLocalPairingForgetOs() { }

        /// <summary>
        /// Maps a residue name to its store. Each journal residue sits under the program files root
        /// with a single journal file. The enrollment store sits under ProgramData with three
        /// files. Unknown names give null, and both callers turn that into ForgetResidueException.
        /// </summary>
        static Store StoreFor(string residue)
        {
            if (residue == "InitialBinding") return new Store(ProgramFiles, WindowsJournalOs.InitialBinding().StoreLeaf, JournalChildren);
            if (residue == "StartupContext") return new Store(ProgramFiles, WindowsJournalOs.StartupContext().StoreLeaf, JournalChildren);
            if (residue == "PublishedHead") return new Store(ProgramFiles, WindowsJournalOs.HeadPublication().StoreLeaf, JournalChildren);
            if (residue == "LocalAnchor") return new Store(ProgramFiles, WindowsJournalOs.LocalAnchor().StoreLeaf, JournalChildren);
            if (residue == "ActivationJournal") return new Store(ProgramFiles, new WindowsJournalOs().StoreLeaf, JournalChildren);
            if (residue == "LocalInitialize") return new Store(ProgramFiles, WindowsJournalOs.LocalInitialize().StoreLeaf, JournalChildren);
            if (residue == "EnrollmentStore") return new Store(ProgramData, "SelnevanBridgeEnrollment", EnrollmentChildren);
            return null;
        }

        /// <summary>
        /// "DeviceKey" is answered from the key store without touching the file system. Any other
        /// residue counts as present only if its directory opens beneath the pinned root and passes
        /// the directory and no-reparse-point check in Open.
        /// </summary>
        public bool Exists(string residue)
        {
            if (residue == "DeviceKey") return DeviceKey(false);
            var s = StoreFor(residue);
            if (s == null) throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_RESIDUE_UNKNOWN");
            // The last pin is the known folder itself. The leaf is opened against that handle so
            // that the path walked by Pin is the path used.
            var pins = Pin(s.Folder);
            try
            {
                using (var p = Open(pins[pins.Count - 1], s.Leaf, Synchronize | ReadAttributes, true))
                    return p != null;
            }
            finally { Release(pins); }
        }

        /// <summary>
        /// Deleting is idempotent: a missing key or a missing directory returns quietly. Unknown
        /// residue names still throw.
        /// </summary>
        public void Delete(string residue)
        {
            if (residue == "DeviceKey") { DeviceKey(true); return; }
            var s = StoreFor(residue);
            if (s == null) throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_RESIDUE_UNKNOWN");
            var pins = Pin(s.Folder);
            try
            {
                // ListDirectory access is requested on the folder so that its children can be
                // opened relative to this handle.
                using (var p = Open(pins[pins.Count - 1], s.Leaf, Synchronize | DeleteAccess | ReadAttributes | ListDirectory, true))
                {
                    if (p == null) return;
                    // Each child is opened as a plain file that must not be a reparse point. A
                    // missing child is skipped, so a partly deleted store can be deleted again.
                    foreach (var child in s.Children)
                        using (var c = Open(p, child, Synchronize | DeleteAccess | ReadAttributes, false))
                            if (c != null)
                                MarkDeleted(c, false);
                    // The folder is deleted last, after its children. Any file left in it that is
                    // not in Children makes the directory deletion fail, and MarkDeleted reports
                    // that.
                    MarkDeleted(p, true);
                }
            }
            finally { Release(pins); }
        }

        /// <summary>
        /// Asks for deletion through the already open handle rather than a path, so the object
        /// checked by Open is the one acted on.
        /// </summary>
        static void MarkDeleted(SafeFileHandle h, bool directory)
        {
            byte one = 1;
            if (SetFileInformationByHandle(h, 4, ref one, 1)) return;
            int native = Marshal.GetLastWin32Error();
            // On a directory, this one error code is reported as unknown residue. Any other
            // failure is reported as a refused delete, with the Win32 code appended in decimal.
            if (directory && native == 145) throw new ForgetResidueException((int)Code.ForgetUnknown, "FORGET_UNKNOWN_RESIDUE");
            throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_DELETE_REFUSED_WIN32_" + native);
        }

        /// <summary>
        /// Resolves a root folder and requires two independent lookups to agree. ProgramData maps
        /// to CommonApplicationData. The program files root maps to the x86 folder on a 64-bit OS
        /// and to the plain program files folder otherwise.
        /// </summary>
        static string Known(string folder)
        {
            Guid id = new Guid(folder == ProgramData ? "62ab5d82-fdc1-4dc3-a9dd-070d1d495d97" : Environment.Is64BitOperatingSystem ? "7c5a40ef-a0fb-4bfc-874a-c0f2e0b9fa8e" : "905e63b6-c1bf-494e-b29c-65b732d3d21a");
            IntPtr value = IntPtr.Zero;
            string path;
            try
            {
                // A non-zero result or a null pointer both count as failure. Memory returned by
                // the shell is freed in finally even when conversion throws.
                if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out value) != 0 || value == IntPtr.Zero)
                    throw new IOException("known folder unavailable");
                path = Marshal.PtrToStringUni(value);
            }
            finally { if (value != IntPtr.Zero) Marshal.FreeCoTaskMem(value); }
            string managed = Environment.GetFolderPath(folder == ProgramData ? Environment.SpecialFolder.CommonApplicationData : Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            // The path must pass the journal local-path check and equal the managed lookup,
            // ignoring case. Otherwise the root is rejected before any handle is opened.
            if (!WindowsJournalOs.LocalPath(path) || !string.Equals(path, managed, StringComparison.OrdinalIgnoreCase)) throw new IOException("root authority mismatch");
            return path;
        }

        /// <summary>
        /// Opens every directory from the volume root down to the known folder and keeps all of the
        /// handles open. The returned list is ordered root first, so its last entry is the known
        /// folder.
        /// </summary>
        static List<SafeFileHandle> Pin(string folder)
        {
            var paths = new List<string>();
            // Walks upward with GetDirectoryName until it returns null at the root, inserting at
            // index 0 each time. For example, C:\ProgramData yields [C:\, C:\ProgramData].
            for (var p = Known(folder); p != null; p = Path.GetDirectoryName(p))
                paths.Insert(0, p);
            var pins = new List<SafeFileHandle>();
            try
            {
                foreach (var p in paths)
                {
                    // BackupSemantics allows a directory to be opened as a handle.
                    // OpenReparsePoint opens a link itself instead of its target, and Inspect then
                    // rejects it.
                    var h = CreateFileW(p, Synchronize | ReadAttributes | ListDirectory, ShareReadWrite, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
                    if (h == null || h.IsInvalid)
                    {
                        if (h != null) h.Dispose();
                        throw new IOException("ancestor pin failed; win32=" + Marshal.GetLastWin32Error());
                    }
                    pins.Add(h);
                    // The handle is added before Inspect runs, so that a rejected handle is still
                    // disposed by the catch block.
                    Inspect(h, true);
                }
                return pins;
            }
            catch
            {
                Release(pins);
                throw;
            }
        }

        /// <summary>
        /// Disposes handles in reverse order, deepest first. Clearing the list makes a second
        /// Release call do nothing.
        /// </summary>
        static void Release(List<SafeFileHandle> pins)
        {
            for (int i = pins.Count - 1; i >= 0; i--)
                pins[i].Dispose();
            pins.Clear();
        }

        /// <summary>
        /// Rejects any reparse point and any object whose directory flag differs from what the
        /// caller expects. An object of the wrong kind is reported as ForgetUnknown rather than as
        /// an I/O error.
        /// </summary>
        static void Inspect(SafeFileHandle h, bool directory)
        {
            Info info;
            if (!GetFileInformationByHandle(h, out info)) throw new IOException("identity unavailable");
            if ((info.attributes & ReparsePoint) != 0 || ((info.attributes & Directory) != 0) != directory)
                throw new ForgetResidueException((int)Code.ForgetUnknown, "FORGET_UNEXPECTED_OBJECT");
        }

        /// <summary>
        /// Opens one name relative to the parent handle. It returns null when the name or path is
        /// not found, throws on any other failure status, and otherwise returns a handle that has
        /// passed Inspect.
        /// </summary>
        static SafeFileHandle Open(SafeFileHandle parent, string leaf, uint access, bool directory)
        {
            var native = Marshal.StringToHGlobalUni(leaf);
            var name = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeName)));
            try
            {
                // Lengths are in bytes and exclude or include the terminator. For "journal.bin",
                // which has 11 characters, length is 22 and maximum is 24.
                Marshal.StructureToPtr(new UnicodeName { length = (ushort)(leaf.Length * 2), maximum = (ushort)((leaf.Length + 1) * 2), buffer = native }, name, false);
                var attributes = new Attributes { length = (uint)Marshal.SizeOf(typeof(Attributes)), root = parent.DangerousGetHandle(), name = name, flags = 64 };
                IntPtr raw;
                IoStatus status;
                // Every sharing mode is allowed, and the create disposition only opens an existing
                // object, never creates one. Directory and leaf opens use different option sets.
                int code = NtCreateFile(out raw, access, ref attributes, out status, IntPtr.Zero, 0, ShareAll, OpenFile, directory ? DirectoryOptions : LeafOptions, IntPtr.Zero, 0);
                if (code == NotFound || code == PathNotFound) return null;
                if (code < 0) throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_OPEN_REFUSED_NT_" + code.ToString("x8"));
                // The handle is wrapped before Inspect runs, so that it is released if the object
                // turns out to be of the wrong kind.
                var h = new SafeFileHandle(raw, true);
                try { Inspect(h, directory); return h; }
                catch { h.Dispose(); throw; }
            }
            finally
            {
                // Both unmanaged buffers are freed only after NtCreateFile has returned, because
                // the name structure points into the string buffer.
                Marshal.FreeHGlobal(name);
                Marshal.FreeHGlobal(native);
            }
        }

        /// <summary>
        /// With delete false, reports whether the machine key exists. With delete true, also
        /// deletes it. A missing key gives false in both cases.
        /// </summary>
        static bool DeviceKey(bool delete)
        {
            IntPtr provider;
            int code = NCryptOpenStorageProvider(out provider, "Microsoft Software Key Storage Provider", 0);
            if (code != 0) throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_KSP_" + code.ToString("x8"));
            IntPtr key = IntPtr.Zero;
            try
            {
                // The machine-key flag selects the machine-wide key rather than a per-user key.
                // The silent flag forbids any UI.
                code = NCryptOpenKey(provider, out key, "SelnevanBridge.Device.RS256.v1", 0, MachineKey | Silent);
                // key is reset on every failed open so that finally does not free a handle that
                // was never validly opened.
                if (code == BadKeyset || code == KeyNotFound) { key = IntPtr.Zero; return false; }
                if (code != 0) { key = IntPtr.Zero; throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_KEY_OPEN_" + code.ToString("x8")); }
                if (!delete) return true;
                // The handle is zeroed only after a successful delete, so the finally block does
                // not free it a second time. The provider handle is freed on every path.
                code = NCryptDeleteKey(key, Silent);
                if (code != 0) throw new ForgetResidueException((int)Code.ForgetResidue, "FORGET_KEY_DELETE_" + code.ToString("x8"));
                key = IntPtr.Zero;
                return true;
            }
            finally
            {
                if (key != IntPtr.Zero) NCryptFreeObject(key);
                NCryptFreeObject(provider);
            }
        }

    }

    /// <summary>
    /// Runs one serve mode on a background thread. The mode is fixed by which fields the chosen
    /// factory sets, and Run tests them in this order: authority owner, pairing loop, broker
    /// worker, update poller, and otherwise staging.
    /// </summary>
    sealed class HelperServiceRuntime
    {
        /// <summary>
        /// Set by RequestStop to wake the one-second waits in Run and the staging listener.
        /// </summary>
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        readonly object gate = new object();
        readonly HelperAuthorityOwner authorityOwner;
        IBindingLifecycleSource brokerSource;
        readonly Image brokerWorker;
        readonly IOperationGuard brokerAdmission;
        readonly AdmissionFactory admission;
        readonly StageDispatcher stage;
        readonly UpdatePoller updater;
        readonly IHelperServeLoop pairing;
        /// <summary>
        /// Set only by the three-argument Pairing factory. They decide whether a finished pairing
        /// run hands over, and they build the runtime that takes over.
        /// </summary>
        System.Func<bool> committed; System.Func<HelperServiceRuntime> successor;
        HelperServiceRuntime next;
        Thread worker;
        bool started, closed, failed, faulted;
        bool inFlight;
        /// <summary>
        /// Stop flag: 0 while running, 1 once a stop has been requested. It is read with
        /// CompareExchange from several threads, including through the permits.
        /// </summary>
        int stopping;
        /// <summary>
        /// Message of the IOException the stage listener raises when it gives up because of a stop
        /// or a deadline. ServeStaging treats it as a normal end.
        /// </summary>
        const string StagingIdle = "STAGE_STOP_OR_DEADLINE";
        readonly System.Func<WaitHandle, Selnevan.Bridge.Updates.IStageConnection> listen;

        HelperServiceRuntime(IHelperServeLoop loop) { pairing = loop; }

        HelperServiceRuntime(HelperAuthorityOwner owner, Image worker, IOperationGuard admission)
        {
            authorityOwner = owner; brokerWorker = worker; brokerAdmission = admission;
        }

        HelperServiceRuntime(IBindingLifecycleSource source, Image worker, IOperationGuard admission)
        {
            brokerSource = source; brokerWorker = worker; brokerAdmission = admission;
        }

        /// <summary>
        /// A non-null admission makes this a staging runtime. Otherwise the update factory drives
        /// an update poller.
        /// </summary>
        HelperServiceRuntime(AdmissionFactory admission, IAutomaticUpdateFactory factory, System.Func<WaitHandle, Selnevan.Bridge.Updates.IStageConnection> listen)
        {
            this.admission = admission; this.listen = listen;
            if (admission != null) stage = new StageDispatcher(admission);
            else updater = new UpdatePoller(factory);
        }

        /// <summary>
        /// Without a listen delegate, staging listens on the Windows stage pipe.
        /// </summary>
        internal static HelperServiceRuntime Staging(AdmissionFactory admission) { return Staging(admission, null); }
        internal static HelperServiceRuntime Staging(AdmissionFactory admission, System.Func<WaitHandle, Selnevan.Bridge.Updates.IStageConnection> listen)
        {
            if (admission == null) throw new System.ArgumentNullException();
            return new HelperServiceRuntime(admission, null, listen);
        }
        internal static HelperServiceRuntime Activation(IAutomaticUpdateFactory factory)
        {
            if (factory == null) throw new System.ArgumentNullException();
            return new HelperServiceRuntime(null, factory, null);
        }
        internal static HelperServiceRuntime Pairing(IHelperServeLoop loop)
        {
            if (loop == null) throw new System.ArgumentNullException();
            return new HelperServiceRuntime(loop);
        }

        /// <summary>
        /// After the loop commits, Run creates, starts and publishes the successor instead of
        /// stopping the service.
        /// </summary>
        internal static HelperServiceRuntime Pairing(IHelperServeLoop loop, System.Func<bool> committed, System.Func<HelperServiceRuntime> successor)
        {
            if (loop == null || committed == null || successor == null) throw new System.ArgumentNullException();
            return new HelperServiceRuntime(loop) { committed = committed, successor = successor };
        }

        /// <summary>
        /// Reads next with a full fence, so callers on other threads see a successor published by
        /// Handover.
        /// </summary>
        internal HelperServiceRuntime Successor { get { return Interlocked.CompareExchange(ref next, null, null); } }

        bool Committed()
        {
            // A throwing commit check counts as not committed.
            try { return committed != null && committed(); } catch { return false; }
        }

        /// <summary>
        /// Returns false, so that Run stops this runtime, when a stop has already been requested or
        /// the successor fails to be built or started. A started successor that then fails is given
        /// 1000 ms to stop.
        /// </summary>
        bool Handover()
        {
            if (Interlocked.CompareExchange(ref stopping, 0, 0) != 0) return false;
            HelperServiceRuntime created = null;
            try { created = successor(); created.Start(); }
            catch { faulted = true; if (created != null) { try { created.Stop(1000); } catch { } } return false; }
            // Stopping is checked again after publishing. A RequestStop that ran before next
            // became visible could not have reached the successor, so the stop is passed on here.
            Interlocked.Exchange(ref next, created);
            if (Interlocked.CompareExchange(ref stopping, 0, 0) != 0) created.RequestStop();
            return true;
        }

        /// <summary>
        /// Lets the pairing loop poll for a stop and wait on the same stop event.
        /// </summary>
        sealed class PairingPermit : IOperationGuard, IStopNotice
        {
            readonly HelperServiceRuntime owner;
            internal PairingPermit(HelperServiceRuntime owner) { this.owner = owner; }
            public bool Check() { return Interlocked.CompareExchange(ref owner.stopping, 0, 0) == 0; }
            public WaitHandle StopRequested { get { return owner.stop; } }
        }

        internal static HelperServiceRuntime Authority(IBindingLifecycleSource source, Image worker, IOperationGuard admission)
        {
            if (source == null || worker == null || admission == null) throw new System.ArgumentNullException();
            return new HelperServiceRuntime(source, worker, admission);
        }

        internal static HelperServiceRuntime Authority(HelperAuthorityOwner owner, Image worker, IOperationGuard admission)
        {
            if (owner == null || worker == null || admission == null) throw new System.ArgumentNullException();
            return new HelperServiceRuntime(owner, worker, admission);
        }

        internal bool Faulted { get { HelperServiceRuntime r = Successor; return faulted || (r != null && r.Faulted); } }
        internal bool InFlight { get { HelperServiceRuntime r = Successor; return inFlight || (r != null && r.InFlight); } }
        /// <summary>
        /// Permits broker work only while no stop is requested and the external guard agrees. The
        /// stop flag is read before and after the guard, and any exception denies.
        /// </summary>
        sealed class BrokerPermit : IOperationGuard
        {
            readonly HelperServiceRuntime owner;
            internal BrokerPermit(HelperServiceRuntime owner) { this.owner = owner; }
            public bool Check() { try { return Interlocked.CompareExchange(ref owner.stopping, 0, 0) == 0 && owner.brokerAdmission.Check() && Interlocked.CompareExchange(ref owner.stopping, 0, 0) == 0; } catch { return false; } }
        }

        void ServeStaging()
        {
            Selnevan.Bridge.Updates.IStageConnection c;
            // The listener is given the stop event so that it can end a wait when a stop is
            // requested.
            try { c = listen != null ? listen(stop) : WindowsStagePipe.Listen(stop); }
            catch (IOException e) { if (e.Message == StagingIdle) return; throw; }
            using (c) stage.Serve(c);
        }

        /// <summary>
        /// Once a successor exists, status comes from the end of the successor chain. A runtime
        /// without an updater reports Unconfigured.
        /// </summary>
        internal AutomaticUpdateState UpdateState { get { HelperServiceRuntime r = Successor; if (r != null) return r.UpdateState; return updater == null ? AutomaticUpdateState.Unconfigured : updater.Status; } }

        /// <summary>
        /// A runtime can start only once. It also cannot start after it has been closed or once a
        /// stop has been requested.
        /// </summary>
        internal void Start()
        {
            lock (gate)
            {
                if (started || closed || Interlocked.CompareExchange(ref stopping, 0, 0) != 0) throw new IOException("HELPER_START_ONCE");
                started = true;
                worker = new Thread(Run) { IsBackground = true };
                // If the thread cannot start, the runtime is put into the stopped state before the
                // exception is rethrown, so a later Stop does not wait on it.
                try { worker.Start(); }
                catch { RequestStop(); throw; }
            }
        }

        void Run()
        {
            bool pairingCommitted = false;
            try
            {
                // Authority mode opens a new session after each serve ends or fails, with a 1 s
                // pause between sessions. A failure after the owner is no longer current is
                // rethrown and marks the runtime faulted.
                if (authorityOwner != null)
                {
                    BrokerPermit permit = new BrokerPermit(this);
                    // The loop also ends normally when the owner stops being current.
                    while (permit.Check() && authorityOwner.Current())
                    {
                        try { WindowsAuthorityServer.Serve(authorityOwner.OpenSession(), brokerWorker, permit); }
                        catch { if (!permit.Check()) break; if (!authorityOwner.Current()) throw; }
                        if (stop.WaitOne(1000)) break;
                    }
                }
                else if (pairing != null)
                {
                    // Each failed serve is retried after a 1 s pause until a stop is requested or
                    // the commit check reports success.
                    PairingPermit permit = new PairingPermit(this);
                    while (permit.Check())
                    {
                        try { pairing.ServeOnce(permit); }
                        catch { if (!permit.Check()) break; }
                        // Success is recognised only while no stop is pending, so a stop that
                        // races with the commit leaves the runtime to stop normally.
                        if (permit.Check() && Committed()) { pairingCommitted = true; break; }
                        if (stop.WaitOne(1000)) break;
                    }
                }
                else if (brokerWorker != null)
                {
                    // The source field is cleared before it is passed to Serve, so Stop's close
                    // step skips a source that Run has already taken.
                    IBindingLifecycleSource owned = brokerSource;
                    brokerSource = null;
                    WindowsAuthorityServer.Serve(owned, brokerWorker, new BrokerPermit(this));
                }
                else if (updater != null)
                    updater.Run(cancellation.Token);
                else
                    ServeStaging();
            }
            catch
            {
                // Any exception from a serve mode ends the run and marks it faulted. It is not
                // propagated.
                faulted = true;
            }
            finally
            {
                // Every exit requests a stop, except a committed pairing run whose successor was
                // started and published.
                if (!pairingCommitted || !Handover()) RequestStop();
            }
        }

        /// <summary>
        /// Can be called from any thread and more than once. It sets the flag and the event, passes
        /// the stop to any successor, and signals the stage dispatcher, the poller and the
        /// cancellation token.
        /// </summary>
        internal void RequestStop()
        {
            // The flag is set first so that permits deny new work before any waiting component is
            // woken.
            Interlocked.Exchange(ref stopping, 1);
            stop.Set();
            HelperServiceRuntime r = Successor; if (r != null) r.RequestStop();
            if (stage != null) stage.Stop();
            if (updater != null) updater.RequestStop();
            try { cancellation.Cancel(); } catch { failed = true; }
        }

        /// <summary>
        /// Waits up to milliseconds, then releases the runtime's resources once. It returns false
        /// if the time is outside 1–35000 ms, if the worker thread is still running, or if any
        /// close step failed.
        /// </summary>
        internal bool Stop(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 35000) return false;
            RequestStop();
            Stopwatch all = Stopwatch.StartNew();
            lock (gate)
            {
                // After a successful close, repeated calls return the recorded result without
                // waiting again.
                if (closed) return !failed;
                // A worker that is still running, or a Stop call made from the worker thread
                // itself, leaves the runtime open and marked in flight, so a later call can retry.
                if (worker != null && (worker.ThreadState & System.Threading.ThreadState.Unstarted) == 0 && (ReferenceEquals(worker, Thread.CurrentThread) || !worker.Join(milliseconds))) { inFlight = true; return false; }
                inFlight = false;
                HelperServiceRuntime r = Successor;
                if (r != null)
                {
                    r.RequestStop();
                    // The successor gets what is left of the budget, never less than 1 ms. With
                    // 5000 ms and 1200 elapsed it gets 3800; with 6000 elapsed it gets 1.
                    int rest = milliseconds - (int)Math.Min(milliseconds - 1, all.ElapsedMilliseconds);
                    // A successor still in flight leaves this runtime open too. A successor that
                    // closed with errors marks this runtime failed.
                    if (!r.Stop(rest)) { if (r.InFlight) return false; failed = true; }
                }
                if (updater != null)
                    try { updater.Dispose(); }
                    catch { failed = true; }
                // Each close step runs even if an earlier one failed, and the failures are
                // combined into the result.
                if (!CloseOnly.Try(authorityOwner)) failed = true;
                if (!CloseOnly.Try(brokerSource as System.IDisposable)) failed = true;
                brokerSource = null;
                if (admission != null && admission.CloseFailed) failed = true;
                closed = true;
                return !failed;
            }
        }
    }

    /// <summary>
    /// Holds update channel settings, checked when the object is built. For example, channel
    /// "beta", os "win8" or arch "arm64" is rejected, as is a consent or floor below 1.
    /// </summary>
    sealed class UpdateChannelConfig
    {
        internal readonly string ReleaseKeyId, ChannelBinding, Channel, OS, Arch;
        internal readonly long Consent, Floor;

        internal UpdateChannelConfig(string releaseKeyId, string channelBinding, long consent, long floor, string channel, string os, string arch)
        {
            if (!EvidenceAnchor.Token(releaseKeyId) || !EvidenceAnchor.Token(channelBinding) || consent < 1 || floor < 1 || (channel != "internal" && channel != "pilot" && channel != "stable") || (os != "win7sp1" && os != "win10" && os != "win11") || (arch != "x86" && arch != "x64")) throw new IOException("UPDATE_CHANNEL_CONFIG");
            ReleaseKeyId = releaseKeyId; ChannelBinding = channelBinding; Consent = consent; Floor = floor;
            Channel = channel; OS = os; Arch = arch;
        }
    }

    /// <summary>
    /// Builds the startup context and revision-1 evidence anchor for a new installation.
    /// </summary>
    static class UpdateAnchorGenesis
    {
        const string OwnerDomain = "Selnevan.UpdateAnchor.Owner.1\0";
        /// <summary>
        /// Encodes each byte as two lowercase hex digits, high nibble first. For example, 0xAB
        /// becomes "ab", so 32 bytes become 64 characters.
        /// </summary>
        static string Hex(byte[] b) { char[] c = new char[b.Length * 2]; for (int i = 0; i < b.Length; i++) { c[i * 2] = "0123456789abcdef"[b[i] >> 4]; c[i * 2 + 1] = "0123456789abcdef"[b[i] & 0x0f]; } return new string(c); }
        /// <summary>
        /// The owner token is the SHA-256 of the UTF-8 domain string followed by the installation
        /// value, so the same installation always gives the same token. The NUL at the end of the
        /// domain separates it from the installation value.
        /// </summary>
        static string OwnerToken(string installation) { using (var h = System.Security.Cryptography.SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(OwnerDomain + installation))); }
        /// <summary>
        /// Each call returns 32 fresh random bytes as 64 hex characters.
        /// </summary>
        static string FreshNonce() { byte[] raw = new byte[32]; using (var generator = System.Security.Cryptography.RandomNumberGenerator.Create()) generator.GetBytes(raw); return Hex(raw); }

        /// <summary>
        /// Null inputs, or an epoch or time below 1, throw before anything is built. The enrollment
        /// fingerprint is also validated first.
        /// </summary>
        internal static void Build(UpdateChannelConfig config, EnrollmentContext enrollment, string installation, string mapping, long epoch, long now, out StartupContext context, out EvidenceAnchor seed)
        {
            if (config == null || enrollment == null || installation == null || mapping == null) throw new IOException("GENESIS_INPUT");
            if (epoch < 1 || now < 1) throw new IOException("GENESIS_SCOPE");
            EnrollmentContext.ValidateConfiguration(enrollment.ConfigurationFingerprint);
            context = new StartupContext(installation, enrollment, config.ChannelBinding, mapping, config.Consent, epoch);
            seed = new EvidenceAnchor();
            seed.Owner = OwnerToken(installation); seed.Binding = config.ChannelBinding; seed.Config = enrollment.ConfigurationFingerprint;
            seed.Nonce = FreshNonce(); seed.Policy = config.ReleaseKeyId; seed.Revision = 1; seed.Epoch = epoch; seed.Consent = config.Consent; seed.Floor = config.Floor; seed.Sequence = 0; seed.TimeFloor = now;
            // The seed must pass its own validation and agree with the context on binding, consent
            // and epoch, and with the enrollment on configuration. Only then are the two out
            // values handed back as a consistent pair.
            if (!seed.Valid() || seed.Binding != context.Binding || seed.Config != enrollment.ConfigurationFingerprint || seed.Consent != context.Consent || seed.Epoch != context.Epoch || seed.Revision != 1) throw new IOException("GENESIS_SEED_SCOPE");
        }
    }

    /// <summary>
    /// Fixed switch that reports updates as enabled; nothing in this document changes it.
    /// </summary>
    static class UpdatePolicy
    {
        internal static readonly bool Enabled = true;
    }
}
