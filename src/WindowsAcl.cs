using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// The Windows checks every program shares. Off Windows, IsWindows is false, HardenLoader and
    /// ProtectIfWindows do nothing, Administrator is false, the ACL validators refuse and
    /// ForceDeleteTree deletes the tree without following links.
    /// </summary>
    internal static class WindowsAcl
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        // Untrusted principals may hold at most read, execute and synchronize (0x1200a9), the
        // mask the root and file descriptors of WindowsRootAccess grant LocalService and Users.
        private const int ReadMask = 0x001200A9;
        private const string ProtectedDirectory = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;LS)(A;OICI;0x1200a9;;;BU)";

        internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>
        /// Restricts DLL loading to System32 (LOAD_LIBRARY_SEARCH_SYSTEM32) before anything else
        /// loads. Off Windows there is no Windows loader to harden.
        /// </summary>
        internal static void HardenLoader()
        {
            if (!IsWindows) return;
            if (!SetDefaultDllDirectories(0x800u)) throw new Win32Exception(Marshal.GetLastWin32Error(), "LOADER_HARDENING_FAILED");
        }

        internal static bool Administrator()
        {
            if (!IsWindows) return false;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// A directory under the root: no reparse point, owned by SYSTEM, Administrators or the helper
        /// service, and no allow entry gives anyone else more than read and execute.
        /// </summary>
        internal static void ValidateRoot(string path)
        {
            if (!IsWindows) throw new InvalidOperationException("WINDOWS_ACL_REQUIRED");
            if ((File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != FileAttributes.Directory)
                throw new InvalidOperationException("ROOT_ACL_NOT_DIRECTORY");
            string denial = Denial(new RawSecurityDescriptor(Directory.GetAccessControl(path,
                AccessControlSections.Owner | AccessControlSections.Access).GetSecurityDescriptorBinaryForm(), 0));
            if (denial != null) throw new InvalidOperationException("ROOT_ACL_REJECTED", new IOException(denial));
        }

        /// <summary>The same rule for a file under the root.</summary>
        internal static void ValidateFile(string path)
        {
            if (!IsWindows) throw new InvalidOperationException("WINDOWS_ACL_REQUIRED");
            if ((File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
                throw new InvalidOperationException("FILE_ACL_NOT_FILE");
            string denial = Denial(new RawSecurityDescriptor(File.GetAccessControl(path,
                AccessControlSections.Owner | AccessControlSections.Access).GetSecurityDescriptorBinaryForm(), 0));
            if (denial != null) throw new InvalidOperationException("FILE_ACL_REJECTED", new IOException(denial));
        }

        /// <summary>
        /// Gives a directory the protected descriptor of the root itself. Off Windows the
        /// directory keeps what the file system gave it.
        /// </summary>
        internal static void ProtectIfWindows(string path)
        {
            if (!IsWindows) return;
            DirectorySecurity security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(ProtectedDirectory, AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access);
            Directory.SetAccessControl(path, security);
            ValidateRoot(path);
        }

        /// <summary>
        /// Deletes a tree bottom-up. A reparse point (link or junction) is deleted itself and never
        /// followed, and read-only attributes are cleared first so nothing is left behind.
        /// </summary>
        internal static void ForceDeleteTree(string path)
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
            {
                foreach (string entry in Directory.GetFileSystemEntries(path)) ForceDeleteTree(entry);
            }
            File.SetAttributes(path, (attributes & FileAttributes.Directory) != 0 ? FileAttributes.Directory : FileAttributes.Normal);
            if ((attributes & FileAttributes.Directory) != 0) Directory.Delete(path, false);
            else File.Delete(path);
        }

        // SYSTEM, Administrators and the helper service, which owns the slot folders under the root.
        private static bool Trusted(SecurityIdentifier sid)
        {
            return sid != null && (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
                || sid.Value == Selnevan.Bridge.Updates.StageIdentity.HelperSid);
        }

        private static string Denial(RawSecurityDescriptor descriptor)
        {
            if (!Trusted(descriptor.Owner)) return "owner:" + (descriptor.Owner == null ? "null" : descriptor.Owner.Value);
            // A null DACL grants everyone everything.
            if (descriptor.DiscretionaryAcl == null) return "dacl:null";
            int index = 0;
            foreach (GenericAce generic in descriptor.DiscretionaryAcl)
            {
                CommonAce ace = generic as CommonAce;
                if (ace == null || ace.IsCallback) return "ace:" + index + ":unsupported";
                // Inherit-only and deny entries grant nothing on this object itself.
                if ((ace.AceFlags & AceFlags.InheritOnly) == 0 && ace.AceQualifier == AceQualifier.AccessAllowed
                    && !Trusted(ace.SecurityIdentifier) && (ace.AccessMask & ~ReadMask) != 0)
                    return "ace:" + index + ":" + ace.SecurityIdentifier.Value + ":mask=0x" + ace.AccessMask.ToString("x8");
                index++;
            }
            return null;
        }
    }
}
