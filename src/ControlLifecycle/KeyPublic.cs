using System;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.ControlLifecycle {
    /// <summary>
    /// Reads the 283-byte CNG RSAPUBLICBLOB of a 2048-bit key with exponent 65537: a 24-byte
    /// header (magic "RSA1", bit length, exponent, modulus and prime lengths), the 3-byte exponent
    /// at offset 24 and the 256-byte modulus at offset 27.
    /// </summary>
    internal static class KeyPublic {
        internal const int BlobLength = 283;
        private const int Magic = 0x31415352;

        /// <summary>
        /// Returns { RFC 7638 JWK, kid (its thumbprint), n }; any other blob shape is refused.
        /// </summary>
        internal static string[] Parse(byte[] blob) {
            if (blob == null || blob.Length != BlobLength
                || BitConverter.ToInt32(blob, 0) != Magic || BitConverter.ToInt32(blob, 4) != 2048
                || BitConverter.ToInt32(blob, 8) != 3 || BitConverter.ToInt32(blob, 12) != 256
                || BitConverter.ToInt32(blob, 16) != 0 || BitConverter.ToInt32(blob, 20) != 0
                || blob[24] != 1 || blob[25] != 0 || blob[26] != 1 || (blob[27] & 0x80) == 0) {
                throw new InvalidOperationException("PUBLIC_BLOB_SHAPE");
            }
            byte[] modulus = new byte[256];
            Buffer.BlockCopy(blob, 27, modulus, 0, 256);
            string n = PopCodec.Encode(modulus);
            string jwk = "{\"e\":\"AQAB\",\"kty\":\"RSA\",\"n\":\"" + n + "\"}";
            return new[] { jwk, PopCodec.RsaThumbprint(n, "AQAB"), n };
        }

        /// <summary>Constant-time comparison; a missing side is never equal.</summary>
        internal static bool Equal(byte[] a, byte[] b) {
            return a != null && b != null && AuthorityProtocol.Equal(a, b);
        }
    }
}
