using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.ControlLifecycle;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    public class PairingTests
    {
        private const long Now = 1800000000L;

        private static RSA Key() { return new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }; }

        private static LocalInitializeAuthority Authority(RSA key) { return new LocalInitializeAuthority(key.ExportParameters(false)); }

        // A carrier signed by the test's own key: a current policy naming that key and the
        // carrier's package set.
        private static byte[] Carrier(RSA key, long revision = 1)
        {
            byte[] packages = PackageSet.Encode(new[] { "BridgeStage.x64.exe" }, new[] { new string('a', 64) });
            string policy = "schema=selnevan.bridge.enrollment-init.v1\npurpose=local-enrollment-initialize\n"
                + "package_id=selnevan-bridge\npackage_version=1\npackage_sha256=" + Product.Hash(packages) + "\n"
                + "origin=https://control.test.example\nconfig_id=test\nconfig_version=1\nconfig_sha256=" + new string('b', 64) + "\n"
                + "contract_sha256=" + UntrustedEnrollmentPolicy.Contract + "\ndto_schema_sha256=" + UntrustedEnrollmentPolicy.Schema + "\n"
                + "not_before=" + (Now - 60) + "\nnot_after=" + (Now + 3600) + "\nkeyid=" + Authority(key).Id + "\n"
                + "revision=" + revision + "\ntrust_epoch=1\nminimum_revision=1\nrevoked_keyids=\nrevoked_package_sha256s=\n";
            byte[] text = Encoding.ASCII.GetBytes(policy);
            using (var body = new MemoryStream())
            {
                body.Write(Encoding.ASCII.GetBytes("SBLI1"), 0, 5);
                body.Write(BitConverter.GetBytes(text.Length), 0, 4);
                body.Write(text, 0, text.Length);
                body.Write(BitConverter.GetBytes(packages.Length), 0, 4);
                body.Write(packages, 0, packages.Length);
                byte[] signature = key.SignData(LocalInitializeAuthority.Signed(LocalInitializeAuthority.CarrierDomain, body.ToArray()),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                body.Write(signature, 0, signature.Length);
                return body.ToArray();
            }
        }

        private static InstallerPairingServerSession Server(MemoryPairingHost host)
        {
            return new InstallerPairingServerSession(host, new MemoryGuard(() => true));
        }

        [Fact]
        public void ControllerPairsThroughTheFrameStream()
        {
            var key = Key();
            var wire = Carrier(key);
            var host = new MemoryPairingHost(Authority(key));
            var admitted = new WindowsAdmittedInstallerPairing(wire, Authority(key), c => new MemoryPairingChannel(Server(host)));
            using (var controller = new InstallerPairingController(new WindowsInstallerPairingPlatform(admitted)))
            {
                Assert.True(controller.Begin(Now));
                Assert.Equal(InstallerPairingPhase.Pending, controller.View.Phase);
                Assert.Equal("123456", controller.View.MatchingCode);
                Assert.True(controller.NeedsPoll(Now));
                Assert.True(controller.Poll(Now));
                var bound = controller.View;
                Assert.Equal(InstallerPairingPhase.Bound, bound.Phase);
                Assert.Equal("Kafe Selnevan", bound.BusinessName);
                Assert.True(controller.Connect(bound, true, Now));
                Assert.True(controller.Finished);
                Assert.Equal(InstallerPairingPhase.Completed, controller.View.Phase);
                Assert.Equal("term-1", host.Hosted.Committed.Terminal);
            }
            Assert.True(host.Hosted.Disposed);
        }

        [Fact]
        public void RefusedFramesHoldTheStream()
        {
            var key = Key();
            var host = new MemoryPairingHost(Authority(key));
            var server = Server(host);
            var channel = new MemoryPairingChannel(server);
            var session = new RemoteInstallerPairingSession(channel, Carrier(key), CancellationToken.None);
            Assert.Equal(InstallerPairingPhase.Ready, session.Read(Now).Phase);
            // A replayed frame repeats an old sequence and nonce: refused, and the stream holds.
            var replay = Assert.Throws<IOException>(() => server.Handle(channel.Sent[channel.Sent.Count - 1]));
            Assert.Equal("PAIRING_SEQUENCE", replay.Message);
            Assert.True(server.Held);
            var closed = Assert.Throws<PairingClientFailure>(() => session.Advance(Now, CancellationToken.None));
            Assert.Equal("SERVER_CLOSED_NO_REPLY", closed.Reason);
            Assert.Throws<IOException>(() => session.Read(Now));

            // A reply that does not echo the request's nonce is refused by the client.
            var other = new MemoryPairingChannel(Server(host));
            other.Rewrite = reply => { reply[40] ^= 1; return reply; };
            var unbound = Assert.Throws<PairingClientFailure>(() => new RemoteInstallerPairingSession(other, Carrier(key), CancellationToken.None));
            Assert.Equal("PAIRING_REPLY_BINDING", unbound.Reason);
            Assert.True(other.Disposed);
        }

        [Fact]
        public void ProbeVerdictFollowsTheCarrierCheck()
        {
            var key = Key();
            var wire = Carrier(key);
            var host = new MemoryPairingHost(Authority(key));
            var output = new StringWriter();
            Assert.Equal(0, PairingProbe.Run(output, wire, Authority(key), c => new MemoryPairingChannel(Server(host))));
            Assert.Equal("probe=OK", output.ToString().Trim());
            Assert.Equal(1, host.Probes);

            // A carrier changed after signing is refused before the helper is asked.
            var tampered = (byte[])wire.Clone();
            tampered[20] ^= 1;
            output = new StringWriter();
            Assert.Equal(40, PairingProbe.Run(output, tampered, Authority(key), c => { throw new InvalidOperationException("NOT_CALLED"); }));
            Assert.Contains("reason=LOCAL_INITIALIZE_CARRIER_SIGNATURE_INVALID", output.ToString());

            // A helper that trusts another key answers NotConfigured.
            var stranger = new MemoryPairingHost(Authority(Key()));
            output = new StringWriter();
            Assert.Equal(40, PairingProbe.Run(output, wire, Authority(key), c => new MemoryPairingChannel(Server(stranger))));
            Assert.Contains("reason=SERVER_NOT_CONFIGURED:LOCAL_INITIALIZE_CARRIER_SIGNATURE_INVALID", output.ToString());
        }

        [Fact]
        public void AdmissionChecksKeyPackageAndFloors()
        {
            var key = Key();
            var carrier = LocalInitializeCarrier.Verify(Carrier(key, 3), Authority(key));
            var policy = LocalInitializeAdmission.Admit(carrier, Authority(key), Now, new LocalInitializeFloors(Now - 10, 3, 1));
            Assert.Equal("https://control.test.example", policy.Origin);
            Assert.Equal(carrier.PackageSet.Hash, policy.PackageHash);

            var rollback = Assert.Throws<LocalInitializeRefused>(() => LocalInitializeAdmission.Admit(carrier, Authority(key), Now, new LocalInitializeFloors(0, 4, 0)));
            Assert.Equal("LOCAL_INITIALIZE_POLICY_NOT_CURRENT", rollback.Reason);
            var expired = Assert.Throws<LocalInitializeRefused>(() => LocalInitializeAdmission.Admit(carrier, Authority(key), Now + 3600, new LocalInitializeFloors(0, 0, 0)));
            Assert.Equal("LOCAL_INITIALIZE_POLICY_NOT_CURRENT", expired.Reason);
            // The policy must name the key of the authority that admits it.
            var mismatch = Assert.Throws<LocalInitializeRefused>(() => LocalInitializeAdmission.Admit(carrier, Authority(Key()), Now, new LocalInitializeFloors(0, 0, 0)));
            Assert.Equal("LOCAL_INITIALIZE_POLICY_KEY_MISMATCH", mismatch.Reason);
        }
    }
}
