using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    public class EvidenceTests
    {
        /// <summary>
        /// The device id appears again inside status_endpoint. The terminal_id "te-1" is the
        /// mapping the startup context carries.
        /// </summary>
        const string E3 = "{\"binding_generation\":1,\"consent_revision\":1,\"device_id\":\"3f2a1b4c-5d6e-4f70-8192-a3b4c5d6e7f8\"," +
            "\"status_endpoint\":\"/api/bridge/v1/devices/3f2a1b4c-5d6e-4f70-8192-a3b4c5d6e7f8/status\"," +
            "\"tenant\":{\"branch_id\":\"br-1\",\"business_id\":\"bu-1\",\"terminal_id\":\"te-1\"}}";

        /// <summary>
        /// One flag serves both interfaces, so setting Ok to false fails the guard and the permit
        /// together.
        /// </summary>
        sealed class Guard : IOperationGuard, IControlPermit
        {
            internal bool Ok = true;
            public bool Check() { return Ok; }
            public bool Valid() { return Ok; }
        }

        /// <summary>
        /// The helper after pairing, as UpdateActivationComposition joins it, over in-memory stores:
        /// UpdateAnchorGenesis builds the context and seed, HelperAuthorityOwner provisions them, and
        /// its sessions issue through LocalLeaseIssuer with the product signer over a software key.
        /// </summary>
        sealed class Helper : IDisposable
        {
            // Key generation is slow under Mono, so the issuer and release keys are made once.
            static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            /// <summary>
            /// Only the public half of the release key is kept.
            /// </summary>
            static readonly RSAParameters ReleaseKey = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }.ExportParameters(false);
            /// <summary>
            /// The issuer signs with Key, and Trust verifies against its public part.
            /// </summary>
            internal readonly ProvisioningTrust Trust = new ProvisioningTrust(Key.ExportParameters(false));
            internal readonly ReleaseAuthority Release = new ReleaseAuthority(ReleaseKey);
            internal readonly MemoryAppEvidence Files = new MemoryAppEvidence();
            internal readonly Image Current, Good;
            internal readonly MemoryJournalOs Startup = new MemoryJournalOs(), Anchor = new MemoryJournalOs(), Head = new MemoryJournalOs();
            internal readonly Guard Live = new Guard();
            internal readonly EvidenceAnchor Seed;
            internal readonly HelperAuthorityOwner Owner;
            /// <summary>
            /// The tests advance this fixed clock by hand. Receipts expire 300 s after it.
            /// </summary>
            internal long Now = 1800000000L;

            internal Helper()
            {
                // The current image is version 2 and the last good one is version 1.
                Current = Files.Add("worker 2", 2); Good = Files.Add("worker 1", 1);
                var config = new UpdateChannelConfig(Release.Id, new string('b', 64), 1, 1, "stable", "win10", "x64");
                string e1 = Encoding.UTF8.GetString(TypedCodec.Serialize("E1_request", KeyTests.Enrollment(Key)));
                var enrollment = new EnrollmentContext(Guid.NewGuid().ToString("D"), ControlServer.Origin, e1, E3, new string('c', 64));
                InstallationBootstrapLease bootstrap = new MemoryInstallationRoot().Lease();
                StartupContext context;
                UpdateAnchorGenesis.Build(config, enrollment, bootstrap.Facts.Installation, "te-1", 1, Now, out context, out Seed);
                var signer = new WindowsLocalReceiptSigner(new MemoryKeyOs(Key), Trust, Live);
                var issuer = new LocalLeaseIssuer(Files, Current, Good, "win10", "x64", "stable", () => Now, signer, Trust, Release);
                Owner = HelperAuthorityOwner.ProvisionFresh(bootstrap, Startup, Anchor, Head, context, Seed, issuer, () => Now, Live);
            }

            /// <summary>
            /// Disposing the owner releases the stores, and the reopen test depends on that.
            /// </summary>
            public void Dispose() { Owner.Dispose(); }
        }

        /// <summary>The worker's end of the broker pipe, answered in process by the helper's AuthorityBroker.</summary>
        sealed class Channel : IAuthorityBrokerChannel
        {
            internal readonly AuthorityBroker Broker;
            internal Channel(AuthorityBroker broker) { Broker = broker; }
            public bool Current(IOperationGuard guard) { return guard.Check(); }
            /// <summary>
            /// The guard is not consulted on an exchange; only Current checks it.
            /// </summary>
            public byte[] Exchange(byte[] request, IOperationGuard guard) { return Broker.Handle(request); }
            public void Dispose() { Broker.Dispose(); }
        }

        [Fact]
        public void GenesisAfterPairingIssuesAReceiptSignedByTheLocalIssuer()
        {
            using (var helper = new Helper())
            {
                IBindingLifecycleSource session = helper.Owner.OpenSession();
                using (EvidenceLease lease = session.Enroll())
                {
                    LocalReceipt receipt = lease.ReadReceipt();
                    Assert.True(receipt.Anchor.Same(helper.Seed));
                    Assert.Equal(1, receipt.Anchor.Revision);
                    Assert.Equal(helper.Trust.Id, receipt.Origin);
                    Assert.Equal(helper.Current.Hash, receipt.Current.Hash);
                    // A receipt lasts 300 s from its issue.
                    Assert.Equal(helper.Now + 300, receipt.Expires);
                    Assert.True(helper.Trust.Verify(receipt));
                }
                StartupContext startup = StartupContext.Decode(((IStartupContextSource)session).ReadStartupBytes());
                Assert.Equal("te-1", startup.Mapping);
                Assert.Equal(helper.Seed.Binding, startup.Binding);
                // One session at a time.
                Assert.Equal("AUTHORITY_SESSION_BUSY", Assert.Throws<IOException>(() => helper.Owner.OpenSession()).Message);
                ((IDisposable)session).Dispose();
            }
        }

        [Fact]
        public void ProvisioningTrustVerifiesTheReceiptAndRefusesAChangedField()
        {
            using (var helper = new Helper())
            using (EvidenceLease lease = helper.Owner.OpenSession().Enroll())
            {
                LocalReceipt receipt = lease.ReadReceipt();
                byte[] wire = LocalReceiptWire.Encode(receipt);
                LocalReceipt decoded = LocalReceiptWire.Decode(wire, helper.Trust, helper.Release);
                Assert.True(decoded.Anchor.Same(receipt.Anchor));
                Assert.Equal(receipt.Transcript(), decoded.Transcript());

                LocalReceipt channel = receipt.Copy(); channel.Channel = "pilot";
                LocalReceipt sequence = receipt.Copy(); sequence.Anchor.Sequence++;
                LocalReceipt good = receipt.Copy(); good.Good.Version++;
                Assert.False(helper.Trust.Verify(channel));
                Assert.False(helper.Trust.Verify(sequence));
                Assert.False(helper.Trust.Verify(good));
                // A trust built without the issuer's key refuses even an intact receipt.
                Assert.False(new ProvisioningTrust().Verify(receipt));
                Assert.True(helper.Trust.Verify(receipt));
                // The wire ends with Issued, Expires, the release id and the 256-byte signature; a
                // changed Issued fails the signature check.
                wire[wire.Length - 256 - 65 - 16] ^= 1;
                // The byte flipped is the first byte of Issued: it sits 16 bytes before the
                // 65-byte release id, which comes before the signature.
                Assert.Equal("RECEIPT_SIGNATURE", Assert.Throws<IOException>(() => LocalReceiptWire.Decode(wire, helper.Trust, helper.Release)).Message);
            }
        }

        [Fact]
        public void GenesisAnchorReopensThroughTheJournalAndHeadDecoders()
        {
            var helper = new Helper();
            // The helper is disposed before its Anchor and Head journals are reopened.
            helper.Dispose();
            using (PublishedAnchor reopened = PublishedAnchor.Open(new MemoryJournalOs(helper.Anchor), new MemoryJournalOs(helper.Head),
                new MemoryInstallationRoot().Lease(), helper.Live))
            {
                EvidenceAnchor head = reopened.Journal.Read();
                Assert.True(head.Same(helper.Seed));
                Assert.Equal(helper.Seed.Nonce, head.Nonce);
                Assert.Equal(helper.Seed.TimeFloor, head.TimeFloor);
            }
        }

        [Fact]
        public void WorkerLeaseOverTheBrokerRenewsAndRefusesForeignImages()
        {
            using (var helper = new Helper())
            {
                var permit = new Guard();
                var worker = new BrokerBindingLifecycleSource(new Channel(new AuthorityBroker(helper.Owner.OpenSession(), helper.Live)),
                    helper.Files, helper.Current, helper.Good, helper.Trust, helper.Release, permit, () => helper.Now);
                Assert.Equal("te-1", StartupContext.Decode(worker.ReadStartupBytes()).Mapping);
                EvidenceLease first = worker.Enroll();
                Assert.Equal(1, first.ReadAnchor().Revision);
                // While the first lease is open, a second Enroll gives null.
                Assert.Null(worker.Enroll());
                EvidenceAnchor previous = first.ReadAnchor();
                // The first lease has to be released before Replace can take its place.
                first.Dispose();
                helper.Now += 60;
                BindingReplacement next = worker.Replace(previous, permit);
                Assert.Equal(ReplacementStatus.Replaced, next.Status);
                EvidenceAnchor renewed = next.Lease.ReadAnchor();
                Assert.Equal(2, renewed.Revision);
                Assert.NotEqual(previous.Nonce, renewed.Nonce);
                // The renewed lease's clock is the moment of replacement, Now + 60.
                Assert.Equal(helper.Now, next.Lease.Now);
                // The old receipt expired: the lease refuses from then on.
                helper.Now += 300;
                Assert.Throws<IOException>(() => next.Lease.ReadReceipt());
                worker.Dispose();
            }
            using (var helper = new Helper())
            {
                // A worker whose own current image differs from the one the helper signed for refuses the receipt.
                Image other = helper.Files.Add("worker 3", 3);
                var worker = new BrokerBindingLifecycleSource(new Channel(new AuthorityBroker(helper.Owner.OpenSession(), helper.Live)),
                    helper.Files, other, helper.Good, helper.Trust, helper.Release, new Guard(), () => helper.Now);
                Assert.Null(worker.Enroll());
                // A refused receipt makes the replacement Unknown instead of failing.
                Assert.Equal(ReplacementStatus.Unknown, worker.Replace(helper.Seed, new Guard()).Status);
                worker.Dispose();
            }
        }
    }
}
