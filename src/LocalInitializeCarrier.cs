using System;
using System.IO;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge
{
    /// <summary>
    /// A local initialize failure whose outcome on disk is uncertain; the stream holds instead of
    /// refusing.
    /// </summary>
    internal sealed class LocalInitializeHold : IOException
    {
        internal readonly string Reason;
        internal LocalInitializeHold(string reason) : base(reason) { Reason = reason; }
        internal LocalInitializeHold(string reason, Exception inner) : base(reason, inner) { Reason = reason; }
    }

    // The setup's signed local initialize carrier: 5 byte magic "SBLI1", 4 byte little endian
    // policy length, the enrollment policy text, 4 byte little endian package set length, the
    // package set text, then the 256 byte RSA signature over LocalInitializeAuthority.CarrierDomain
    // and every byte before it. The exact wire bytes are the carrier's identity.
    internal sealed class LocalInitializeCarrier
    {
        internal const int MaxBytes = 13 + UntrustedEnrollmentPolicy.MaximumBytes
            + Selnevan.Bridge.PackageSet.MaxBytes + 256;
        internal readonly PackageSet PackageSet;
        internal readonly string Hash;
        internal readonly byte[] Policy;

        private LocalInitializeCarrier(byte[] policy, PackageSet packages, string hash)
        {
            Policy = policy;
            PackageSet = packages;
            Hash = hash;
        }

        internal static LocalInitializeCarrier Verify(byte[] wire, LocalInitializeAuthority authority)
        {
            if (authority == null || !authority.Configured) throw new LocalInitializeRefused("LOCAL_INITIALIZE_TRUST_UNCONFIGURED");
            // The frame is checked before the signature, so an oversized or misshapen carrier is
            // never hashed for RSA.
            if (wire == null || wire.Length < 13 + 1 + 1 + 256 || wire.Length > MaxBytes
                || wire[0] != 'S' || wire[1] != 'B' || wire[2] != 'L' || wire[3] != 'I' || wire[4] != '1')
                throw new LocalInitializeRefused("LOCAL_INITIALIZE_CARRIER_INVALID");
            int policyLength = BitConverter.ToInt32(wire, 5);
            if (policyLength < 1 || policyLength > UntrustedEnrollmentPolicy.MaximumBytes
                || 9 + policyLength + 4 > wire.Length - 256)
                throw new LocalInitializeRefused("LOCAL_INITIALIZE_CARRIER_INVALID");
            int packageLength = BitConverter.ToInt32(wire, 9 + policyLength);
            // The declared lengths account for every byte, so trailing data is refused.
            if (packageLength < 1 || packageLength > Selnevan.Bridge.PackageSet.MaxBytes
                || wire.Length != 13 + policyLength + packageLength + 256)
                throw new LocalInitializeRefused("LOCAL_INITIALIZE_CARRIER_INVALID");
            byte[] body = new byte[wire.Length - 256], signature = new byte[256];
            Buffer.BlockCopy(wire, 0, body, 0, body.Length);
            Buffer.BlockCopy(wire, body.Length, signature, 0, 256);
            if (!authority.Verify(LocalInitializeAuthority.CarrierDomain, body, signature))
                throw new LocalInitializeRefused("LOCAL_INITIALIZE_CARRIER_SIGNATURE_INVALID");
            byte[] policy = new byte[policyLength], packages = new byte[packageLength];
            Buffer.BlockCopy(wire, 9, policy, 0, policyLength);
            Buffer.BlockCopy(wire, 13 + policyLength, packages, 0, packageLength);
            return new LocalInitializeCarrier(policy,
                Selnevan.Bridge.PackageSet.FromAuthenticatedCarrierBytes(packages), Product.Hash(wire));
        }
    }

    /// <summary>
    /// The highest time, policy revision and trust epoch the genesis journal has recorded.
    /// </summary>
    internal sealed class LocalInitializeFloors
    {
        internal readonly long Time, Revision, Epoch;
        internal LocalInitializeFloors(long time, long revision, long epoch)
        {
            Time = time;
            Revision = revision;
            Epoch = epoch;
        }
    }

    internal static class LocalInitializeAdmission
    {
        // The carrier's policy is admitted only when it names the verifying key and the carrier's
        // own package set, is valid at now, and does not roll back the recorded floors.
        internal static UntrustedEnrollmentPolicy Admit(LocalInitializeCarrier carrier,
            LocalInitializeAuthority authority, long now, LocalInitializeFloors floors)
        {
            if (carrier == null || authority == null || floors == null) throw new ArgumentNullException();
            if (!authority.Configured) throw new LocalInitializeRefused("LOCAL_INITIALIZE_TRUST_UNCONFIGURED");
            UntrustedEnrollmentPolicy policy;
            try { policy = UntrustedEnrollmentPolicy.Parse(carrier.Policy); }
            catch (Exception e) { throw new LocalInitializeRefused("LOCAL_INITIALIZE_POLICY_INVALID", e); }
            if (policy.KeyId != authority.Id) throw new LocalInitializeRefused("LOCAL_INITIALIZE_POLICY_KEY_MISMATCH");
            if (policy.PackageHash != carrier.PackageSet.Hash) throw new LocalInitializeRefused("LOCAL_INITIALIZE_POLICY_PACKAGE_MISMATCH");
            try { policy.CheckConstraints(now, floors.Time, floors.Revision, floors.Epoch); }
            catch (Exception e) { throw new LocalInitializeRefused("LOCAL_INITIALIZE_POLICY_NOT_CURRENT", e); }
            return policy;
        }
    }
}
