/*
 * Creates, checks, starts, stops and deletes one of two Windows services through the Service
 * Control Manager, and uses kernel32 process calls to confirm and end the service's process. The
 * constructor flag picks the role: the main service or the stage helper. Create and OpenOwned each
 * hand back a Lease that owns the service handle. Most lease operations first call Validate, which
 * re-reads the live configuration into an OwnedServiceConfig through ReadConfig, ReadDescription,
 * ReadPolicy and ReadSecurity, and passes each result to a ServiceRoleProof check. Start and
 * RunOnce on a fresh lease depend on an earlier successful Configure, which sets roleReady.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// One instance serves one role and one executable path. Every service handle it opens is
    /// closed in a finally block, unless a Lease takes it over.
    /// </summary>
    internal sealed class WindowsServices : IServiceOps
    {
        /// <summary>
        /// Holds the normalized full path. Create and OpenOwned compare it exactly with !=, while
        /// OwnProcess and TerminateOwnedProcess compare it with process image names ignoring case.
        /// </summary>
        private readonly string executable;
        /// <summary>
        /// Picks the stage role. It changes the service name, account, start mode, privileges, SDDL
        /// and restart policy, and it is the only role RunOnce accepts.
        /// </summary>
        private readonly bool helper;

        internal WindowsServices(string path) : this(path, false) { }

        /// <summary>
        /// Rejects an executable whose file name does not match the role. For example,
        /// "C:\x\BridgeService.exe" with stage true throws SERVICE_PAYLOAD_ROLE. The comparison is
        /// case-sensitive, so "bridgeservice.exe" is also rejected.
        /// </summary>
        internal WindowsServices(string path, bool stage)
        {
            executable = Path.GetFullPath(path);
            helper = stage;
            if (Path.GetFileName(executable) !=
                (helper ? "BridgeStage.exe" : "BridgeService.exe")) {
                throw new InvalidOperationException("SERVICE_PAYLOAD_ROLE");
            }
        }

        /// <summary>
        /// The same two names are written out again in ServiceSid and AnyServiceInstalled, so a
        /// rename has to change all three places.
        /// </summary>
        private string Name { get { return helper ? "SelnevanBridgeStage" : "SelnevanBridge"; } }
        private string Account { get { return ServiceRoleProof.Account(helper); } }
        private uint StartMode { get { return ServiceRoleProof.StartMode(helper); } }

        /// <summary>
        /// Builds the per-service SID string. It hashes the UTF-16 bytes of the upper-cased service
        /// name with SHA-1. The 20-byte digest is split at offsets 0, 4, 8, 12 and 16 into five
        /// unsigned 32-bit values, in machine byte order. Each value is appended in decimal after
        /// "S-1-5-80", which gives five extra sub-authorities.
        /// </summary>
        internal static string ServiceSid(bool helper)
        {
            using (SHA1 hash = SHA1.Create()) {
                byte[] digest = hash.ComputeHash(Encoding.Unicode.GetBytes(
                    (helper ? "SelnevanBridgeStage" : "SelnevanBridge").ToUpperInvariant()));
                string sid = "S-1-5-80";
                for (int offset = 0; offset < 20; offset += 4)
                    sid += "-" + BitConverter.ToUInt32(digest, offset)
                        .ToString(CultureInfo.InvariantCulture);
                return sid;
            }
        }

        /// <summary>
        /// Returns a multi-string with names separated by NUL and ended by a double NUL. Configure
        /// turns it into unmanaged UTF-16 with StringToHGlobalUni, and ReadPolicy later reads its
        /// bytes back.
        /// </summary>
        internal static string Privileges(bool helper)
        {
            return helper
                ? "SeChangeNotifyPrivilege\0SeImpersonatePrivilege\0\0"
                : "SeChangeNotifyPrivilege\0\0";
        }

        /// <summary>
        /// Must run straight after the P/Invoke it checks, because SetLastError captures only the
        /// most recent call's error code.
        /// </summary>
        private static void Check(bool ok)
        {
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Opens the local SCM with the access mask shown. The caller must close the handle, and
        /// every caller here does so in finally.
        /// </summary>
        private IntPtr Manager()
        {
            IntPtr scm = OpenSCManager(null, null, 0x0003);
            if (scm == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            return scm;
        }

        /// <summary>
        /// Errs toward "installed". It returns false only when both service names fail to open with
        /// the Missing error. Not running on Windows, an SCM open failure, any other error code, or
        /// any exception all give true.
        /// </summary>
        internal static bool AnyServiceInstalled()
        {
            try {
                if (!WindowsAcl.IsWindows) return true;
                IntPtr scm = OpenSCManager(null, null, 0x0001);
                if (scm == IntPtr.Zero) return true;
                try {
                    foreach (string name in new[] { "SelnevanBridge", "SelnevanBridgeStage" }) {
                        IntPtr service = OpenService(scm, name, 0x0004);
                        if (service != IntPtr.Zero) { CloseServiceHandle(service); return true; }
                        if (Marshal.GetLastWin32Error() != Missing) return true;
                    }
                    return false;
                }
                finally { CloseServiceHandle(scm); }
            }
            catch (Exception) {
                return true;
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero only when the service does not exist (Missing). Every other open
        /// failure throws, so callers can treat Zero as "absent".
        /// </summary>
        private IntPtr Open(IntPtr scm, uint access)
        {
            IntPtr service = OpenService(scm, Name, access);
            if (service == IntPtr.Zero && Marshal.GetLastWin32Error() != Missing)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return service;
        }

        private string ServiceSddl { get { return ServiceRoleProof.Sddl(helper); } }

        /// <summary>
        /// Turns the role's SDDL into the self-relative binary form that SetServiceObjectSecurity
        /// takes.
        /// </summary>
        private byte[] ServiceDescriptor()
        {
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(ServiceSddl);
            byte[] value = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(value, 0);
            return value;
        }

        /// <summary>
        /// This overload checks policy only when provenance is checked.
        /// </summary>
        private void Validate(IntPtr service, string token, bool provenance)
        {
            Validate(service, token, provenance, provenance);
        }

        /// <summary>
        /// The order matters. Identity (type, start, path, account and the like) is always checked
        /// first. Only with provenance does it go on to the description token, then the policy
        /// values if asked, then the ACL. Each read fills the same OwnedServiceConfig before its
        /// result is passed to ServiceRoleProof.Require.
        /// </summary>
        private void Validate(IntPtr service, string token, bool provenance, bool policy)
        {
            OwnedServiceConfig actual = new OwnedServiceConfig();
            ReadConfig(service, actual);
            ServiceRoleProof.Require(
                ServiceRoleProof.Identity(actual, helper, executable));
            if (!provenance) return;
            ReadDescription(service, actual);
            ServiceRoleProof.Require(ServiceRoleProof.Provenance(actual, token));
            if (policy) { ReadPolicy(service, actual);
                ServiceRoleProof.Require(ServiceRoleProof.Policy(actual, helper)); }
            ReadSecurity(service, actual);
            ServiceRoleProof.Require(ServiceRoleProof.Acl(actual, helper));
        }

        /// <summary>
        /// Uses the two-call size pattern. The first call, with no buffer, only reports the size
        /// needed, and its return value is ignored. That size must fall between 1 and 64 KiB before
        /// any allocation. The string pointers inside the structure point into the same buffer, so
        /// PtrToStringUni copies them before the buffer is freed. A null pointer gives a null
        /// string.
        /// </summary>
        private static void ReadConfig(IntPtr service, OwnedServiceConfig c)
        {
            uint needed;
            QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
            if (needed < 1 || needed > 0x10000) throw new InvalidOperationException("SERVICE_CONFIG_INVALID");
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try {
                Check(QueryServiceConfig(service, buffer, needed, out needed));
                Config value = (Config)Marshal.PtrToStructure(buffer, typeof(Config));
                c.Type = value.type; c.Start = value.start; c.ErrorControl = value.error;
                c.Path = Marshal.PtrToStringUni(value.path);
                c.Account = Marshal.PtrToStringUni(value.user);
                c.Group = Marshal.PtrToStringUni(value.group);
                c.Dependencies = Marshal.PtrToStringUni(value.dependencies);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Level 1 returns a buffer that begins with a pointer to the description text. A size of
        /// zero or over 4096 bytes counts as a missing provenance tag.
        /// </summary>
        private static void ReadDescription(IntPtr service, OwnedServiceConfig c)
        {
            uint needed;
            QueryServiceConfig2(service, 1, IntPtr.Zero, 0, out needed);
            if (needed < 1 || needed > 4096) throw new InvalidOperationException("SERVICE_PROVENANCE_MISSING");
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try {
                Check(QueryServiceConfig2(service, 1, buffer, needed, out needed));
                c.Description = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Reads three DWORD settings, then the required-privileges block, then the failure-actions
        /// block. Every size is bounded before memory is allocated, and each buffer is freed on
        /// every path.
        /// </summary>
        private static void ReadPolicy(
            IntPtr service,
            OwnedServiceConfig c)
        {
            uint[] levels = { 3, 4, 5 };
            foreach (uint level in levels) {
                uint needed;
                QueryServiceConfig2(
                    service, level, IntPtr.Zero, 0, out needed);
                // Each of levels 3, 4 and 5 must report exactly a 4-byte value. Any other size
                // throws before the buffer is read.
                if (needed != 4) throw new InvalidOperationException(
                    "SERVICE_POLICY_SIZE");
                IntPtr buffer = Marshal.AllocHGlobal(4);
                try {
                    Check(QueryServiceConfig2(
                        service, level, buffer, 4, out needed));
                    int value = Marshal.ReadInt32(buffer);
                    if (level == 3) c.DelayedAuto = value;
                    else if (level == 4) c.FailureNonCrash = value;
                    else c.SidType = value;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            // The privileges buffer begins with a pointer to the name list, which sits later in
            // the same buffer. For example, on 64-bit with privilegeSize 64 and names at buffer+8,
            // the offset is 8 and 56 bytes are copied. An offset below the pointer size, or past
            // the reported size, throws.
            uint privilegeSize;
            QueryServiceConfig2(
                service, 6, IntPtr.Zero, 0, out privilegeSize);
            if (privilegeSize < IntPtr.Size || privilegeSize > 4096)
                throw new InvalidOperationException("SERVICE_PRIVILEGES_SIZE");
            IntPtr privileges = Marshal.AllocHGlobal((int)privilegeSize);
            try {
                Check(QueryServiceConfig2(
                    service, 6, privileges, privilegeSize, out privilegeSize));
                IntPtr names = Marshal.ReadIntPtr(privileges);
                long offset = names.ToInt64() - privileges.ToInt64();
                long payload = (long)privilegeSize - offset;
                if (offset < IntPtr.Size || offset > privilegeSize)
                    throw new InvalidOperationException("SERVICE_PRIVILEGES_INVALID");
                // Keeps the raw UTF-16 bytes, including terminators and any trailing bytes, for
                // ServiceRoleProof to compare.
                byte[] value = new byte[payload];
                Marshal.Copy(names, value, 0, value.Length);
                c.Privileges = value;
            }
            finally { Marshal.FreeHGlobal(privileges); }
            // Reuses privilegeSize as the failure-actions size. The reported size must at least
            // hold the FailureActions header, and no more than 4096 bytes.
            QueryServiceConfig2(
                service, 2, IntPtr.Zero, 0, out privilegeSize);
            if (privilegeSize < Marshal.SizeOf(
                    typeof(FailureActions)) || privilegeSize > 4096)
                throw new InvalidOperationException(
                    "SERVICE_FAILURE_ACTIONS");
            privileges = Marshal.AllocHGlobal((int)privilegeSize);
            try {
                // Saves the allocated size, because the out parameter of the next call overwrites
                // privilegeSize. The bounds check below must use the real allocation.
                uint allocated = privilegeSize;
                Check(QueryServiceConfig2(
                    service, 2, privileges, allocated, out privilegeSize));
                FailureActions actions =
                    (FailureActions)Marshal.PtrToStructure(
                        privileges, typeof(FailureActions));
                // Caps the action count at 8 before the arrays are sized from it.
                if (actions.Count > 8) throw new InvalidOperationException(
                    "SERVICE_FAILURE_ACTIONS");
                uint[] actionTypes = new uint[actions.Count];
                uint[] delays = new uint[actions.Count];
                // Each action takes 8 bytes: a type DWORD, then a delay DWORD. The array must
                // begin after the header and end inside the allocation. For example, Count 3 needs
                // offset plus 24 bytes no larger than allocated.
                if (actions.Count > 0) {
                    long offset = actions.Actions.ToInt64() -
                        privileges.ToInt64();
                    if (actions.Actions == IntPtr.Zero || offset <
                        Marshal.SizeOf(typeof(FailureActions)) ||
                        offset + 8L * actions.Count > allocated)
                        throw new InvalidOperationException(
                            "SERVICE_FAILURE_ACTIONS");
                    for (int i = 0; i < (int)actions.Count; i++) {
                        actionTypes[i] = (uint)Marshal.ReadInt32(
                            actions.Actions, i * 8);
                        delays[i] = (uint)Marshal.ReadInt32(
                            actions.Actions, i * 8 + 4);
                    }
                }
                // Command and Reboot are recorded only as present or absent, not as text.
                // FailureActionsRead marks that these fields hold real data.
                c.FailureActionsRead = true;
                c.FailureCount = actions.Count;
                c.FailureReset = actions.Reset;
                c.FailureTypes = actionTypes;
                c.FailureDelays = delays;
                c.FailureCommand = actions.Command != IntPtr.Zero;
                c.RebootMessage = actions.Reboot != IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(privileges); }
        }

        /// <summary>
        /// Uses the same two-call size pattern for the security descriptor, bounded to 64 KiB, and
        /// parses the bytes as a self-relative descriptor.
        /// </summary>
        private static void ReadSecurity(IntPtr service, OwnedServiceConfig c)
        {
            uint length; QueryServiceObjectSecurity(service, 5, null, 0, out length);
            if (length < 1 || length > 65536) throw new InvalidOperationException("SERVICE_ACL_INVALID");
            byte[] buffer = new byte[length];
            Check(QueryServiceObjectSecurity(service, 5, buffer, length, out length));
            c.Security = new RawSecurityDescriptor(buffer, 0);
        }

        /// <summary>
        /// Returns false only on Missing, because Open throws on any other failure. The probe
        /// handle is closed at once.
        /// </summary>
        public bool Exists()
        {
            IntPtr scm = Manager();
            try { IntPtr service = Open(scm, 0x0001);
                if (service == IntPtr.Zero) return false;
                CloseServiceHandle(service); return true; }
            finally { CloseServiceHandle(scm); }
        }

        /// <summary>
        /// Accepts only the path given to the constructor. It registers an own-process service with
        /// the role's display name, start mode, account and no password. The path is quoted so that
        /// spaces in it do not split the command line. An existing service or a duplicate name
        /// raises ServiceNotAcquiredException instead of a Win32Exception.
        /// </summary>
        public IServiceLease Create(string path, string token)
        {
            if (Path.GetFullPath(path) != executable) throw new InvalidOperationException("SERVICE_PATH_REJECTED");
            IntPtr scm = Manager(); IntPtr service = IntPtr.Zero;
            try {
                service = CreateService(scm, Name, helper ? "Selnevan Bridge Stage" : "Selnevan Bridge", 983551u, Own, StartMode,
                    Normal, "\"" + executable + "\"", null, IntPtr.Zero, null, Account, null);
                if (service == IntPtr.Zero) {
                    int err = Marshal.GetLastWin32Error();
                    if (err == Duplicate || err == DuplicateName) throw new ServiceNotAcquiredException();
                    throw new Win32Exception(err);
                }
                // Provenance is false, so the lease is fresh and untagged until Tag runs. Zeroing
                // the local afterwards hands the handle over. Only if the Lease constructor throws
                // does the finally block delete the service just created.
                Lease result = new Lease(this, service, token, false);
                service = IntPtr.Zero; return result;
            }
            finally {
                if (service != IntPtr.Zero) { DeleteService(service); CloseServiceHandle(service); }
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Returns null when the service is absent. Otherwise it runs full validation, with
        /// provenance, policy and ACL, before handing out a non-fresh, tagged lease. The requested
        /// access mask differs by role.
        /// </summary>
        public IServiceLease OpenOwned(string path, string token)
        {
            if (Path.GetFullPath(path) != executable) throw new InvalidOperationException("SERVICE_PATH_REJECTED");
            IntPtr scm = Manager(); IntPtr service = IntPtr.Zero;
            try { service = Open(scm, helper ? 0x00030035u : 0x00030025u);
                if (service == IntPtr.Zero) return null;
                Validate(service, token, true);
                Lease result = new Lease(this, service, token, true);
                service = IntPtr.Zero; return result;
            }
            finally { if (service != IntPtr.Zero) CloseServiceHandle(service); CloseServiceHandle(scm); }
        }

        /// <summary>
        /// Gives a started service CommandSeconds (15 s) to reach the requested state, and throws
        /// SERVICE_TIMEOUT otherwise.
        /// </summary>
        private static void Wait(IntPtr service, uint state)
        {
            if (!WaitFor(service, state, CommandSeconds)) throw new InvalidOperationException("SERVICE_TIMEOUT");
        }

        private static bool WaitFor(IntPtr service, uint state, int seconds)
        {
            Status ignored; return WaitFor(service, state, seconds, out ignored);
        }

        /// <summary>
        /// Queries at least once even when seconds is 0, then polls every 100 ms until the
        /// deadline, so 15 seconds is about 150 queries. status holds the last state queried, which
        /// RunOnce reads for the exit code.
        /// </summary>
        private static bool WaitFor(IntPtr service, uint state, int seconds, out Status status)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            do { Check(QueryServiceStatus(service, out status)); if (status.state == state) return true;
                Thread.Sleep(PollMilliseconds); }
            while (DateTime.UtcNow < deadline);
            return false;
        }

        /// <summary>
        /// Level 0 of QueryServiceStatusEx fills ProcessStatus. A stopped service reports 0 here,
        /// so that no stale PID gets used.
        /// </summary>
        private static uint ServicePid(IntPtr service)
        {
            ProcessStatus status = new ProcessStatus();
            uint needed;
            Check(QueryServiceStatusEx(service, 0, ref status,
                (uint)Marshal.SizeOf(typeof(ProcessStatus)), out needed));
            return status.state == Stopped ? 0 : status.pid;
        }

        /// <summary>
        /// Refuses PID 4 (SystemPid). Debug mode is entered best-effort and always left again. The
        /// process is ended only if its image path matches the executable, ignoring case, and the
        /// service still reports the same PID after the handle is opened. That ties the handle to
        /// the service's current process. It then waits up to 10 s for the exit.
        /// </summary>
        private void TerminateOwnedProcess(IntPtr service)
        {
            uint pid = ServicePid(service);
            if (pid == 0) return;
            if (pid == SystemPid) throw new InvalidOperationException("SERVICE_STOP_TIMEOUT");
            try { Process.EnterDebugMode(); } catch (Exception) { }
            IntPtr process = OpenProcess(0x00101001, false, pid);
            if (process == IntPtr.Zero) {
                int err = Marshal.GetLastWin32Error();
                try { Process.LeaveDebugMode(); } catch (Exception) { }
                throw new Win32Exception(err);
            }
            try {
                StringBuilder path = new StringBuilder(1024); uint size = 1024;
                Check(QueryFullProcessImageName(process, 0, path, ref size));
                if (!string.Equals(path.ToString(), executable,
                        StringComparison.OrdinalIgnoreCase) || ServicePid(service) != pid)
                    throw new InvalidOperationException("SERVICE_PROCESS_FOREIGN");
                Check(TerminateProcess(process, 0x20005310));
                WaitForSingleObject(process, 10000);
            }
            finally {
                CloseHandle(process);
                try { Process.LeaveDebugMode(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Gets a synchronize-capable handle to the service's process so that a later exit can be
        /// awaited. Any failure returns Zero instead of throwing, including a path mismatch or a
        /// changed PID. A handle that is not returned is closed in finally. The caller releases the
        /// one that is returned.
        /// </summary>
        private IntPtr OwnProcess(IntPtr service)
        {
            uint pid;
            try { pid = ServicePid(service); }
            catch (Win32Exception) { return IntPtr.Zero; }
            if (pid == 0 || pid == SystemPid) return IntPtr.Zero;
            IntPtr process = OpenProcess(0x00101000, false, pid);
            if (process == IntPtr.Zero) {
                try { Process.EnterDebugMode();
                    process = OpenProcess(0x00101000, false, pid); }
                catch (Exception) { }
                finally { try { Process.LeaveDebugMode(); }
                    catch (Exception) { } }
            }
            if (process == IntPtr.Zero) return IntPtr.Zero;
            bool owned = false;
            try {
                StringBuilder path = new StringBuilder(1024); uint size = 1024;
                owned = QueryFullProcessImageName(process, 0, path, ref size)
                    && string.Equals(path.ToString(), executable, StringComparison.OrdinalIgnoreCase)
                    && ServicePid(service) == pid;
                return owned ? process : IntPtr.Zero;
            }
            catch (Win32Exception) { return IntPtr.Zero; }
            finally { if (!owned) CloseHandle(process); }
        }

        /// <summary>
        /// A Zero handle counts as already exited. Otherwise it waits up to ExitProof milliseconds
        /// and returns true only when the process is signaled.
        /// </summary>
        private static bool AwaitExit(IntPtr process)
        {
            if (process == IntPtr.Zero) return true;
            return WaitForSingleObject(process, ExitProof) == Signaled;
        }

        private static void Release(IntPtr process)
        {
            if (process != IntPtr.Zero) CloseHandle(process);
        }

        /// <summary>
        /// Owns one service handle from Create or OpenOwned. Its flags track fresh (created by this
        /// instance), tagged (provenance written or already present), deleted and roleReady
        /// (Configure proved the role policy).
        /// </summary>
        private sealed class Lease : IServiceLease, IServiceConfigurationOs, IServiceOneShot, IDisposable
        {
            private readonly WindowsServices owner;
            private readonly string token;
            private readonly bool fresh;
            /// <summary>
            /// Built from fresh and the role. Configure, Start, Running and RunOnce call into it
            /// and pass this lease as the IServiceConfigurationOs it works through.
            /// </summary>
            private readonly ServiceSidPolicy policy;
            /// <summary>
            /// Zeroed by Dispose. Live rejects a zero handle and a deleted lease.
            /// </summary>
            private IntPtr handle;
            private bool tagged;
            private bool deleted;
            private bool roleReady;

            /// <summary>
            /// Provenance true means an existing, already validated service, so the lease starts
            /// tagged and not fresh. False means a new, untagged, fresh lease.
            /// </summary>
            internal Lease(WindowsServices o, IntPtr h, string id, bool provenance)
            { owner = o; handle = h; token = id; tagged = provenance; fresh = !provenance; policy = new ServiceSidPolicy(fresh, owner.helper); }
            private void Live() { if (handle == IntPtr.Zero || deleted) throw new InvalidOperationException("SERVICE_LEASE_CLOSED"); }
            /// <summary>
            /// Lets the configuration setters change only a service this lease created.
            /// </summary>
            private void Fresh() { Live(); if (!fresh) throw new InvalidOperationException("FRESH_SERVICE_CONFIGURATION_REQUIRED"); }

            /// <summary>
            /// Validates identity, and also the description and ACL once the lease is tagged, but
            /// never the policy values.
            /// </summary>
            void IServiceConfigurationOs.ValidateOwned()
            { Live(); owner.Validate(handle, token, tagged, false); }

            /// <summary>
            /// Checks identity, and the tag if set, before replacing the service's security with
            /// the role's SDDL descriptor.
            /// </summary>
            void IServiceConfigurationOs.SetAcl() { Fresh(); owner.Validate(handle, token, tagged, false); Check(SetServiceObjectSecurity(handle, SecurityFields, owner.ServiceDescriptor())); }
            /// <summary>
            /// Writes ServiceRoleProof.Tag(token) as the service description. After that, tagged is
            /// true, so every later Validate checks provenance against this same token.
            /// </summary>
            void IServiceConfigurationOs.Tag()
            {
                Fresh(); owner.Validate(handle, token, tagged, false);
                Description description;
                description = new Description();
                description.text = ServiceRoleProof.Tag(token);
                Check(SetDescription(handle, 1, ref description));
                tagged = true;
            }

            /// <summary>
            /// Allows only two writes on a tagged fresh lease: level 3 with value 0, and level 5
            /// with value 1. SetDword(5, 1) passes, while SetDword(3, 1) or SetDword(4, 0) throws
            /// SERVICE_POLICY_SCOPE.
            /// </summary>
            void IServiceConfigurationOs.SetDword(uint level, int value)
            {
                Fresh();
                if (!tagged || (level != 3 && level != 5) ||
                    (level == 5 ? value != 1 : value != 0))
                    throw new InvalidOperationException(
                        "SERVICE_POLICY_SCOPE");
                owner.Validate(handle, token, true, false);
                Check(ChangeServiceConfig2(handle, level, ref value));
            }

            /// <summary>
            /// Allows a size probe (bytes null and size 0) or an exact 4-byte read, only for levels
            /// 3 and 5. An API failure is returned as false, with the error code, instead of being
            /// thrown.
            /// </summary>
            bool IServiceConfigurationOs.QueryDword(
                uint level, byte[] bytes, uint size, out uint needed,
                out int error)
            {
                Live();
                if (!tagged || (level != 3 && level != 5) || (bytes == null
                        ? size != 0 : bytes.Length != 4 || size != 4))
                    throw new InvalidOperationException(
                        "SERVICE_POLICY_SCOPE");
                owner.Validate(handle, token, true, false);
                bool ok = QueryServicePolicy(
                    handle, level, bytes, size, out needed);
                error = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            }

            /// <summary>
            /// The order is: the SID policy step, then required privileges, then failure actions,
            /// then full validation with policy, then the start-mode and failure-policy checks.
            /// roleReady is set only when every step has returned. An exception leaves it false, so
            /// Start refuses to run.
            /// </summary>
            public void Configure()
            {
                Live(); policy.Configure(this);
                IntPtr privileges = Marshal.StringToHGlobalUni(WindowsServices.Privileges(owner.helper));
                try {
                    RequiredPrivileges value;
                    value = new RequiredPrivileges();
                    value.Names = privileges;
                    Check(SetPrivileges(handle, 6, ref value));
                }
                finally { Marshal.FreeHGlobal(privileges); }
                // Builds the unmanaged action array at 8 bytes per entry, type then delay, from
                // the role's tables. Reset is 86400 seconds, and the reboot message and command
                // pointers stay zero.
                FailureActions actions; actions = new FailureActions();
                IntPtr states = IntPtr.Zero;
                try
                {
                    uint[] restart = ServiceRoleProof.RestartTypes(owner.helper);
                    uint[] restartDelay =
                        ServiceRoleProof.RestartDelays(owner.helper);
                    states = Marshal.AllocHGlobal(8 * restart.Length);
                    for (int i = 0; i < restart.Length; i++)
                    {
                        Marshal.WriteInt32(
                            states, i * 8, (int)restart[i]);
                        Marshal.WriteInt32(
                            states, i * 8 + 4, (int)restartDelay[i]);
                    }
                    actions.Reset = 86400;
                    actions.Count = (uint)restart.Length;
                    actions.Actions = states;
                    Check(SetFailureActions(handle, 2, ref actions));
                }
                finally
                {
                    if (states != IntPtr.Zero) Marshal.FreeHGlobal(states);
                }
                // The three-argument Validate also checks the policy values just written, before
                // they are read again for the role checks.
                owner.Validate(handle, token, true);
                OwnedServiceConfig config = new OwnedServiceConfig();
                ReadConfig(handle, config);
                ServiceRoleProof.Require(
                    ServiceRoleProof.FreshStart(config, owner.helper));
                OwnedServiceConfig policyConfig = new OwnedServiceConfig();
                ReadPolicy(handle, policyConfig);
                ServiceRoleProof.Require(ServiceRoleProof.Failure(
                    policyConfig, owner.helper, false));
                roleReady = true;
            }

            /// <summary>
            /// Needs roleReady, the SID policy's readiness and full validation before it starts the
            /// service with no arguments. It then waits up to 15 s for the running state.
            /// </summary>
            public void Start() {
                Live();
                if (!roleReady) throw new InvalidOperationException(
                    "SERVICE_ROLE_POLICY_UNPROVEN");
                policy.RequireReady(this); owner.Validate(handle, token, true); Check(StartService(handle, 0, IntPtr.Zero)); Wait(handle, Started); }

            /// <summary>
            /// The lease is revalidated on every call. It returns true only when the current state
            /// equals Started, so a start-pending service returns false.
            /// </summary>
            public bool Running()
            { Live(); ServiceRoleProof.RequireRole(fresh, roleReady);
                if (fresh) policy.RequireReady(this);
                owner.Validate(handle, token, true); Status s;
                Check(QueryServiceStatus(handle, out s)); return s.state == Started; }

            /// <summary>
            /// The process handle is taken before the stop request, so the real exit can still be
            /// awaited after the SCM reports Stopped. No stop is sent if a stop is already pending,
            /// and NotActive or CannotAccept errors are tolerated. After 45 s without stopping, it
            /// revalidates, ends the verified process and allows 10 s more. The handle is always
            /// released.
            /// </summary>
            private void StopCore()
            {
                Status status; Check(QueryServiceStatus(handle, out status));
                if (status.state == Stopped) return;
                IntPtr process = owner.OwnProcess(handle);
                try {
                    if (status.state != StopPending && !ControlService(handle, StopControl, out status)) {
                        int err = Marshal.GetLastWin32Error();
                        if (err != NotActive && err != CannotAccept) throw new Win32Exception(err);
                    }
                    if (!WaitFor(handle, Stopped, StopSeconds)) { owner.Validate(handle, token, tagged, false); owner.TerminateOwnedProcess(handle);
                        if (!WaitFor(handle, Stopped, TerminateSeconds)) throw new InvalidOperationException("SERVICE_STOP_TIMEOUT"); }
                    WindowsServices.AwaitExit(process);
                }
                finally { WindowsServices.Release(process); }
            }

            /// <summary>
            /// Checks the policy values only for a lease that was opened, not created.
            /// </summary>
            public void StopOnly() { Live(); owner.Validate(handle, token, tagged, !fresh); StopCore(); }
            /// <summary>
            /// Does nothing on a second call, once deleted is set. MarkedForDelete counts as
            /// success. The handle stays open until Dispose.
            /// </summary>
            public void StopDelete()
            {
                if (deleted) return;
                owner.Validate(handle, token, tagged, !fresh);
                StopCore(); if (!DeleteService(handle)) { int err = Marshal.GetLastWin32Error();
                    if (err != MarkedForDelete) throw new Win32Exception(err); } deleted = true;
            }

            /// <summary>
            /// Runs the stage service once, with a single fixed argument, and only from the Stopped
            /// state. A fresh lease must also be role-ready. If the service has not stopped within
            /// 60 s, it is stopped and ONE_SHOT_TIMEOUT is thrown.
            /// </summary>
            public int RunOnce(string argument)
            {
                Live();
                if (!owner.helper ||
                    argument != "SelnevanBridge.ForgetLocalPairing.v1")
                    throw new InvalidOperationException("ONE_SHOT_SCOPE");
                if (fresh) {
                    if (!roleReady) throw new InvalidOperationException(
                        "SERVICE_ROLE_POLICY_UNPROVEN");
                    policy.RequireReady(this);
                }
                owner.Validate(handle, token, true);
                Status status;
                Check(QueryServiceStatus(handle, out status));
                if (status.state != Stopped)
                    throw new InvalidOperationException(
                        "ONE_SHOT_REQUIRES_STOPPED");
                // Builds a one-element array of string pointers. Both the array and the string are
                // freed once the start call returns, whether it succeeds or fails.
                IntPtr parameter = Marshal.StringToHGlobalUni(argument);
                IntPtr array = Marshal.AllocHGlobal(IntPtr.Size);
                try {
                    Marshal.WriteIntPtr(array, parameter);
                    Check(StartServiceWithArguments(
                        handle, 1, array));
                }
                finally {
                    Marshal.FreeHGlobal(array);
                    Marshal.FreeHGlobal(parameter);
                }
                // If the process has already exited, this is Zero, and AwaitExit then returns at
                // once.
                IntPtr process = owner.OwnProcess(handle);
                Status done;
                try {
                    if (!WindowsServices.WaitFor(handle, Stopped,
                            OneShotSeconds, out done)) {
                        StopCore();
                        throw new InvalidOperationException(
                            "ONE_SHOT_TIMEOUT");
                    }
                    WindowsServices.AwaitExit(process);
                }
                finally { WindowsServices.Release(process); }
                // Queries once more after the wait. OneShotExit gets the exit code seen at the
                // first Stopped state and the fresh state and exit code.
                Check(QueryServiceStatus(handle, out status));
                return HelperForget.OneShotExit(
                    done.winexit, status.state, status.winexit);
            }

            /// <summary>
            /// Only closes the handle. It neither stops nor deletes the service, and calling it
            /// twice is harmless.
            /// </summary>
            public void Dispose() { if (handle != IntPtr.Zero) { CloseServiceHandle(handle); handle = IntPtr.Zero; } }
        }

        /// <summary>
        /// StopSeconds and TerminateSeconds set the two stop waits in StopCore, and OneShotSeconds
        /// limits RunOnce.
        /// </summary>
        internal const int StopSeconds = 45; internal const int TerminateSeconds = 10;
        internal const int OneShotSeconds = 60;
        internal const int ProcessExitSeconds = 20;
        private const int CommandSeconds = 15;
        private const int PollMilliseconds = 100;
        /// <summary>
        /// ExitProof is the ProcessExitSeconds value of 20 seconds, given in milliseconds for
        /// WaitForSingleObject.
        /// </summary>
        private const uint ExitProof = 20000;
        private const uint Signaled = 0;
        private const uint SystemPid = 4;
        /// <summary>
        /// Own and Normal are passed to CreateService as the service type and the error control.
        /// </summary>
        private const uint Own = 16;
        private const uint Normal = 1;
        /// <summary>
        /// These values are compared with Status.state and ProcessStatus.state.
        /// </summary>
        private const uint Stopped = 1;
        private const uint StopPending = 3;
        private const uint Started = 4;
        private const uint StopControl = 1;
        private const uint SecurityFields = 0x80000007;
        /// <summary>
        /// These Win32 error codes are tested after OpenService, ControlService, DeleteService and
        /// CreateService fail.
        /// </summary>
        private const int Missing = 1060;
        private const int CannotAccept = 1061;
        private const int NotActive = 1062;
        private const int MarkedForDelete = 1072;
        private const int Duplicate = 1073;
        private const int DuplicateName = 1078;
        /// <summary>
        /// SetPrivileges, SetFailureActions and SetDescription all bind ChangeServiceConfig2W, each
        /// with the struct type its level expects.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetPrivileges(IntPtr s,
            uint level,
           [In] ref RequiredPrivileges value);
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetFailureActions(IntPtr s, uint level,
            ref FailureActions value);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string host, string db, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scm, string name, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scm, string name, string display, uint access,
            uint type, uint start, uint error, string path, string group, IntPtr tag,
            string dependencies, string user, string password);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool StartService(IntPtr service, uint count, IntPtr args);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr service, out Status status);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr service, uint control, out Status status);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref int value);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryServiceConfig(IntPtr service, IntPtr data, uint size, out uint needed);
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern bool SetDescription(IntPtr service, uint level, ref Description description);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryServiceConfig2(IntPtr service, uint level, IntPtr data, uint size, out uint needed);
        /// <summary>
        /// A byte-array overload of QueryServiceConfig2W. SizeParamIndex 3 makes the marshaler copy
        /// back up to size bytes into the caller's array.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern bool QueryServicePolicy(IntPtr service, uint level,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3), Out] byte[] data,
            uint size, out uint needed);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceObjectSecurity(IntPtr service, uint fields, byte[] descriptor);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceObjectSecurity(IntPtr service, uint fields, byte[] descriptor,
            uint length, out uint needed);
        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool StartServiceWithArguments(
            IntPtr service, uint count, IntPtr args);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr service, int level,
            ref ProcessStatus status, uint size, out uint needed);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
            StringBuilder name, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The fields must stay in this order, because PtrToStructure reads the unmanaged
        /// configuration block in sequence. display is never read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Config { internal uint type; internal uint start; internal uint error; internal IntPtr path; internal IntPtr group; internal uint tag; internal IntPtr dependencies; internal IntPtr user; internal IntPtr display; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Description { [MarshalAs(UnmanagedType.LPWStr)] internal string text; }
        /// <summary>
        /// The layout must match the unmanaged failure-actions block. ReadPolicy also uses its
        /// marshaled size as the lower bound on the reported buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct FailureActions { internal uint Reset; internal IntPtr Reboot; internal IntPtr Command; internal uint Count; internal IntPtr Actions; }
        /// <summary>
        /// Seven consecutive DWORDs. state and winexit are the fields read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Status { internal uint type; internal uint state; internal uint accepted; internal uint winexit; internal uint exit; internal uint checkpoint; internal uint hint; }
        /// <summary>
        /// The same layout as Status, plus the process ID and flags returned by
        /// QueryServiceStatusEx level 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct ProcessStatus { internal uint type; internal uint state; internal uint accepted; internal uint winexit; internal uint exit; internal uint checkpoint; internal uint hint; internal uint pid; internal uint flags; }
        /// <summary>
        /// A single pointer to the NUL-separated, double-NUL-ended privilege list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct RequiredPrivileges {
            internal IntPtr Names;
        }
    }
}
