/*
 * Serializes a LocalReceipt into a bounded binary record and parses one back, accepting it only
 * against a pinned issuer and a pinned release authority. The record holds a profile tag, a
 * transcript length, the transcript bytes and a 256-byte signature. Decode reads the transcript
 * fields in a fixed order and checks the domain string and the release id. It then runs the
 * receipt's and the issuer's checks, regenerates the transcript and requires a byte-for-byte
 * match, so only the canonical encoding is accepted.
 */
using System.IO;
using System.Text;

namespace Selnevan.Bridge.Updates
{
    internal static class LocalReceiptWire
    {
        /// <summary>
        /// Largest encoded receipt in bytes, enforced by both Encode and Decode.
        /// </summary>
        internal const int Maximum = 2048;
        private const int Profile = 827477075;

        internal static byte[] Encode(LocalReceipt receipt)
        {
            if (receipt == null) throw new IOException("RECEIPT_REQUIRED");
            receipt = receipt.Copy();
            byte[] transcript = receipt.Transcript();
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Profile);
                // BinaryWriter writes a byte array raw without a length, so the length is written
                // explicitly before it.
                writer.Write(transcript.Length);
                writer.Write(transcript);
                // The signature is appended raw; Decode expects exactly 256 bytes here.
                writer.Write(receipt.Signature);
                writer.Flush();
                byte[] wire = stream.ToArray();
                if (wire.Length > Maximum) throw new IOException("RECEIPT_BOUNDS");
                return wire;
            }
        }

        internal static LocalReceipt Decode(byte[] bytes, ProvisioningTrust issuer, ReleaseAuthority release)
        {
            // 265 is the smallest possible record: a 4-byte profile, a 4-byte length, at least one
            // transcript byte and 256 signature bytes.
            if (bytes == null || bytes.Length < 265 || bytes.Length > Maximum || issuer == null ||
                issuer.Id == string.Empty || release == null)
                throw new IOException("RECEIPT_INPUT_OR_PINS");
            // Cloned so the caller cannot change the bytes while they are being parsed.
            bytes = (byte[])bytes.Clone();
            LocalReceipt receipt = new LocalReceipt();
            byte[] transcript;
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadInt32() != Profile) throw new IOException("RECEIPT_PROFILE");
                int length = reader.ReadInt32();
                // The declared length must account for every remaining byte. For example, a
                // 600-byte record must declare 600 - 264 = 336.
                if (length < 1 || length != bytes.Length - 264) throw new IOException("RECEIPT_LENGTH");
                transcript = reader.ReadBytes(length);
                receipt.Signature = reader.ReadBytes(256);
                if (transcript.Length != length || receipt.Signature.Length != 256 || stream.Position != stream.Length)
                    throw new IOException("RECEIPT_SHORT");
            }
            using (MemoryStream stream = new MemoryStream(transcript, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // ReadString reads a 7-bit-encoded length prefix followed by UTF-8 bytes; a
                // truncated transcript throws EndOfStreamException.
                if (reader.ReadString() != "Selnevan.Local.UpdateAdmission.1/fresh-slot-only")
                    throw new IOException("RECEIPT_DOMAIN");
                receipt.Origin = reader.ReadString();
                EvidenceAnchor anchor = new EvidenceAnchor();
                receipt.Anchor = anchor;
                anchor.Owner = reader.ReadString();
                anchor.Binding = reader.ReadString();
                anchor.Config = reader.ReadString();
                anchor.Nonce = reader.ReadString();
                anchor.Policy = reader.ReadString();
                anchor.Revision = reader.ReadInt64();
                anchor.Epoch = reader.ReadInt64();
                anchor.Consent = reader.ReadInt64();
                anchor.Floor = reader.ReadInt64();
                anchor.Sequence = reader.ReadInt64();
                anchor.TimeFloor = reader.ReadInt64();
                receipt.Current = App(reader);
                receipt.Good = App(reader);
                receipt.OS = reader.ReadString();
                receipt.Arch = reader.ReadString();
                receipt.Channel = reader.ReadString();
                receipt.Issued = reader.ReadInt64();
                receipt.Expires = reader.ReadInt64();
                // The transcript must end with the pinned release authority's Id and leave no
                // trailing bytes.
                if (reader.ReadString() != release.Id || stream.Position != stream.Length)
                    throw new IOException("RECEIPT_RELEASE_OR_TRAILING");
                receipt.Release = release;
            }
            // A failure of either Valid or issuer.Verify is reported as RECEIPT_SIGNATURE.
            if (!receipt.Valid() || !issuer.Verify(receipt)) throw new IOException("RECEIPT_SIGNATURE");
            // Re-encoding and comparing rejects other encodings of the same fields, such as a
            // string length prefix padded with extra 7-bit groups.
            byte[] canonical = receipt.Transcript();
            if (canonical.Length != transcript.Length) throw new IOException("RECEIPT_NONCANONICAL");
            int differences = 0;
            // Differences are OR-ed over every byte instead of stopping at the first mismatch.
            for (int i = 0; i < canonical.Length; i++) differences |= canonical[i] ^ transcript[i];
            if (differences != 0) throw new IOException("RECEIPT_NONCANONICAL");
            return receipt;
        }

        /// <summary>
        /// Called twice, for Current and then Good; the canonical comparison in Decode requires
        /// this field order to match the transcript encoding.
        /// </summary>
        private static AppEvidence App(BinaryReader r)
        {
            return new AppEvidence
            {
                Identity = r.ReadString(),
                Hash = r.ReadString(),
                Size = r.ReadInt64(),
                Version = r.ReadInt64(),
                Security = r.ReadInt64()
            };
        }
    }
}
