using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// Sharing the ControlTests.Key collection keeps xUnit from running these tests in parallel
    /// with the ones in that collection.
    /// </summary>
    [Collection("ControlTests.Key")]
    public class ServiceTests
    {
        static readonly Image Worker = new Image(default(Slot), new string('a', 64), 2, 1);

        /// <summary>
        /// The fixed seed 7 makes every call return the same 32 bytes.
        /// </summary>
        static byte[] Nonce() { byte[] b = new byte[32]; new Random(7).NextBytes(b); return b; }

        [Fact]
        public void WorkerRuntimeHeartbeatsOverThePairedEnrollmentThenDrainsAndStops()
        {
            // The helper pairs the device; the worker runs Default()'s composition over its store.
            var rig = new ControlTests.Rig();
            rig.Bind();
            // The count taken after pairing lets the later checks see exactly one heartbeat and
            // nothing after the stop.
            int paired = rig.Server.Requests.Count;
            MemoryBoundControlPlatform platform = rig.Worker();
            var control = new BoundControlRuntime(new BeaconBoundControlPlatform(platform), new ControlOnlyHeartbeatReports(), new ServiceClock());
            var runtime = new WorkerServiceRuntime(control, new WorkerStatusServer(() => control.Status));
            runtime.Start();
            // Off Windows the beacon platform's NarPos discovery spends its SQL Express connect
            // timeout (10 s) inside Open and then leaves the source off.
            Assert.True(SpinWait.SpinUntil(() => control.Status.Live, 30000), control.Status.Code);
            Assert.Equal("D1:S200", control.Status.Code);
            ControlServer.Seen heartbeat;
            // The request list is read under the server's lock, because the worker thread appends
            // to it.
            lock (rig.Server)
            {
                Assert.Equal(paired + 1, rig.Server.Requests.Count);
                heartbeat = rig.Server.Requests[paired];
            }
            Assert.Equal("POST", heartbeat.Method);
            Assert.Equal("/api/bridge/v1/devices/" + rig.Server.DeviceId + "/heartbeat", heartbeat.Path);
            Assert.Equal("1", heartbeat.Headers["Bridge-Key-Generation"]);
            Assert.Equal(1L, heartbeat.Json["seq"]);
            Assert.Equal("degraded", ((Dictionary<string, object>)heartbeat.Json["reported"])["health"]);

            // The helper's drain requests before it stops the service (it retries, as its safe
            // window does, while a worker tick holds the loop): the enrollment closes and its
            // store is released.
            var drains = new MemoryServerAcceptor();
            var drainHost = new DrainServerHost(drains, new WorkerDrainSource(control, Worker), new MemoryGuard(() => true));
            DrainState state = DrainState.NotDrained;
            // Up to 20 attempts 100 ms apart, about 2 s in all. Every tick must be served even
            // while the reply is not yet Drained.
            for (int attempt = 0; attempt < 20 && state != DrainState.Drained; attempt++)
            {
                MemoryServerConnection drain = drains.Offer(DrainProtocol.EncodeRequest(new DrainRequest(Worker, Nonce())));
                drainHost.Tick();
                Assert.Equal(HealthHostState.Served, drainHost.State);
                state = DrainProtocol.DecodeReply(drain.Reply).State;
                if (state != DrainState.Drained) Thread.Sleep(100);
            }
            Assert.Equal(DrainState.Drained, state);
            Assert.True(platform.Opened.Disposed);
            Assert.Equal("STOPPED", control.Status.State);
            Assert.True(runtime.Stop(35000));
            Assert.Equal(paired + 1, rig.Server.Requests.Count);
        }

        [Fact]
        public void HealthHostAnswersItsImageAndRefusesAnother()
        {
            var source = new MemoryHealthSource(Worker, Health.Healthy);
            var health = new MemoryServerAcceptor();
            var host = new HealthServerHost(health, source, new MemoryGuard(() => true));
            byte[] challenge = Nonce();
            MemoryServerConnection probe = health.Offer(HealthProtocol.EncodeRequest(new HealthRequest(Worker, challenge)));
            host.Tick();
            HealthReply reply = HealthProtocol.DecodeReply(probe.Reply);
            Assert.Equal(Health.Healthy, reply.Result);
            Assert.True(reply.Matches(challenge) && reply.Image.Same(Worker));

            // Same slot and numbers but another hash makes another image. It gets no reply, and
            // its connection is closed.
            MemoryServerConnection other = health.Offer(HealthProtocol.EncodeRequest(new HealthRequest(new Image(default(Slot), new string('b', 64), 2, 1), Nonce())));
            host.Tick();
            Assert.Equal(HealthHostState.Refused, host.State);
            Assert.Null(other.Reply);
            Assert.True(other.Closed.IsSet);
        }

        [Fact]
        public void HelperPairingHandsOverToBoundRuntimeAndStops()
        {
            var loop = new MemoryServeLoop();
            var listening = new ManualResetEventSlim();
            HelperServiceRuntime bound = null;
            // Pairing hands over once the loop has served. The stage loop throws after the stop
            // signal, and Stop must still leave the runtime unfaulted.
            HelperServiceRuntime runtime = HelperServiceRuntime.Pairing(loop, () => loop.Served > 0,
                () => bound = HelperServiceRuntime.Staging(AdmissionFactory.Production(), stop =>
                {
                    listening.Set();
                    stop.WaitOne();
                    throw new IOException("STAGE_STOP_OR_DEADLINE");
                }));
            runtime.Start();
            Assert.True(listening.Wait(10000));
            Assert.True(SpinWait.SpinUntil(() => runtime.Successor != null, 10000));
            Assert.Same(bound, runtime.Successor);
            Assert.True(runtime.Stop(35000));
            Assert.False(runtime.Faulted);
            Assert.False(runtime.InFlight);
        }

        static byte[] WorkerAnswer(StageRequest request, byte[] written)
        {
            // Only a 40-byte write is answered, and the nonce is taken from its bytes 8 to 39. The
            // reply echoes the request's parts and ends with a 4-byte value.
            if (written.Length != 40) return null;
            byte[] nonce = new byte[32];
            Buffer.BlockCopy(written, 8, nonce, 0, 32);
            return StageProtocol.Header(request, nonce).Concat(request.Wire).Concat(request.Signature)
                .Concat(request.Package).Concat(BitConverter.GetBytes(826560069)).ToArray();
        }

        [Fact]
        public void StagingEndpointAnswersWorkerAndRefusesOtherPeers()
        {
            var request = new StageRequest(Encoding.ASCII.GetBytes(ManifestTests.Wire()), new byte[256], new byte[10]);
            // An empty account with the worker SID is the peer that is served. Its last write must
            // be the single Unconfigured byte.
            var worker = new MemoryStageConnection(new StagePeer("", new[] { StageIdentity.WorkerSid }), w => WorkerAnswer(request, w));
            HelperServiceRuntime runtime = HelperServiceRuntime.Staging(AdmissionFactory.Production(), stop => worker);
            runtime.Start();
            Assert.True(SpinWait.SpinUntil(() => worker.Disposed, 10000));
            Assert.True(runtime.Stop(35000));
            Assert.False(runtime.Faulted);
            Assert.Equal(new[] { (byte)StageReply.Unconfigured }, worker.Written.Last());

            // The worker SID under another account, or the helper's own identity, gets no byte at all.
            foreach (StagePeer peer in new[] { new StagePeer("S-1-5-18", new[] { StageIdentity.WorkerSid }), new StagePeer("", new[] { StageIdentity.HelperSid }) })
            {
                var other = new MemoryStageConnection(peer, w => WorkerAnswer(request, w));
                Assert.Equal(StageReply.Refused, new StageDispatcher(AdmissionFactory.Production()).Serve(other));
                Assert.Empty(other.Written);
            }
        }

        [Fact]
        public void ForgetOneShotSetsItsExitCodeAndStopsOnceRunning()
        {
            int stops = 0;
            var stopped = new ManualResetEventSlim();
            var service = new StageService(new MemoryHelperState(0, 2, 2, 4), () => { Interlocked.Increment(ref stops); stopped.Set(); });
            // OnStart is not public, so reflection starts the one-shot with the forget argument.
            typeof(StageService).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(service, new object[] { new[] { HelperForget.Argument } });
            // Off Windows the process has no helper identity, so the one-shot reports the refusal.
            Assert.Equal(HelperForget.IdentityRefused, service.ExitCode);
            Assert.True(stopped.Wait(5000));
            Assert.Equal(1, stops);

            // A failed state query still stops the one-shot; a service already stopping is left alone.
            var queryFailed = new ManualResetEventSlim();
            HelperOneShot.Begin(new MemoryHelperState(5, 0), () => queryFailed.Set());
            Assert.True(queryFailed.Wait(5000));
            var stopping = new ManualResetEventSlim();
            HelperOneShot.Begin(new MemoryHelperState(0, HelperOneShot.StopPending), () => stopping.Set());
            // The wait is expected to time out, because no stop is requested while the service is
            // already stopping.
            Assert.False(stopping.Wait(500));
        }

        [Fact]
        public void ForgetReportsResidueCodesAndStopsAtTheFirst()
        {
            var os = new MemoryForgetOs();
            os.Present.UnionWith(new[] { "StartupContext", "LocalAnchor", "DeviceKey" });
            // LocalAnchor's removal is refused, so the run stops there. StartupContext is removed,
            // while LocalAnchor and DeviceKey stay, and the reason names the residue.
            os.Refuse["LocalAnchor"] = new ForgetResidueException((int)Code.ForgetUnknown, "FORGET_UNKNOWN_RESIDUE");
            string reason;
            Assert.Equal(HelperForget.UnknownResidue, LocalPairingForget.Run(os, out reason));
            Assert.Equal("FORGET_UNKNOWN_RESIDUE:LocalAnchor", reason);
            Assert.Equal(new[] { "DeviceKey", "LocalAnchor" }, os.Present.OrderBy(x => x).ToArray());

            // The same residue refused with another code maps to Failed instead of UnknownResidue.
            // With no refusals left, the run removes everything.
            os.Refuse["LocalAnchor"] = new ForgetResidueException((int)Code.ForgetResidue, "FORGET_DELETE_REFUSED_WIN32_5");
            Assert.Equal(HelperForget.Failed, LocalPairingForget.Run(os, out reason));
            os.Refuse.Clear();
            Assert.Equal(HelperForget.Forgotten, LocalPairingForget.Run(os, out reason));
            Assert.Empty(os.Present);
        }
    }
}
