using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.ControlLifecycle;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// Each test gets the helper's side: an installed, unconfigured root in a temporary folder, the
    /// control server, the local-initialize platform and the forget residue in memory, and the
    /// helper's clock.
    /// </summary>
    public class PairingTests : IDisposable
    {
        /// <summary>
        /// The carrier's window runs from Now - 60 to Now + 3600. The admission test shows that a
        /// clock of exactly Now + 3600 is already refused, so the window's end is exclusive.
        /// </summary>
        private const long Now = 1800000000L;

        // The installed payloads; each file's bytes are its name.
        private static readonly string[] Installed = { "BridgeService.exe", "BridgeStage.exe", "BridgeStatus.exe" };

        /// <summary>
        /// Each test instance gets its own GUID-named folder, so tests never share an installed
        /// root. Dispose removes it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "sb-pairing-" + Guid.NewGuid().ToString("N"));
        private readonly TempRootStore roots = new TempRootStore();
        private readonly ControlServer control = new ControlServer();
        private readonly MemoryInitializePlatform platform = new MemoryInitializePlatform();
        private readonly MemoryForgetOs forget = new MemoryForgetOs();
        /// <summary>
        /// The host reads this field through a lambda, so advancing clock in a test moves the
        /// helper's clock too.
        /// </summary>
        private long clock = Now;

        public PairingTests()
        {
            // The payloads are written before Seal, and the state is set last.
            using (IRootLease lease = roots.Acquire(root))
            {
                // Each payload's bytes are its ASCII name, so Carrier can hash the same bytes and
                // its package set matches the files on disk.
                foreach (string name in Installed) lease.WriteNew(name, Encoding.ASCII.GetBytes(name));
                lease.Seal();
                lease.State("DUAL_INSTALLED_UNCONFIGURED");
            }
        }

        /// <summary>
        /// The delete is recursive, so it also removes anything the host wrote under the root.
        /// </summary>
        public void Dispose() { Directory.Delete(root, true); }

        // The first commit's host, composed as Production composes it, over this test's parts.
        private LocalInitializePairingHost Host(LocalInitializeAuthority authority)
        {
            // Forget is pointed at the in-memory residue, so a reset changes forget.Present rather
            // than the machine.
            return new LocalInitializePairingHost(platform, authority, () => clock, roots, root, new HttpsBoundary(control), new Freshness())
                { Forget = () => forget };
        }

        /// <summary>
        /// Every call makes a fresh 2048-bit key. The mismatch and stranger cases depend on that.
        /// PersistKeyInCsp = false keeps it out of the key container.
        /// </summary>
        private static RSA Key() { return new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }; }

        /// <summary>
        /// Only the public parameters are exported, because the authority verifies and never signs.
        /// </summary>
        private static LocalInitializeAuthority Authority(RSA key) { return new LocalInitializeAuthority(key.ExportParameters(false)); }

        // A carrier signed by the test's own key: a current policy naming that key and the
        // carrier's package set, which lists the installed payloads.
        private static byte[] Carrier(RSA key, long revision = 1)
        {
            // Each installed name, as an x64 artifact, is paired with the hash of its bytes. The
            // policy then pins the hash of this encoded set.
            byte[] packages = PackageSet.Encode(Array.ConvertAll(Installed, n => PackageSet.Artifact(n, "x64")),
                Array.ConvertAll(Installed, n => Product.Hash(Encoding.ASCII.GetBytes(n))));
            // Every policy line ends in a newline, including the last. keyid must be the signing
            // key's authority Id, because admission checks it.
            string policy = "schema=selnevan.bridge.enrollment-init.v1\npurpose=local-enrollment-initialize\n"
                + "package_id=selnevan-bridge\npackage_version=1\npackage_sha256=" + Product.Hash(packages) + "\n"
                + "origin=https://control.test.example\nconfig_id=test\nconfig_version=1\nconfig_sha256=" + new string('b', 64) + "\n"
                + "contract_sha256=" + UntrustedEnrollmentPolicy.Contract + "\ndto_schema_sha256=" + UntrustedEnrollmentPolicy.Schema + "\n"
                + "not_before=" + (Now - 60) + "\nnot_after=" + (Now + 3600) + "\nkeyid=" + Authority(key).Id + "\n"
                + "revision=" + revision + "\ntrust_epoch=1\nminimum_revision=1\nrevoked_keyids=\nrevoked_package_sha256s=\n";
            byte[] text = Encoding.ASCII.GetBytes(policy);
            // Layout: "SBLI1" (5 bytes), policy length (4), policy text, package length (4),
            // package set, then the signature. BitConverter writes in host byte order. With L
            // policy bytes and P package bytes, the signature starts at 9 + L + 4 + P.
            using (var body = new MemoryStream())
            {
                body.Write(Encoding.ASCII.GetBytes("SBLI1"), 0, 5);
                body.Write(BitConverter.GetBytes(text.Length), 0, 4);
                body.Write(text, 0, text.Length);
                body.Write(BitConverter.GetBytes(packages.Length), 0, 4);
                body.Write(packages, 0, packages.Length);
                // The body is signed in Signed's form under CarrierDomain, not as raw bytes.
                // Verification has to rebuild that same form.
                byte[] signature = key.SignData(LocalInitializeAuthority.Signed(LocalInitializeAuthority.CarrierDomain, body.ToArray()),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The signature is appended only after ToArray has captured the signed bytes.
                body.Write(signature, 0, signature.Length);
                return body.ToArray();
            }
        }

        private static InstallerPairingServerSession Server(IInstallerPairingHost host)
        {
            // The guard admits every peer, so these tests reach the frame handling itself.
            return new InstallerPairingServerSession(host, new MemoryGuard(() => true));
        }

        [Fact]
        public void ControllerPairsThroughTheFrameStream()
        {
            var key = Key();
            var host = Host(Authority(key));
            var admitted = new WindowsAdmittedInstallerPairing(Carrier(key), Authority(key), c => new MemoryPairingChannel(Server(host)));
            using (var controller = new InstallerPairingController(new WindowsInstallerPairingPlatform(admitted)))
            {
                Assert.True(controller.Begin(clock));
                Assert.Equal(InstallerPairingPhase.Pending, controller.View.Phase);
                Assert.Equal("123456", controller.View.MatchingCode);
                // Approval is set before the clock moves, so the next poll finds the challenge
                // approved. Two polls 10 s apart are needed before the view is Bound.
                control.Approved = true;
                clock += 10;
                Assert.True(controller.NeedsPoll(clock));
                Assert.True(controller.Poll(clock));
                clock += 10;
                Assert.True(controller.Poll(clock));
                var bound = controller.View;
                Assert.Equal(InstallerPairingPhase.Bound, bound.Phase);
                Assert.Equal("Kafe", bound.BusinessName);
                // Completion is checked on both sides: the controller's view and the platform's
                // stored initial binding.
                Assert.True(controller.Connect(bound, true, clock));
                Assert.True(controller.Finished);
                Assert.Equal(InstallerPairingPhase.Completed, controller.View.Phase);
                Assert.Equal("te-1", controller.View.Terminal);
                Assert.True(platform.InitialBindingExists());
            }
        }

        [Fact]
        public void ResetAfterACancelForgetsTheUnboundResidue()
        {
            var key = Key();
            var host = Host(Authority(key));
            // The residue is planted before pairing, so the test can show that Renew after a
            // cancel removes it.
            forget.Present.UnionWith(LocalPairingForget.UnboundResidues);
            var admitted = new WindowsAdmittedInstallerPairing(Carrier(key), Authority(key), c => new MemoryPairingChannel(Server(host)));
            using (var controller = new InstallerPairingController(new WindowsInstallerPairingPlatform(admitted)))
            {
                Assert.True(controller.Begin(clock));
                Assert.True(controller.Cancel(clock));
                Assert.Equal(InstallerPairingPhase.Cancelled, controller.View.Phase);
                // The server reports the challenge closed, so the reopened helper resets it.
                control.Answer = s => s.Method == "GET" && s.Path.StartsWith(ControlServer.Challenges)
                    ? ControlServer.Ok(200, "{\"credential_ready\":false,\"state\":\"cancelled\"}") : null;
                Assert.True(controller.Renew(clock));
                // An empty diagnostic together with no residue left shows that Renew succeeded and
                // ran the forget.
                Assert.Equal(string.Empty, controller.Diagnostic);
                Assert.Empty(forget.Present);
            }
        }

        [Fact]
        public void RefusedFramesHoldTheStream()
        {
            var key = Key();
            var server = Server(Host(Authority(key)));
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
            var other = new MemoryPairingChannel(Server(Host(Authority(key))));
            // Every reply is altered by one bit at byte 40. The client refuses inside the
            // constructor and disposes the channel.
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
            var output = new StringWriter();
            // When the helper accepts, the probe exits 0 and prints only "probe=OK".
            Assert.Equal(0, PairingProbe.Run(output, wire, Authority(key), c => new MemoryPairingChannel(Server(Host(Authority(key))))));
            Assert.Equal("probe=OK", output.ToString().Trim());

            // A carrier changed after signing is refused before the helper is asked.
            var tampered = (byte[])wire.Clone();
            // The header is 5 + 4 = 9 bytes, so byte 20 falls inside the policy text. The channel
            // factory throws if it is called, which shows the refusal happens locally.
            tampered[20] ^= 1;
            output = new StringWriter();
            Assert.Equal(40, PairingProbe.Run(output, tampered, Authority(key), c => { throw new InvalidOperationException("NOT_CALLED"); }));
            Assert.Contains("reason=LOCAL_INITIALIZE_CARRIER_SIGNATURE_INVALID", output.ToString());

            // A helper that trusts another key answers NotConfigured.
            var stranger = Host(Authority(Key()));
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

            // A second floor of 4 is above the carrier's revision of 3, and that is refused as not
            // current.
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
