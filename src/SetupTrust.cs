using System;
using System.IO;
using System.Reflection;

namespace Selnevan.Bridge {
    // Authenticode publisher trust. No publisher certificate is pinned in this build and no
    // Authenticode verification exists, so it is not configured and refuses every file.
    internal sealed class ReleaseTrust : ITrust {
        internal static bool PublisherConfigured { get { return false; } }
        public void Verify(string file) { throw new InvalidOperationException("RELEASE_PUBLISHER_UNCONFIGURED"); }
    }

    // The setup's own resources: the SBPS1 signed package set (Selnevan.PackageSet.Signed) and the
    // signed local initialize carrier. Either may be absent, which gives null.
    internal static class SetupCarrier {
        internal const string CarrierResource = "Selnevan.LocalInitialize.Carrier";
        internal const int MaxBytes = 65536;
        internal static byte[] SignedWire() { return Embedded(SignedPackageSet.Resource, MaxBytes); }
        internal static byte[] Wire() { return Embedded(CarrierResource, MaxBytes); }

        // A present resource must hold 1 to max bytes and be read in full.
        internal static byte[] Embedded(string name, int max) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null) return null;
                if (stream.Length < 1 || stream.Length > max) throw new InvalidOperationException("SETUP_RESOURCE_INVALID");
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0, read;
                while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                if (offset != bytes.Length) throw new InvalidOperationException("SETUP_RESOURCE_TRUNCATED");
                return bytes;
            }
        }
    }

    internal static class SetupTrust {
        // The running setup must be the file checked. With a publisher it is checked as a
        // release; otherwise its signed package set must verify against the pinned key and list
        // every payload it carries with the exact digest. A setup with neither is refused.
        internal static void VerifySelf(string file) {
            if (file == null || !string.Equals(Path.GetFullPath(file), Path.GetFullPath(Assembly.GetExecutingAssembly().Location), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SETUP_SELF_MISMATCH");
            if (ReleaseTrust.PublisherConfigured) { new ReleaseTrust().Verify(file); return; }
            if (Admitted() == null) throw new InvalidOperationException("SETUP_TRUST_UNCONFIGURED");
        }
        // The trust the installer checks the written payloads with.
        internal static ITrust Payloads() {
            return ProductTrust.Payloads(ReleaseTrust.PublisherConfigured ? null : Admitted(), Platform.Current().Architecture);
        }
        private static PackageSet Admitted() {
            byte[] wire = SetupCarrier.SignedWire();
            if (wire == null) return null;
            PackageSet set = SignedPackageSet.Verify(wire, LocalInitializeAuthority.Production());
            set.VerifyEmbedded(Assembly.GetExecutingAssembly().GetManifestResourceNames(),
                delegate(string name) { return SetupCarrier.Embedded(name, 8 * 1024 * 1024); });
            return set;
        }
    }

    // The trust for the installed root: release trust with a publisher, else the signed package set
    // recorded in the root when it was installed; a root with none falls to release trust, which
    // refuses.
    internal static class InstalledTrust {
        internal static byte[] Recorded(IRootLease owned) {
            IInstallationBootstrapRoot root = owned as IInstallationBootstrapRoot;
            if (root == null) throw new IOException("BOOTSTRAP_ROOT_REQUIRED");
            return root.ReadPackageSet();
        }
        internal static ITrust Select(byte[] recorded, LocalInitializeAuthority authority, string arch) {
            return ProductTrust.Payloads(recorded == null || ReleaseTrust.PublisherConfigured ? null : SignedPackageSet.Verify(recorded, authority), arch);
        }
        internal static ITrust Windows() {
            using (IRootLease owned = new WindowsRootStore().Open(PermanentRoot.Resolve()))
                return Select(Recorded(owned), LocalInitializeAuthority.Production(), Platform.Current().Architecture);
        }
    }
}
