using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Selnevan.Bridge.Updates
{
    /// <summary>
    /// One revision of the local update anchor. Encode writes the fields in the order the decoders
    /// read them (LocalAnchorJournal.Decode, ProtectedHeadPublication.Decode, LocalReceiptWire):
    /// Owner, Binding, Config, Nonce, Policy, then Revision, Epoch, Consent, Floor, Sequence and
    /// TimeFloor.
    /// </summary>
    internal sealed class EvidenceAnchor
    {
        internal string Owner, Binding, Config, Nonce, Policy;
        internal long Revision, Epoch, Consent, Floor, Sequence, TimeFloor;

        /// <summary>
        /// A token is 64 lowercase hex digits, the form of every digest, id and nonce the anchor
        /// carries.
        /// </summary>
        internal static bool Token(string value) { return Manifest.Hex(value); }

        /// <summary>
        /// Revision, epoch, consent and floor start at 1; the sequence starts at 0 and the time
        /// floor at the genesis time.
        /// </summary>
        internal bool Valid()
        {
            return Token(Owner) && Token(Binding) && Token(Config) && Token(Nonce) && Token(Policy) &&
                Revision >= 1 && Epoch >= 1 && Consent >= 1 && Floor >= 1 && Sequence >= 0 && TimeFloor >= 1;
        }

        internal bool Same(EvidenceAnchor other)
        {
            return other != null && Owner == other.Owner && Binding == other.Binding && Config == other.Config &&
                Nonce == other.Nonce && Policy == other.Policy && Revision == other.Revision && Epoch == other.Epoch &&
                Consent == other.Consent && Floor == other.Floor && Sequence == other.Sequence && TimeFloor == other.TimeFloor;
        }

        internal EvidenceAnchor Copy() { return (EvidenceAnchor)MemberwiseClone(); }

        internal void Encode(BinaryWriter w)
        {
            if (!Valid()) throw new IOException("ANCHOR_INVALID");
            w.Write(Owner); w.Write(Binding); w.Write(Config); w.Write(Nonce); w.Write(Policy);
            w.Write(Revision); w.Write(Epoch); w.Write(Consent); w.Write(Floor); w.Write(Sequence); w.Write(TimeFloor);
        }
    }

    /// <summary>
    /// What a receipt states about one application image: its file identity, content hash, size,
    /// version and security level.
    /// </summary>
    internal sealed class AppEvidence
    {
        internal string Identity, Hash;
        internal long Size, Version, Security;
    }

    /// <summary>
    /// A locally signed update-admission receipt. The signature covers Transcript(), which is laid
    /// out as LocalReceiptWire.Decode reads it.
    /// </summary>
    internal sealed class LocalReceipt
    {
        internal const string Domain = "Selnevan.Local.UpdateAdmission.1/fresh-slot-only";
        internal EvidenceAnchor Anchor;
        internal string Origin;
        internal ReleaseAuthority Release;
        internal string OS, Arch, Channel;
        internal AppEvidence Current, Good;
        internal long Issued, Expires;
        internal byte[] Signature;

        internal LocalReceipt Copy()
        {
            return new LocalReceipt
            {
                Anchor = Anchor == null ? null : Anchor.Copy(), Origin = Origin, Release = Release, OS = OS, Arch = Arch,
                Channel = Channel, Current = App(Current), Good = App(Good), Issued = Issued, Expires = Expires,
                Signature = Signature == null ? null : (byte[])Signature.Clone()
            };
        }

        private static AppEvidence App(AppEvidence a)
        {
            return a == null ? null : new AppEvidence { Identity = a.Identity, Hash = a.Hash, Size = a.Size, Version = a.Version, Security = a.Security };
        }

        /// <summary>
        /// The app bounds are those the issuer enforces (LocalReceiptPublisher.App); a receipt
        /// lives for a positive span from Issued and carries one 256-byte RSA-2048 signature.
        /// </summary>
        internal bool Valid()
        {
            return Anchor != null && Anchor.Valid() && EvidenceAnchor.Token(Origin) && Release != null &&
                EvidenceAnchor.Token(Release.Id) && !string.IsNullOrEmpty(OS) && !string.IsNullOrEmpty(Arch) &&
                !string.IsNullOrEmpty(Channel) && AppValid(Current) && AppValid(Good) && Issued >= 1 &&
                Expires > Issued && Signature != null && Signature.Length == 256;
        }

        private static bool AppValid(AppEvidence a)
        {
            return a != null && EvidenceAnchor.Token(a.Identity) && Manifest.Hex(a.Hash) && a.Size >= 1 &&
                a.Size <= 8388608L && a.Version >= 1 && a.Security >= 1;
        }

        /// <summary>
        /// The signed bytes: domain, origin, anchor, current and good app evidence, OS, arch,
        /// channel, issued, expires, then the release key id. The signature is not part of it.
        /// </summary>
        internal byte[] Transcript()
        {
            if (Anchor == null || Origin == null || Release == null || OS == null || Arch == null || Channel == null ||
                !AppComplete(Current) || !AppComplete(Good)) throw new IOException("RECEIPT_INCOMPLETE");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Domain);
                writer.Write(Origin);
                Anchor.Encode(writer);
                Write(writer, Current);
                Write(writer, Good);
                writer.Write(OS);
                writer.Write(Arch);
                writer.Write(Channel);
                writer.Write(Issued);
                writer.Write(Expires);
                writer.Write(Release.Id);
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static bool AppComplete(AppEvidence a) { return a != null && a.Identity != null && a.Hash != null; }

        private static void Write(BinaryWriter w, AppEvidence a)
        {
            w.Write(a.Identity); w.Write(a.Hash); w.Write(a.Size); w.Write(a.Version); w.Write(a.Security);
        }
    }

    /// <summary>
    /// A held view of one anchor, its signed receipt and the two app images it names. A lease is
    /// claimed once by the code that takes it over; a second claim is refused.
    /// </summary>
    internal abstract class EvidenceLease : IDisposable
    {
        private int claimed;
        internal void Claim() { if (Interlocked.CompareExchange(ref claimed, 1, 0) != 0) throw new IOException("EVIDENCE_LEASE_REUSED"); }
        internal abstract EvidenceAnchor ReadAnchor();
        internal abstract LocalReceipt ReadReceipt();
        internal abstract long Now { get; }
        internal abstract IReadOnlyAppEvidence Current { get; }
        internal abstract IReadOnlyAppEvidence Good { get; }
        public virtual void Dispose() { }
    }

    /// <summary>
    /// The trust in the local receipt issuer is exactly one RSA-2048 public key (exponent 65537);
    /// its id is the digest of the modulus-then-exponent bytes. The empty trust has an empty id
    /// and verifies nothing.
    /// </summary>
    internal sealed class ProvisioningTrust
    {
        private readonly RSAParameters key;
        private readonly string id;

        internal ProvisioningTrust() { id = string.Empty; }

        /// <summary>
        /// The key rule and the id are those of LocalInitializeAuthority, which refuses anything
        /// else.
        /// </summary>
        internal ProvisioningTrust(RSAParameters publicKey)
        {
            id = new LocalInitializeAuthority(publicKey).Id;
            key = new RSAParameters { Modulus = (byte[])publicKey.Modulus.Clone(), Exponent = (byte[])publicKey.Exponent.Clone() };
        }

        internal string Id { get { return id; } }

        /// <summary>
        /// The receipt must name this issuer as its origin and carry a PKCS#1 SHA-256 signature
        /// over its transcript by this key.
        /// </summary>
        internal bool Verify(LocalReceipt receipt)
        {
            if (id.Length == 0 || receipt == null || receipt.Origin != id || receipt.Signature == null || receipt.Signature.Length != 256) return false;
            try
            {
                byte[] transcript = receipt.Transcript();
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    return rsa.VerifyData(transcript, CryptoConfig.MapNameToOID("SHA256"), receipt.Signature);
                }
            }
            catch (CryptographicException) { return false; }
            catch (IOException) { return false; }
        }
    }
}
