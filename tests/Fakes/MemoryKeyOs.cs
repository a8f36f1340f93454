using System;
using System.Security.Cryptography;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// An in-memory IKeyOs over a software RSA-2048 key that the test hands in. It keeps the
    /// order of checks of the Windows key store (guard, identity, guard) and hands out the key as a
    /// 283-byte RSAPUBLICBLOB. Exists says whether the named key is in the store.
    /// </summary>
    internal sealed class MemoryKeyOs : IKeyOs
    {
        private readonly RSA key;
        internal bool Exists;
        internal int Created, Signed;

        internal MemoryKeyOs(RSA key, bool exists = true)
        {
            if (key == null) throw new ArgumentNullException();
            this.key = key;
            Exists = exists;
        }

        public void RequireIdentity(bool provisioning) { }

        public IKeyHandle OpenExisting()
        {
            RequireIdentity(false);
            // NTE_BAD_KEYSET, as the Windows store reports a missing key.
            if (!Exists) throw new InvalidOperationException("CNG_OPENKEY_80090016");
            return new Handle(this);
        }

        public IKeyHandle CreateNew(KeyProvisioner.ProvisioningGuard guard)
        {
            if (guard == null) throw new InvalidOperationException("PROVISION_SCOPE_REQUIRED");
            guard.Check();
            RequireIdentity(true);
            guard.Check();
            // NTE_EXISTS: a key is never created over an existing one.
            if (Exists) throw new InvalidOperationException("CNG_CREATE_8009000F");
            Exists = true;
            Created++;
            return new Handle(this);
        }

        /// <summary>The RSAPUBLICBLOB of a 2048-bit key with exponent 65537.</summary>
        private static byte[] PublicBlob(RSA rsa)
        {
            RSAParameters p = rsa.ExportParameters(false);
            byte[] b = new byte[24 + p.Exponent.Length + p.Modulus.Length];
            int[] header = { 0x31415352, p.Modulus.Length * 8, p.Exponent.Length, p.Modulus.Length, 0, 0 };
            for (int i = 0; i < header.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(header[i]), 0, b, i * 4, 4);
            Buffer.BlockCopy(p.Exponent, 0, b, 24, p.Exponent.Length);
            Buffer.BlockCopy(p.Modulus, 0, b, 24 + p.Exponent.Length, p.Modulus.Length);
            return b;
        }

        private sealed class Handle : IKeyHandle
        {
            private MemoryKeyOs os;
            internal Handle(MemoryKeyOs os) { this.os = os; }
            private MemoryKeyOs Live()
            {
                if (os == null) throw new InvalidOperationException("KEY_CLOSED");
                return os;
            }
            public void Validate() { Live(); }
            public byte[] PublicBlob() { return MemoryKeyOs.PublicBlob(Live().key); }
            public byte[] SignSha256(byte[] hash)
            {
                if (hash == null || hash.Length != 32) throw new InvalidOperationException("HASH_SHAPE");
                MemoryKeyOs o = Live();
                o.Signed++;
                return o.key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            public void Dispose() { os = null; }
        }
    }
}
