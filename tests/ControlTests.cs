using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    // The rigs sign with one shared software key, which is not safe across threads: tests that
    // use it elsewhere (ServiceTests) join this collection so they never run beside these.
    [Collection("ControlTests.Key")]
    public class ControlTests
    {
        /// <summary>
        /// This key is the device key for every rig, client and beacon in this class.
        /// </summary>
        static readonly RSA Key = NewKey();

        /// <summary>
        /// With PersistKeyInCsp set to false, the key is not kept in a key container after the
        /// provider is released.
        /// </summary>
        static RSA NewKey() { var k = new RSACryptoServiceProvider(2048); k.PersistKeyInCsp = false; return k; }

        static string Enrollment()
        {
            var request = new E1Request
            {
                Alg = Alg.RS256,
                DevicePubkey = new JwkRsa { Kty = "RSA", N = PopCodec.Encode(Key.ExportParameters(false).Modulus), E = "AQAB" },
                ClientInfo = new E1RequestClientInfo { AppVersion = "0.2.0", Os = "Windows", Arch = Arch.x64 },
                CreateFingerprint = PopCodec.Encode(new byte[32])
            };
            // The Rig passes this one body to both the authority and the journal context, which is
            // why the first E2 body equals the journaled enrollment.
            return Encoding.UTF8.GetString(TypedCodec.Serialize("E1_request", request));
        }

        /// <summary>
        /// The helper's pairing composition: genesis key authority, device key, engine over
        /// HttpsBoundary with the fake server as handler factory, coordinator over the durable
        /// journal on a provisioned in-memory enrollment store.
        /// </summary>
        internal sealed class Rig
        {
            internal readonly ControlServer Server = new ControlServer();
            internal readonly MemoryEnrollmentStore Store = new MemoryEnrollmentStore();
            internal readonly DurableEnrollmentJournal Journal;
            internal readonly EnrollmentCoordinator Coordinator;
            internal long Now;

            internal Rig()
            {
                // The same body string has to reach both the authority and the context, or the
                // journaled enrollment would not match what is sent.
                string body = Enrollment();
                var authority = new GenesisKeyAuthority(ControlServer.Origin, body);
                var key = new DeviceKey(new MemoryKeyOs(Key), authority);
                var engine = new Engine(new Policy(ControlServer.Origin), key, new Freshness(), new HttpsBoundary(Server));
                Now = Server.Now;
                var context = new EnrollmentContext(Guid.NewGuid().ToString("D"), ControlServer.Origin, body, null);
                // The store is provisioned before the journal is constructed over it.
                DurableEnrollmentJournal.Provision(Store, context, null);
                Journal = new DurableEnrollmentJournal(Store, context);
                Coordinator = new EnrollmentCoordinator(engine, key, Journal);
                // The authority and the coordinator depend on each other, so this link can only be
                // set after both exist.
                authority.Coordinator = Coordinator;
            }

            // Each step comes 10 s after the last, past any poll deferral.
            internal EnrollmentPhase Step() { Now += 10; return Coordinator.Step(Now, CancellationToken.None); }

            /// <summary>
            /// Last throws if the server has not seen any request yet.
            /// </summary>
            internal ControlServer.Seen Last { get { return Server.Requests[Server.Requests.Count - 1]; } }

            /// <summary>Pairs the device, then releases the store as the helper's pairing does on close.</summary>
            internal void Bind()
            {
                // The steps go Pending, then Approved once the server approves, then BoundObserved
                // after the credential request.
                Step(); Server.Approved = true; Step();
                Assert.Equal(EnrollmentPhase.BoundObserved, Step());
                // The store is released so that Worker() can open it as the worker does.
                Coordinator.CloseForRestart();
            }

            /// <summary>The worker's platform over this rig's store, device key and server.</summary>
            internal MemoryBoundControlPlatform Worker() { return new MemoryBoundControlPlatform(Store, Key, Server); }
        }

        [Fact]
        public void EnrollmentRunsE1E2E3ThenStatusD2AndDisplayD3()
        {
            var rig = new Rig();
            Assert.Equal(EnrollmentPhase.Pending, rig.Step());
            Assert.Equal(Encoding.UTF8.GetString(rig.Last.Body), rig.Journal.Read().Enrollment);
            // The key generation is "0" before binding and "1" afterwards (see the status request
            // below).
            Assert.Equal("0", rig.Last.Headers["Bridge-Key-Generation"]);
            Assert.Contains(rig.Server.ChallengeId, rig.Coordinator.PairingPresentation);

            // The second step is a GET poll of the challenge.
            Assert.Equal(EnrollmentPhase.Pending, rig.Step());
            Assert.Equal("GET", rig.Last.Method);
            rig.Server.Approved = true;
            Assert.Equal(EnrollmentPhase.Approved, rig.Step());
            Assert.Equal(EnrollmentPhase.BoundObserved, rig.Step());
            Assert.Equal(ControlServer.Challenges + "/" + rig.Server.ChallengeId + "/credential", rig.Last.Path);
            Assert.Contains(rig.Server.DeviceId, rig.Coordinator.BindingJson);

            // A step after binding sends the status request (D2), and only one.
            Assert.Equal(EnrollmentPhase.BoundObserved, rig.Step());
            Assert.Equal("/api/bridge/v1/devices/" + rig.Server.DeviceId + "/status", rig.Last.Path);
            Assert.Equal(rig.Server.DeviceId, rig.Last.Headers["Bridge-Device-Id"]);
            Assert.Equal("1", rig.Last.Headers["Bridge-Key-Generation"]);
            Assert.Equal(1, rig.Coordinator.StatusObservations);
            var display = rig.Coordinator.ReadDisplay(CancellationToken.None, null);
            Assert.Equal("Kafe", display.BusinessName);
            Assert.Equal("Kasa 1", display.TerminalLabel);

            // Cancel (E5) applies only to an open challenge: journaled Hold first, then confirmed.
            var cancelled = new Rig();
            cancelled.Step();
            Assert.Equal(EnrollmentPhase.Hold, cancelled.Coordinator.CancelPairing(cancelled.Now, CancellationToken.None, null));
            Assert.EndsWith("/cancel", cancelled.Last.Path);
            Assert.True(cancelled.Coordinator.PairingCancelled);
            Assert.Equal(EnrollmentPhase.Hold, cancelled.Journal.Read().Phase);
        }

        [Fact]
        public void ProblemRefusalsSteerTheEnrollment()
        {
            // NOT_APPROVED (409, retryable) on E3 sends the device back to polling.
            var rig = new Rig();
            rig.Step(); rig.Server.Approved = true;
            Assert.Equal(EnrollmentPhase.Approved, rig.Step());
            // Approval is withdrawn between Approved and the credential request.
            rig.Server.Approved = false;
            Assert.Equal(EnrollmentPhase.Pending, rig.Step());
            rig.Server.Approved = true;
            // This step reaches Approved again, and the next one retrieves the credential.
            rig.Step();
            Assert.Equal(EnrollmentPhase.BoundObserved, rig.Step());

            // A terminal catalogued problem holds, with the code in the deferral.
            var held = new Rig();
            held.Step();
            held.Server.Answer = s => ControlServer.Problem(400, "MALFORMED", "terminal");
            Assert.Equal(EnrollmentPhase.Hold, held.Step());
            Assert.Equal("SEND_E2_TERMINAL_MALFORMED", held.Coordinator.LastDeferral);
            Assert.Equal(EnrollmentPhase.Hold, held.Journal.Read().Phase);
        }

        [Fact]
        public void ExpiryAfterApprovalIsRecordedByWhetherTheCredentialRequestLeft()
        {
            // Approved, with no credential request sent yet: plain expiry.
            var approved = new Rig();
            approved.Step(); approved.Server.Approved = true;
            Assert.Equal(EnrollmentPhase.Approved, approved.Step());
            // This sets the clock 600 s past the server's own time.
            approved.Now = approved.Server.Now + 600;
            Assert.Equal(EnrollmentPhase.Expired, approved.Coordinator.Step(approved.Now, CancellationToken.None));
            Assert.Equal(EnrollmentPhase.Expired, approved.Journal.Read().Phase);

            // The credential request left and its reply was lost: expired after approval.
            var rig = new Rig();
            rig.Step(); rig.Server.Approved = true; rig.Step();
            // Only the credential request fails, after it has been sent.
            rig.Server.Answer = s => { if (s.Path.EndsWith("/credential")) throw new IOException("connection reset"); return null; };
            Assert.Equal(EnrollmentPhase.Retrieving, rig.Step());
            rig.Now = rig.Server.Now + 600;
            Assert.Equal(EnrollmentPhase.ExpiredAfterApproval, rig.Coordinator.Step(rig.Now, CancellationToken.None));
            Assert.Equal(EnrollmentPhase.ExpiredAfterApproval, rig.Journal.Read().Phase);
            // Once the phase is ExpiredAfterApproval, a further step sends nothing.
            int sent = rig.Server.Requests.Count;
            Assert.Equal(EnrollmentPhase.ExpiredAfterApproval, rig.Step());
            Assert.Equal(sent, rig.Server.Requests.Count);
        }

        [Fact]
        public void BoundHeartbeatOpensSourcePermissionAndRevocationClosesIt()
        {
            var rig = new Rig();
            // The 30 s interval sets the window checked below: 30 s plus 45 s gives 75000 ms.
            rig.Server.HeartbeatIntervalS = 30;
            rig.Bind();
            string code;
            var bound = (BoundEnrollment)rig.Worker().Open(out code);
            long ms = 1000;
            var scope = new SourceContext(rig.Server.DeviceId, 1, 1);
            var permission = new SourcePermission(scope);
            bound.AttachSourceObservation(permission, () => ms);
            // Before the first heartbeat nothing is allowed.
            Assert.False(permission.Allows(ms, true, scope));

            Assert.Equal(EnrollmentPhase.BoundObserved, bound.Heartbeat(rig.Server.Now, CancellationToken.None, new ControlOnlyHeartbeatReports().Read()));
            // Allowed until the send plus the interval (30 s) plus one control attempt (45 s).
            Assert.True(permission.Allows(ms + 74999, true, scope));
            // With the send at 1000 ms, 75999 ms is the last instant allowed and 76000 ms is the
            // first refused.
            Assert.False(permission.Allows(ms + 75000, true, scope));
            // A scope whose third field differs is refused even inside the window.
            Assert.False(permission.Allows(ms, true, new SourceContext(rig.Server.DeviceId, 1, 2)));

            rig.Server.Revoked = true;
            Assert.Equal(EnrollmentPhase.Revoked, bound.Heartbeat(rig.Server.Now, CancellationToken.None, new ControlOnlyHeartbeatReports().Read()));
            Assert.False(permission.Allows(ms, true, scope));
        }

        // A bound device's grant, with the server told the key E1 would have enrolled.
        static KeyGrant Bound(ControlServer server)
        {
            // The server is given the rig key's modulus so that it accepts this device's
            // signatures.
            server.KeyN = PopCodec.Encode(Key.ExportParameters(false).Modulus); server.KeyE = "AQAB";
            // Generation 1 is the generation the device has after a completed binding.
            return new KeyGrant(ControlServer.Origin, Enrollment(), 1, server.DeviceId);
        }

        static Client BoundClient(ControlServer server)
        {
            var key = new DeviceKey(new MemoryKeyOs(Key), new FixedKeyAuthority(Bound(server)));
            return new Client(new Engine(new Policy(ControlServer.Origin), key, new Freshness(), new HttpsBoundary(server)), 1, server.DeviceId);
        }

        static ControlServer.Seen Await(ControlServer server, int count)
        {
            // The loop polls up to 100 times at 50 ms, about 5 s, because the beacon sends off the
            // test thread.
            for (int i = 0; i < 100; i++)
            {
                // Requests is read under the server's lock, and count is 1-based.
                lock (server) if (server.Requests.Count >= count) return server.Requests[count - 1];
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        [Fact]
        public void DiagBeaconPostsTheReportThroughClientExecute()
        {
            var server = new ControlServer();
            using (var beacon = DiagBeacon.ControlOnly(new MemoryKeyOs(Key), Bound(server), new HttpsBoundary(server)))
            {
                beacon.Report("selftest", "DIAG_SELFTEST", null, "beacon reachability self-test", "0.2.0");
                var seen = Await(server, 1);
                Assert.Equal("/api/bridge/v1/devices/" + server.DeviceId + "/diag", seen.Path);
                var json = seen.Json;
                Assert.Equal("DIAG_SELFTEST", json["reason"]);
                Assert.Equal("selftest", json["kind"]);
                // A null step is left out of the report instead of being sent as null.
                Assert.False(json.ContainsKey("step"));
                // Exactly these five keys are sent, in sorted order.
                Assert.Equal(new[] { "detail", "kind", "reason", "ts", "version" }, new List<string>(json.Keys));
            }
            // Owner routes are never sent from a device.
            var owner = BoundClient(server).Execute(Route.M1, "GET", "/api/bridge/v1/devices", null, CancellationToken.None);
            Assert.Equal("OWNER_OR_DEFERRED_ROUTE_UNAVAILABLE", owner.Code);
        }

        [Fact]
        public void ClosedKeySetsRefuseExtraAndMissingKeys()
        {
            // The keys are sorted and there is no whitespace, so this is the canonical form
            // Canonical must reproduce.
            string e3 = "{\"binding_generation\":1,\"consent_revision\":1,\"device_id\":\"d\",\"status_endpoint\":\"/s\",\"tenant\":{\"branch_id\":\"b\",\"business_id\":\"u\",\"terminal_id\":\"t\"}}";
            Assert.IsType<E3Response200>(TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(e3)));
            // Adding a key to tenant's closed set is refused.
            Assert.Throws<FormatException>(() => TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(e3.Replace("}}", ",\"x\":1}}"))));
            // Dropping consent_revision is refused as well.
            Assert.Throws<FormatException>(() => TypedCodec.Parse("E3_response_200", Encoding.UTF8.GetBytes(e3.Replace("\"consent_revision\":1,", ""))));
            // Only the canonical spelling survives the journal's round trip.
            Assert.Equal(e3, DurableEnrollmentJournal.Canonical("E3_response_200", e3));
            // The same content spelled with extra spaces is refused.
            Assert.Throws<IOException>(() => DurableEnrollmentJournal.Canonical("E3_response_200", e3.Replace(",", ", ")));

            // On the wire, a DIAG reply with a key outside its (empty) set is refused.
            var server = new ControlServer();
            // The reply is HTTP 200, but it carries a key, accepted, outside the DIAG reply's set.
            server.Answer = s => ControlServer.Ok(200, "{\"accepted\":true}");
            var result = BoundClient(server).Execute(Route.DIAG, "POST", "/api/bridge/v1/devices/" + server.DeviceId + "/diag",
                new DIAGRequest { Reason = "R" }, CancellationToken.None);
            Assert.Equal(Outcome.Refused, result.Outcome);
            Assert.Equal("INVALID_BOUNDARY", result.Code);
        }
    }
}
