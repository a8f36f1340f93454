/*
 * Manages one machine-wide RSA signing key in the software key storage provider through direct
 * ncrypt calls. RequireIdentity gates entry: Windows NT 6 or later, no thread impersonation, and
 * the process running as SYSTEM for provisioning or helper pairing, or as LocalService otherwise,
 * with the matching service SID enabled in the token. CreateNew(guard) checks the guard and
 * identity, then CreateNative creates the key, sets length, export, usage and descriptor
 * properties, finalizes it, and reads them back through Key.Validate. OpenExisting opens the same
 * named key. Key exports the public blob and signs SHA-256 digests. Every nonzero native status
 * becomes an InvalidOperationException carrying the operation name and the status in hex.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge.ControlLifecycle {
    internal sealed class WindowsCng : IKeyOs {
        internal const string Provider =
            "Microsoft Software Key Storage Provider",
            Name = "SelnevanBridge.Device.RS256.v1";
        /// <summary>
        /// Machine and Silent are passed as ncrypt flags and also compared with the Key Type
        /// property. Pkcs1 serves both as the padding flag and as the expected Key Usage value,
        /// which CreateNative sets as 2.
        /// </summary>
        internal const int Machine = 0x20, Silent = 0x40, Pkcs1 = 2;
        private readonly bool helperPairing;

        internal WindowsCng()
            : this(false) {}

        internal WindowsCng(bool helperPairing) {
            this.helperPairing = helperPairing;
        }

        /// <summary>
        /// Derives a service SID under S-1-5-80: SHA-1 over the upper-cased name in UTF-16, with
        /// the 20-byte digest read as five 32-bit values at offsets 0, 4, 8, 12 and 16, each
        /// appended in decimal.
        /// </summary>
        internal static string ServiceSid(string name) {
            byte[] h;
            using (SHA1 s = SHA1.Create()) {
                h = s.ComputeHash(
                    Encoding.Unicode.GetBytes(name.ToUpperInvariant()));
            }
            string sid = "S-1-5-80";
            for (int i = 0; i < 20; i += 4) {
                sid += "-" + BitConverter.ToUInt32(h, i)
                    .ToString(CultureInfo.InvariantCulture);
            }
            return sid;
        }
        internal static readonly string WorkerSid = ServiceSid("SelnevanBridge"),
            HelperSid = ServiceSid("SelnevanBridgeStage");
        /// <summary>
        /// Owner and group are SYSTEM, and the DACL is protected. SYSTEM gets GA and the worker
        /// service SID gets GR. CngKeyDescriptor.Validate later checks the key's stored descriptor
        /// against this same string.
        /// </summary>
        internal static string Descriptor {
            get {
                return "O:SYG:SYD:P(A;;GA;;;SY)(A;;GR;;;"
                    + WorkerSid + ")";
            }
        }
        internal static byte[] DescriptorBytes() {
            System.Security.AccessControl.RawSecurityDescriptor d =
                new System.Security.AccessControl.RawSecurityDescriptor(
                    Descriptor);
            byte[] b = new byte[d.BinaryLength];
            d.GetBinaryForm(b, 0);
            return b;
        }
        internal static void ValidateDescriptor(byte[] b) {
            CngKeyDescriptor.Validate(b, Descriptor);
        }
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CheckTokenMembership(
            IntPtr token, byte[] sid, out bool member);
        internal bool HelperPairing {
            get { return helperPairing; }
        }
        /// <summary>
        /// The checks run from cheapest to most specific, and the first one that fails decides the
        /// error text.
        /// </summary>
        public void RequireIdentity(bool provisioning) {
            if (Environment.OSVersion.Platform
                    != PlatformID.Win32NT
                || Environment.OSVersion.Version.Major < 6) {
                throw new InvalidOperationException("WINDOWS_REQUIRED");
            }
            // GetCurrent(true) returns null unless the thread is impersonating. A non-null result
            // is therefore refused, which also means the membership check below tests the process
            // token.
            using (WindowsIdentity t = WindowsIdentity.GetCurrent(true)) {
                if (t != null) {
                    throw new InvalidOperationException("IMPERSONATION_REFUSED");
                }
            }
            // Provisioning and helper pairing must run as SYSTEM with the helper service SID;
            // every other use must run as LocalService with the worker service SID.
            bool helper = provisioning || helperPairing;
            using (WindowsIdentity w = WindowsIdentity.GetCurrent()) {
                if (w.User == null || w.User.Value != (helper
                    ? "S-1-5-18" : "S-1-5-19")) {
                    throw new InvalidOperationException("KEY_ACCOUNT");
                }
            }
            SecurityIdentifier sid =
                new SecurityIdentifier(helper ? HelperSid : WorkerSid);
            byte[] b = new byte[sid.BinaryLength];
            sid.GetBinaryForm(b, 0);
            bool member;
            // A zero token handle makes CheckTokenMembership use the caller's own token. It counts
            // only enabled groups, so a deny-only SID fails here too.
            if (!CheckTokenMembership(IntPtr.Zero, b, out member) || !member) {
                throw new InvalidOperationException(
                    "ENABLED_SERVICE_SID_REQUIRED");
            }
        }
        /// <summary>
        /// Turns a nonzero status into an error named by the operation; status -1 gives
        /// "CNG_OPENKEY_FFFFFFFF".
        /// </summary>
        private static void Check(string op, int status) {
            if (status != 0) {
                throw new InvalidOperationException("CNG_" + op
                    + "_" + status.ToString(
                        "X8", CultureInfo.InvariantCulture));
            }
        }
        /// <summary>
        /// Makes a property name safe for error text: "Export Policy" becomes "EXPORT_POLICY".
        /// </summary>
        private static string Op(string name) {
            char[] c = name.ToCharArray();
            for (int i = 0; i < c.Length; i++) {
                char u = char.ToUpperInvariant(c[i]);
                c[i] = (u >= 'A' && u <= 'Z') || (u >= '0' && u <= '9')
                    ? u : '_';
            }
            return new string(c);
        }
        /// <summary>
        /// ReleaseHandle cannot throw usefully, so it records the result of NCryptFreeObject.
        /// Callers read ReleaseFailed after Dispose and raise their own close errors.
        /// </summary>
        internal sealed class Handle : SafeHandleZeroOrMinusOneIsInvalid {
            internal bool ReleaseFailed;
            public Handle()
                : base(true) {}
            protected override bool ReleaseHandle() {
                ReleaseFailed = NCryptFreeObject(handle) != 0;
                return !ReleaseFailed;
            }
        }
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenStorageProvider(
            out Handle provider, string name, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenKey(
            Handle provider, out Handle key, string name,
            int legacy, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreatePersistedKey(
            Handle provider, out Handle key, string algorithm,
            string name, int legacy, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptSetProperty(Handle key,
            string name, byte[] data, int size, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptGetProperty(Handle key,
            string name, [Out] byte[] data, int size,
            out int result, int flags);
        [DllImport("ncrypt.dll")]
        private static extern int NCryptFinalizeKey(Handle key, int flags);
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptExportKey(Handle key,
            IntPtr exportKey, string type, IntPtr parameters,
            [Out] byte[] data, int size,
            out int result, int flags);
        [DllImport("ncrypt.dll")]
        private static extern int NCryptSignHash(Handle key,
            ref Padding padding, byte[] hash, int hashSize,
            [Out] byte[] signature, int size,
            out int result, int flags);
        [DllImport("ncrypt.dll")]
        private static extern int NCryptFreeObject(IntPtr handle);
        /// <summary>
        /// Marshals as the PKCS#1 padding info that NCryptSignHash expects, whose only field is the
        /// hash algorithm name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct Padding {
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Algorithm;
        }

        /// <summary>
        /// Opens the persisted machine key without UI. The provider handle is released on return,
        /// while the returned Key owns the key handle.
        /// </summary>
        public IKeyHandle OpenExisting() {
            RequireIdentity(false);
            using (Handle p = OpenProvider()) {
                Handle k;
                Check("OPENKEY", NCryptOpenKey(
                    p, out k, Name, 0, Machine | Silent));
                return new Key(k);
            }
        }
        /// <summary>
        /// The guardless overload always refuses, so provisioning has to go through the guarded
        /// overload.
        /// </summary>
        public IKeyHandle CreateNew() {
            throw new InvalidOperationException("PROVISION_SCOPE_REQUIRED");
        }
        public IKeyHandle CreateNew(KeyProvisioner.ProvisioningGuard guard) {
            if (guard == null) {
                throw new InvalidOperationException("PROVISION_SCOPE_REQUIRED");
            }
            // A guardless request fails before any cancellation or account
            // check, while an already-cancelled provision reports
            // cancellation before the identity check.
            guard.Check();
            RequireIdentity(true);
            guard.Check();
            return CreateNative(guard);
        }
        /// <summary>
        /// Ownership: the provider is closed explicitly on success so that a failed close is
        /// reported. The finally closes it on every other path. It also disposes the key handle
        /// unless ok was set, and this runs even if closing the provider throws.
        /// </summary>
        private static IKeyHandle CreateNative(KeyProvisioner.ProvisioningGuard guard) {
            if (guard == null) {
                throw new InvalidOperationException("PROVISION_SCOPE_REQUIRED");
            }
            guard.Check();
            Handle p = OpenProvider(), k = null;
            bool ok = false;
            try {
                // The provider must report descriptor support as a 4-byte value of exactly 1, or
                // no key is created.
                if (Number(p, "Security Descr Support") != 1) {
                    throw new InvalidOperationException("CNG_ACL_UNSUPPORTED");
                }
                guard.Check();
                Check("CREATE", NCryptCreatePersistedKey(
                    p, out k, "RSA", Name, 0, Machine));
                if (k == null || k.IsInvalid) {
                    throw new InvalidOperationException("CNG_HANDLE");
                }
                // The guard is checked before each property, so cancellation can stop provisioning
                // between any two native calls.
                Set(k, "Length", BitConverter.GetBytes(2048), 0, guard);
                Set(k, "Export Policy", BitConverter.GetBytes(0), 0, guard);
                Set(k, "Key Usage", BitConverter.GetBytes(2), 0, guard);
                // Writes the serialized Descriptor with flags 7. The read-back in Key.Validate
                // uses flags 0x5.
                Set(k, "Security Descr", DescriptorBytes(), 7, guard);
                guard.Check();
                Check("FINALIZE", NCryptFinalizeKey(k, Silent));
                Key result = new Key(k);
                // The key is re-read after finalizing, so properties the provider changed or
                // ignored are caught before the key is returned. A failure here leaves ok false,
                // and the finally disposes k, which is the same handle the Key wraps.
                result.Validate();
                p.Dispose();
                if (p.ReleaseFailed) {
                    throw new InvalidOperationException("CNG_PROVIDER_CLOSE_FAILED");
                }
                guard.Check();
                ok = true;
                return result;
            }
            finally {
                try {
                    if (!p.IsClosed) {
                        p.Dispose();
                    }
                } finally {
                    if (!ok && k != null) {
                        k.Dispose();
                    }
                }
            }
        }
        private static void Set(Handle k, string name, byte[] data, int flags, KeyProvisioner.ProvisioningGuard guard) {
            guard.Check(); Check("SETPROP_" + Op(name), NCryptSetProperty(k, name, data, data.Length, flags));
        }
        /// <summary>
        /// Uses the two-call pattern. A null buffer first returns the size, which must lie between
        /// 1 and 8192; the second call must then fill exactly that many bytes.
        /// </summary>
        private static byte[] Get(Handle k, string name, int flags) {
            int size; Check("GETPROP_" + Op(name), NCryptGetProperty(k, name, null, 0, out size, flags));
            if (size < 1 || size > 8192) throw new InvalidOperationException("CNG_PROPERTY_CAP");
            byte[] d = new byte[size]; int got; Check("GETPROP_" + Op(name), NCryptGetProperty(k, name, d, d.Length, out got, flags));
            if (got != d.Length) throw new InvalidOperationException("CNG_PROPERTY_SHAPE"); return d;
        }
        private static int Number(Handle k, string name) {
            // Requires exactly four bytes and reads them as an int in the machine's byte order.
            byte[] d = Get(k, name, 0); if (d.Length != 4) throw new InvalidOperationException("CNG_DWORD"); return BitConverter.ToInt32(d, 0);
        }
        private static string Text(Handle k, string name) {
            byte[] d = Get(k, name, 0);
            // Expects UTF-16LE ending in one two-byte null: "RSA" arrives as 8 bytes. The decoder
            // throws on invalid sequences, and embedded nulls are rejected so that no truncated
            // comparison can match.
            if (d.Length < 2 || d.Length % 2 != 0 || d[d.Length-1] != 0 || d[d.Length-2] != 0) throw new InvalidOperationException("CNG_TEXT");
            string s = new UnicodeEncoding(false, false, true).GetString(d, 0, d.Length - 2);
            if (s.IndexOf((char)0) >= 0) throw new InvalidOperationException("CNG_TEXT");
            return s;
        }
        private static Handle OpenProvider() {
            Handle p; Check("OPENPROV", NCryptOpenStorageProvider(out p, Provider, 0));
            if (p == null || p.IsInvalid) throw new InvalidOperationException("CNG_HANDLE");
            return p;
        }
        /// <summary>
        /// Wraps one key handle. After Dispose, Live throws KEY_CLOSED for every later operation.
        /// </summary>
        private sealed class Key : IKeyHandle {
            private Handle handle;
            internal Key(Handle h) {
                if (h == null || h.IsInvalid) {
                    throw new InvalidOperationException("CNG_HANDLE");
                }
                handle = h;
            }
            private Handle Live() {
                if (handle == null || handle.IsClosed) {
                    throw new InvalidOperationException("KEY_CLOSED");
                }
                return handle;
            }
            /// <summary>
            /// Each property must equal what CreateNative set. Key Type must equal Machine,
            /// Algorithm Name must be "RSA" and Name the fixed key name, and then the descriptor
            /// must pass CngKeyDescriptor.
            /// </summary>
            public void Validate() {
                Handle h = Live();
                if (Number(h, "Length") != 2048
                    || Number(h, "Export Policy") != 0
                    || Number(h, "Key Usage") != Pkcs1
                    || Number(h, "Key Type") != Machine
                    || Text(h, "Algorithm Name") != "RSA"
                    || Text(h, "Name") != Name) {
                    throw new InvalidOperationException("KEY_POLICY");
                }
                ValidateDescriptor(Get(h, "Security Descr", 0x5));
            }
            /// <summary>
            /// The reported size must be exactly 283 bytes before any buffer is allocated. The
            /// exported bytes go through KeyPublic.Parse before they are returned.
            /// </summary>
            public byte[] PublicBlob() {
                Handle h = Live(); int n;
                Check("EXPORT", NCryptExportKey(h, IntPtr.Zero,
                    "RSAPUBLICBLOB", IntPtr.Zero, null, 0, out n, 0));
                if (n != 283) throw new InvalidOperationException("PUBLIC_BLOB_CAP");
                byte[] b = new byte[n]; int got;
                Check("EXPORT", NCryptExportKey(h, IntPtr.Zero,
                    "RSAPUBLICBLOB", IntPtr.Zero, b, b.Length, out got, 0));
                if (got != n) throw new InvalidOperationException("PUBLIC_BLOB_SHAPE");
                KeyPublic.Parse(b); return b;
            }
            /// <summary>
            /// The digest must be 32 bytes, and the 256-byte buffer matches the 2048-bit key length
            /// that Validate enforces.
            /// </summary>
            public byte[] SignSha256(byte[] hash) {
                if (hash == null || hash.Length != 32) throw new InvalidOperationException("HASH_SHAPE");
                Padding pad; pad.Algorithm = "SHA256";
                byte[] s = new byte[256]; int got;
                // The first attempt is silent. If it fails, one plain retry follows.
                int st = NCryptSignHash(Live(), ref pad, hash, hash.Length, s, s.Length, out got, Pkcs1 | Silent);
                if (st != 0) {
                    int retry = NCryptSignHash(
                        Live(), ref pad, hash, hash.Length, s, s.Length, out got, Pkcs1);
                    if (retry == 0) st = 0;
                }
                // As a last attempt, a size query must report 256 before a further retry. If every
                // attempt fails, st still holds the first silent status, so that is the code Check
                // reports.
                int need;
                if (st != 0 && NCryptSignHash(Live(), ref pad, hash, hash.Length, null, 0, out need, Pkcs1)
                    == 0 && need == 256) {
                    int retry = NCryptSignHash(
                        Live(), ref pad, hash, hash.Length, s, s.Length, out got, Pkcs1);
                    if (retry == 0) st = 0;
                }
                Check("SIGN", st);
                if (got != 256) throw new InvalidOperationException("CNG_SIGNATURE_SHAPE");
                return s;
            }
            /// <summary>
            /// Interlocked.Exchange lets only one caller take the handle, so repeated or concurrent
            /// Dispose calls free it once. A failed native free is then raised as CNG_CLOSE_FAILED.
            /// </summary>
            public void Dispose() {
                Handle h = Interlocked.Exchange(ref handle, null);
                if (h != null) {
                    h.Dispose();
                    if (h.ReleaseFailed) {
                        throw new InvalidOperationException("CNG_CLOSE_FAILED");
                    }
                }
            }
        }
    }
}
