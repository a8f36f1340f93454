/*
 * Restricts the current service process by replacing DACLs through Win32 calls. Harden first
 * confirms that the process runs as the expected worker or helper identity. It then sets its
 * token's default DACL, then protected DACLs on the token object and on the process object.
 * Descriptor builds each DACL as an SDDL string, and Acl converts that string into unmanaged
 * memory, which every caller frees after use.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge.Updates
{
    internal static class ServiceIsolation
    {
        private const int KernelObject = 6;
        private const uint ProtectedDacl = 0x80000004;
        private const uint TokenAccess = 0x40088;
        private const int TokenDefaultDacl = 6;

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", EntryPoint = "SetSecurityInfo")]
        private static extern uint SetSecurityInfo(IntPtr handle, int type, uint fields, IntPtr owner, IntPtr group,
            IntPtr dacl, IntPtr sacl);

        [DllImport("advapi32.dll", EntryPoint = "SetTokenInformation", SetLastError = true)]
        private static extern bool SetTokenInformation(SafeAccessTokenHandle token, int type, ref IntPtr value, int size);

        /// <summary>
        /// helper chooses which service SID owns full rights, token chooses token rights over
        /// process rights, and defaults builds the token's default DACL. Every variant is protected
        /// and grants the same rights to SY, BA and the owning SID, plus RC to S-1-3-4. Only the
        /// non-default variants add a narrow query entry for IU and, on the helper, for the worker
        /// SID.
        /// </summary>
        internal static string Descriptor(bool helper, bool token, bool defaults)
        {
            string own = helper ? StageIdentity.HelperSid : StageIdentity.WorkerSid;
            string rights = defaults ? "GA" : token ? "0xf01ff" : "0x1fffff";
            string sddl = "D:P(A;;" + rights + ";;;SY)(A;;" + rights + ";;;BA)(A;;" + rights + ";;;" + own +
                ")(A;;RC;;;S-1-3-4)";
            string query = token ? "0x8" : "0x101000";
            if (helper && !defaults) sddl += "(A;;" + query + ";;;" + StageIdentity.WorkerSid + ")";
            if (!defaults) sddl += "(A;;" + query + ";;;IU)";
            return sddl;
        }

        /// <summary>
        /// Returns an unmanaged copy of only the DACL part of the descriptor; the caller must
        /// release it with Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr Acl(string sddl)
        {
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(sddl);
            byte[] binary = new byte[descriptor.DiscretionaryAcl.BinaryLength];
            descriptor.DiscretionaryAcl.GetBinaryForm(binary, 0);
            IntPtr acl = Marshal.AllocHGlobal(binary.Length);
            Marshal.Copy(binary, 0, acl, binary.Length);
            return acl;
        }

        private static void Set(IntPtr handle, string descriptor)
        {
            IntPtr acl = Acl(descriptor);
            try
            {
                // SetSecurityInfo returns a Win32 error code, so any nonzero value counts as a
                // failure.
                if (SetSecurityInfo(handle, KernelObject, ProtectedDacl, IntPtr.Zero, IntPtr.Zero, acl, IntPtr.Zero) != 0)
                    throw new IOException("SERVICE_OBJECT_ACL_DENIED");
            }
            finally { Marshal.FreeHGlobal(acl); }
        }

        internal static void Harden(bool helper)
        {
            // Refuses to harden a process whose own identity does not match the requested role.
            StagePeer peer = WindowsStagePipe.CurrentPeer();
            if (helper ? !StageIdentity.Helper(peer) : !StageIdentity.Worker(peer))
                throw new IOException("SERVICE_IDENTITY_REQUIRED");
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(GetCurrentProcess(), TokenAccess, out token))
                throw new IOException("SERVICE_TOKEN_ACCESS_DENIED");
            using (token)
            {
                IntPtr acl = Acl(Descriptor(helper, true, true));
                try
                {
                    // The default-DACL information is a structure holding a single ACL pointer, so
                    // the pointer is passed by reference with size IntPtr.Size.
                    if (!SetTokenInformation(token, TokenDefaultDacl, ref acl, IntPtr.Size))
                        throw new IOException("SERVICE_DEFAULT_DACL_DENIED");
                }
                finally { Marshal.FreeHGlobal(acl); }
                // DangerousGetHandle is used while the enclosing using block keeps the
                // SafeAccessTokenHandle alive.
                Set(token.DangerousGetHandle(), Descriptor(helper, true, false));
                Set(GetCurrentProcess(), Descriptor(helper, false, false));
            }
        }
    }
}
