/*
 * Holds a pinned RSA release key and verifies manifest signatures with it. The key's id is the
 * SHA-256 hex digest of its modulus followed by its exponent. Verify accepts a manifest only if
 * its Key field equals that id and the signature covers a domain prefix plus the manifest's exact
 * bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Selnevan.Bridge.Updates
{
    internal sealed class ReleaseAuthority
    {
        private readonly RSAParameters key;
        private readonly string id;

        internal ReleaseAuthority()
        {
            // An authority built without a key has an empty id, so Verify returns false for every
            // input.
            id = string.Empty;
        }

        internal ReleaseAuthority(RSAParameters publicKey)
        {
            // Accepts only a 256-byte modulus, the exponent bytes 01 00 01, and no private
            // exponent D.
            if (publicKey.Modulus == null || publicKey.Modulus.Length != 256 || publicKey.Exponent == null ||
                publicKey.Exponent.Length != 3 || publicKey.Exponent[0] != 1 || publicKey.Exponent[1] != 0 ||
                publicKey.Exponent[2] != 1 || publicKey.D != null)
                throw new ArgumentException("RSA2048 public only / 65537");
            key = new RSAParameters();
            key.Modulus = (byte[])publicKey.Modulus.Clone();
            key.Exponent = (byte[])publicKey.Exponent.Clone();
            // 259 bytes: the 256 modulus bytes followed by the 3 exponent bytes.
            byte[] material = new byte[259];
            Buffer.BlockCopy(key.Modulus, 0, material, 0, 256);
            Buffer.BlockCopy(key.Exponent, 0, material, 256, 3);
            id = Manifest.Digest(material);
        }

        internal string Id { get { return id; } }

        internal bool Verify(Manifest m, byte[] signature)
        {
            if (id.Length == 0 || m == null || m.Key != id || signature == null || signature.Length != 256) return false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    // Performs PKCS#1 v1.5 verification with SHA-256 over SignedBytes. A malformed
                    // key or signature throws CryptographicException, which is reported as false.
                    return rsa.VerifyData(SignedBytes(m.Wire), CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (CryptographicException) { return false; }
        }

        internal static byte[] SignedBytes(byte[] wire)
        {
            // The domain string ends in a NUL byte that separates the prefix from the manifest
            // text.
            byte[] domain = Encoding.ASCII.GetBytes("Selnevan.Bridge.ReleaseManifest.v1\0");
            byte[] signed = new byte[domain.Length + wire.Length];
            Buffer.BlockCopy(domain, 0, signed, 0, domain.Length);
            Buffer.BlockCopy(wire, 0, signed, domain.Length, wire.Length);
            return signed;
        }
    }
}
