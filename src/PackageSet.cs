/*
 * Verifies a signed package manifest and the payload files installed from it.
 * LocalInitializeAuthority holds one pinned RSA public key and checks SHA-256 signatures over a
 * domain tag followed by the body. SignedPackageSet unwraps the setup resource frame and passes
 * the package bytes and signature to PackageSet.FromSigned, which verifies them before parsing the
 * canonical manifest. PackageSetTrust then checks installed files against the manifest digests and
 * refuses stray code files, and ProductTrust picks between it and ReleaseTrust.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Selnevan.Bridge {
    /// <summary>
    /// Refusal that carries its reason code both in Reason and as the exception message.
    /// </summary>
    internal sealed class LocalInitializeRefused : IOException {
        internal readonly string Reason;
        internal LocalInitializeRefused(string reason) : base(reason) { Reason = reason; }
        internal LocalInitializeRefused(string reason, Exception inner) : base(reason, inner) { Reason = reason; }
    }

    // The trust is exactly one pinned RSA-2048 public key (exponent 65537); its id is the hash of the
    // modulus-then-exponent bytes. A missing, empty or mismatched key refuses every verified public step.
    internal sealed class LocalInitializeAuthority {
        internal const string CarrierDomain = "Selnevan.Bridge.LocalEnrollmentInitialize.v1\0";
        internal const string PackageDomain = "Selnevan.Bridge.PackageSet.v1\0";
        private const string PublicKeyBase64 = "1HCuCRlRbCBkAGGRlGrH/2S/9J+duj4+ywyHobVaGsNrjkNmaGFyeirlqQ7SEzkjDFdAISO00FF1G6BGTDaZwxuYKrwtKQcWZsLidm+idUw0cDP8Qy5eAPj9ThdJGjYLKRDnKTyaKL7G3bWewXLbVLwyEJWy2F+yonMrVGlR5wtZeR9kstSDIc+rXFTJWHN6fiogIROaEvNOm8NVY7Tv4WgCHwU9Po/3d+R6Vz7aYuTXkJLgCRFPwi0RNyUwHlyTe4+WPxCxlDgUQLZHVgJCO8fRKzo5f86V2eeM/PhFMXROASIbOCH39NYyPGgBuxOQO30+nUfnrVTD3xme5TPkcw==";
        private const string PublicKeyId = "988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900";
        private readonly RSAParameters key;
        private readonly string id;

        /// <summary>
        /// Empty id: Configured is false and Verify returns false for every input.
        /// </summary>
        private LocalInitializeAuthority() { id = string.Empty; }

        internal LocalInitializeAuthority(RSAParameters publicKey) {
            // Demands a 256-byte modulus with its top bit set (a full 2048-bit key), the exponent
            // bytes {1,0,1} exactly, and no private exponent.
            bool sound = publicKey.Modulus != null && publicKey.Modulus.Length == 256 && (publicKey.Modulus[0] & 0x80) != 0
                && publicKey.Exponent != null && publicKey.Exponent.Length == 3 && publicKey.Exponent[0] == 1
                && publicKey.Exponent[1] == 0 && publicKey.Exponent[2] == 1 && publicKey.D == null;
            if (!sound) throw new ArgumentException("RSA2048 public only / 65537");
            // The arrays are cloned so later changes to the caller's parameters cannot alter the
            // key.
            key = new RSAParameters { Modulus = (byte[])publicKey.Modulus.Clone(), Exponent = (byte[])publicKey.Exponent.Clone() };
            // The id is Product.Hash over 259 bytes: the 256 modulus bytes followed by the 3
            // exponent bytes.
            byte[] material = new byte[256 + 3];
            Buffer.BlockCopy(key.Modulus, 0, material, 0, 256);
            Buffer.BlockCopy(key.Exponent, 0, material, 256, 3);
            id = Product.Hash(material);
        }

        internal static LocalInitializeAuthority Unconfigured() { return new LocalInitializeAuthority(); }
        internal static LocalInitializeAuthority Production() {
            // An empty key constant gives an unconfigured authority; otherwise the computed id
            // must equal the pinned id or construction throws.
            if (PublicKeyBase64.Length == 0) return new LocalInitializeAuthority();
            LocalInitializeAuthority production = new LocalInitializeAuthority(new RSAParameters {
                Modulus = Convert.FromBase64String(PublicKeyBase64), Exponent = new byte[] { 1, 0, 1 } });
            if (production.Id != PublicKeyId) throw new InvalidOperationException("RELEASE_PIN_INCONSISTENT");
            return production;
        }
        internal bool Configured { get { return id.Length != 0; } }
        internal string Id { get { return id; } }

        /// <summary>
        /// Prepends the ASCII domain tag, including its trailing NUL, to the body, so a signature
        /// made under one domain does not verify under the other.
        /// </summary>
        internal static byte[] Signed(string domain, byte[] body) {
            byte[] tag = Encoding.ASCII.GetBytes(domain);
            byte[] signed = new byte[tag.Length + body.Length];
            Buffer.BlockCopy(tag, 0, signed, 0, tag.Length);
            Buffer.BlockCopy(body, 0, signed, tag.Length, body.Length);
            return signed;
        }
        internal bool Verify(string domain, byte[] body, byte[] signature) {
            // Returns false instead of throwing for no key, an unknown domain, null input or a
            // signature that is not 256 bytes.
            if (id.Length == 0 || (domain != CarrierDomain && domain != PackageDomain) || body == null
                || signature == null || signature.Length != 256) return false;
            try {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    // Keeps the imported public key out of any persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    // Uses PKCS#1 v1.5 with SHA-256 over the tagged bytes; any
                    // CryptographicException counts as a failed check.
                    return rsa.VerifyData(Signed(domain, body), CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            } catch (CryptographicException) { return false; }
        }
    }

    // Canonical LF text: a fixed header and at most 32 entries `NAME=<64 lowercase hex>\n` with ASCII
    // sorted unique names matching [A-Za-z0-9._-]{1,64}. Empty, CRLF, oversized fields, unsorted,
    // duplicate names and uppercase hex are refused. The exact signed bytes are the identity.
    internal sealed class PackageSet {
        internal const int MaxBytes = 4096;
        internal const int MaxEntries = 32;
        private const string Header = "selnevan.bridge.package.v1\n";
        internal readonly byte[] Wire;
        internal readonly string Hash;
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> names = new List<string>();

        private PackageSet(byte[] bytes) {
            // Rejects null input and any size outside the floor above the header or above MaxBytes
            // before copying.
            if (bytes == null || bytes.Length < Header.Length + 68 || bytes.Length > MaxBytes) throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
            Wire = (byte[])bytes.Clone();
            // Allows only LF and printable ASCII 33-126, so CR, tab, space and non-ASCII bytes all
            // fail.
            foreach (byte b in Wire) if (b != 10 && (b < 33 || b > 126)) throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
            string text = Encoding.ASCII.GetString(Wire);
            if (!text.StartsWith(Header, StringComparison.Ordinal) || text[text.Length - 1] != '\n') throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
            // The header and the final LF are removed before splitting. "A=<64 hex>\nB=<64 hex>\n"
            // gives two lines, while a blank line yields an empty entry that fails the '=' check.
            string[] lines = text.Substring(Header.Length, text.Length - Header.Length - 1).Split('\n');
            if (lines.Length < 1 || lines.Length > MaxEntries) throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
            string previous = null;
            foreach (string line in lines) {
                int equals = line.IndexOf('=');
                // '=' at index 1-64 bounds the name to 1-64 characters, and the length check fixes
                // the digest at 64 characters. Example: a 16-character name needs a line of
                // exactly 81 characters.
                if (equals < 1 || equals > 64 || line.Length != equals + 65) throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
                string name = line.Substring(0, equals), digest = line.Substring(equals + 1);
                foreach (char c in name) if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '.' && c != '_' && c != '-') throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
                foreach (char c in digest) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
                // Names must rise strictly in ordinal order, which also rejects a duplicate before
                // Dictionary.Add could throw.
                if (previous != null && string.CompareOrdinal(previous, name) >= 0) throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
                previous = name;
                entries.Add(name, digest);
                names.Add(name);
            }
            // The identity hash covers the exact wire bytes, header included.
            Hash = Product.Hash(Wire);
        }
        /// <summary>
        /// Parses only; no signature is checked here.
        /// </summary>
        internal static PackageSet FromAuthenticatedCarrierBytes(byte[] bytes) { return new PackageSet(bytes); }
        internal static PackageSet FromSigned(byte[] bytes, byte[] signature, LocalInitializeAuthority authority) {
            if (authority == null || !authority.Configured) throw new LocalInitializeRefused("LOCAL_INITIALIZE_TRUST_UNCONFIGURED");
            if (bytes == null || bytes.Length > MaxBytes || !authority.Verify(LocalInitializeAuthority.PackageDomain, bytes, signature))
                throw new LocalInitializeRefused("PACKAGE_SET_SIGNATURE_INVALID");
            return new PackageSet(bytes);
        }
        /// <summary>
        /// Writes the names and hashes in the order given, without sorting or validation; the
        /// result parses only if the inputs already follow the manifest rules.
        /// </summary>
        internal static byte[] Encode(string[] sortedNames, string[] hashes) {
            StringBuilder builder = new StringBuilder(Header);
            for (int i = 0; i < sortedNames.Length; ++i) builder.Append(sortedNames[i]).Append('=').Append(hashes[i]).Append('\n');
            return Encoding.ASCII.GetBytes(builder.ToString());
        }
        /// <summary>
        /// Returns a copy in manifest (sorted) order.
        /// </summary>
        internal string[] Names { get { return names.ToArray(); } }
        internal string Expected(string name) { string value; return name != null && entries.TryGetValue(name, out value) ? value : null; }

        // Portable installed-layout names come from the carrier; the Windows resource maps the
        // advised architecture (x86|x64) onto its own assemblies. Unknown names never resolve.
        internal static string Artifact(string installedName, string arch) {
            if (arch != "x86" && arch != "x64") throw new LocalInitializeRefused("PACKAGE_ARCHITECTURE_UNSUPPORTED");
            if (installedName == "BridgeService.exe") return "BridgeService." + arch + ".exe";
            if (installedName == "BridgeStage.exe") return "BridgeStage." + arch + ".exe";
            if (installedName == "BridgeStatus.exe") return "BridgeStatus.exe";
            return null;
        }

        // Setup may not carry an unlisted bridge payload, and every listed entry must hash exactly
        // to its listed digest.
        internal void VerifyEmbedded(string[] resourceNames, Converter<string, byte[]> read) {
            if (resourceNames == null || read == null) throw new LocalInitializeRefused("PACKAGE_EMBEDDED_MISMATCH");
            // A resource name ending in ".exe" in any letter case must match a listed name exactly
            // (ordinal).
            foreach (string resource in resourceNames)
                if (resource.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Expected(resource) == null)
                    throw new LocalInitializeRefused("PACKAGE_EMBEDDED_UNLISTED");
            // Each listed name is read and hashed; a null read or a different digest refuses the
            // whole set.
            foreach (string name in names) {
                byte[] bytes = read(name);
                if (bytes == null || Product.Hash(bytes) != entries[name]) throw new LocalInitializeRefused("PACKAGE_EMBEDDED_MISMATCH");
            }
        }
    }

    // The exact signed package set is the in-process truth: each listed artifact's bytes hash to its
    // listed digest, and no other code file exists in the installed directory.
    internal sealed class PackageSetTrust : ITrust {
        private readonly PackageSet set;
        private readonly string arch;
        internal PackageSetTrust(PackageSet set, string arch) {
            if (set == null) throw new LocalInitializeRefused("PACKAGE_SET_REQUIRED");
            // Calls Artifact only so that an unsupported architecture throws here instead of on
            // the first Verify.
            PackageSet.Artifact("BridgeService.exe", arch); // validate the advised architecture only
            this.set = set;
            this.arch = arch;
        }
        internal PackageSet Set { get { return set; } }

        public void Verify(string file) {
            if (file == null) throw new InvalidOperationException("PAYLOAD_INVALID");
            SafePaths.Check(file);
            // The installed file name is mapped to its per-architecture manifest name, so with x86
            // a BridgeService.exe is checked against the digest listed for BridgeService.x86.exe.
            // An unknown name maps to null, and Expected(null) reports it unlisted.
            string expected = PackageSet.Artifact(Path.GetFileName(file), arch);
            string digest = set.Expected(expected);
            if (digest == null) throw new InvalidOperationException("PAYLOAD_UNLISTED");
            if (!File.Exists(file)) throw new InvalidOperationException("PAYLOAD_MISSING");
            // The containing directory is scanned before the file is read, so stray code fails
            // even if this file's hash is correct.
            ExtraCode(Path.GetDirectoryName(Path.GetFullPath(file)));
            byte[] bytes;
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Accepts 1 byte up to 8 MiB (8388608) before allocating the buffer.
                if (stream.Length < 1 || stream.Length > 8388608L) throw new InvalidOperationException("PAYLOAD_INVALID");
                bytes = new byte[(int)stream.Length];
                int offset = 0, read;
                while (offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
                // A short read, or a byte still available after the expected length, means the
                // file changed while it was open.
                if (offset != bytes.Length || stream.ReadByte() != -1) throw new InvalidOperationException("PAYLOAD_CHANGED");
            }
            if (Product.Hash(bytes) != digest) throw new InvalidOperationException("PAYLOAD_HASH_MISMATCH");
        }
        internal void VerifyRoot(string root) {
            SafePaths.Check(root);
            // Verifies the three fixed bridge names, then scans the root itself, which also covers
            // a root where Verify threw before scanning.
            foreach (string name in new string[] { "BridgeService.exe", "BridgeStage.exe", "BridgeStatus.exe" }) Verify(SafePaths.Child(root, name));
            ExtraCode(root);
        }
        private static void ExtraCode(string directory) {
            // Only the exact bridge assemblies are admitted; any other .exe or .dll in the shared
            // directory is refused before any launch.
            foreach (string file in Directory.GetFiles(directory)) {
                string name = Path.GetFileName(file);
                if ((name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    && name != "BridgeService.exe" && name != "BridgeStage.exe" && name != "BridgeStatus.exe")
                    throw new InvalidOperationException("PAYLOAD_EXTRA_UNLISTED");
            }
        }
    }

    internal static class ProductTrust {
        // With a configured publisher, or without an admitted package set, release trust applies;
        // otherwise the signed set is the truth.
        internal static ITrust Payloads(PackageSet admitted, string arch) {
            if (ReleaseTrust.PublisherConfigured || admitted == null) return new ReleaseTrust();
            return new PackageSetTrust(admitted, arch);
        }
    }

    // The setup resource framing: 5 byte magic, 4 byte little endian package len, the signed
    // package bytes, then the 256 byte RSA signature over LocalInitializeAuthority.PackageDomain.
    internal static class SignedPackageSet {
        internal const string Resource = "Selnevan.PackageSet.Signed";
        /// <summary>
        /// 5 magic bytes plus a 4-byte length, the largest package, and the 256-byte signature.
        /// </summary>
        internal const int MaxBytes = 9 + PackageSet.MaxBytes + 256;
        internal static byte[] Encode(byte[] packages, byte[] signature) {
            using (MemoryStream stream = new MemoryStream()) {
                stream.Write(new byte[] { (byte)'S', (byte)'B', (byte)'P', (byte)'S', (byte)'1' }, 0, 5);
                // The length is written with BitConverter in host byte order and read back the
                // same way in Verify.
                stream.Write(BitConverter.GetBytes(packages.Length), 0, 4);
                stream.Write(packages, 0, packages.Length);
                stream.Write(signature, 0, signature.Length);
                return stream.ToArray();
            }
        }
        internal static PackageSet Verify(byte[] wire, LocalInitializeAuthority authority) {
            if (authority == null || !authority.Configured) throw new LocalInitializeRefused("LOCAL_INITIALIZE_TRUST_UNCONFIGURED");
            // The smallest accepted frame is 9 + 1 + 256 = 266 bytes.
            if (wire == null || wire.Length < 9 + 1 + 256 || wire.Length > MaxBytes
                || wire[0] != 'S' || wire[1] != 'B' || wire[2] != 'P' || wire[3] != 'S' || wire[4] != '1')
                throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
            int length = BitConverter.ToInt32(wire, 5);
            // The stated length must account for the whole frame: a 300-byte package requires a
            // 565-byte wire.
            if (length < 1 || length > PackageSet.MaxBytes || wire.Length != 9 + length + 256)
                throw new LocalInitializeRefused("PACKAGE_SET_INVALID");
            byte[] packages = new byte[length], signature = new byte[256];
            Buffer.BlockCopy(wire, 9, packages, 0, length);
            Buffer.BlockCopy(wire, 9 + length, signature, 0, 256);
            // The signature is checked before the manifest is parsed.
            return PackageSet.FromSigned(packages, signature, authority);
        }
    }
}
