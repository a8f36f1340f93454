using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// xUnit runs the classes that share the Display collection one after another, so the status
    /// window and the wizard tests never build windows at the same time.
    /// </summary>
    [Collection("Display")]
    public class StatusTests
    {
        /// <summary>
        /// This passes through the server's own encoding and the client's decode, so a field that
        /// only one side handles shows up as a mismatch.
        /// </summary>
        static WorkerStatusView Served(WorkerStatusView view)
        {
            // The worker's side: the status server's own answer to the exact request.
            byte[] reply = WorkerStatusServer.Answer(WorkerStatusView.Request, 16, () => view);
            // The reply must stay within MaxBytes. Decode is given the exact length, and the next
            // test shows it refuses any other length.
            Assert.True(reply.Length <= WorkerStatusView.MaxBytes);
            return WorkerStatusView.Decode(reply, reply.Length);
        }

        [Fact]
        public void WorkerStatusViewRoundTripsFromServerToWindow()
        {
            var sent = new WorkerStatusView("RETRYING", "WORKER_TICK_FAULT:IOException:STORE_BUSY", false, 12, 3, 75, 30, 3600, 60);
            WorkerStatusView read = Served(sent);
            // Equal encodings show that every field survived the round trip, including the ones
            // not asserted one by one below.
            Assert.Equal(sent.Encode(), read.Encode());
            Assert.Equal("RETRYING", read.State);
            Assert.Equal("WORKER_TICK_FAULT:IOException:STORE_BUSY", read.Code);
            Assert.False(read.Live);
            Assert.True(read.Paired);
            // The worker starts unpaired; a code it can't carry goes as UNKNOWN.
            WorkerStatusView waiting = Served(new WorkerStatusView("WAITING_PAIRING", "bad code!", false, 0, 0, -1, 5, 1, 0));
            Assert.False(waiting.Paired);
            Assert.Equal("UNKNOWN", waiting.Code);
        }

        [Fact]
        public void WorkerStatusRequestAndReplyMustBeExact()
        {
            var view = new WorkerStatusView("LIVE", "D1_OK", true, 1, 0, 0, 60, 10, 60);
            byte[] request = WorkerStatusView.Request;
            // A request one byte short of the 16 gets no answer at all.
            Assert.Null(WorkerStatusServer.Answer(request, 15, () => view));
            // Flipping one bit in the last byte also gets no answer, so the server accepts only
            // the exact request bytes.
            request[15] ^= 1;
            Assert.Null(WorkerStatusServer.Answer(request, 16, () => view));
            byte[] reply = view.Encode();
            // Decode refuses a reply that is one byte short, one byte long (with a trailing zero),
            // or has a changed first byte.
            Assert.Throws<InvalidDataException>(() => WorkerStatusView.Decode(reply, reply.Length - 1));
            byte[] longer = new byte[reply.Length + 1]; Buffer.BlockCopy(reply, 0, longer, 0, reply.Length);
            Assert.Throws<InvalidDataException>(() => WorkerStatusView.Decode(longer, longer.Length));
            reply[0] = (byte)'X';
            Assert.Throws<InvalidDataException>(() => WorkerStatusView.Decode(reply, reply.Length));
            // Off Windows the client gives no view and reports WINDOWS_ONLY as its code.
            if (!WindowsAcl.IsWindows)
            {
                string code;
                Assert.Null(WorkerStatusClient.Query(out code));
                Assert.Equal("WINDOWS_ONLY", code);
            }
        }

        /// <summary>
        /// This walks the tree depth-first, adding each control's text before its children's. The
        /// parent's own text is left out.
        /// </summary>
        static List<string> Texts(System.Windows.Forms.Control parent, List<string> into)
        {
            foreach (System.Windows.Forms.Control c in parent.Controls) { into.Add(c.Text); Texts(c, into); }
            return into;
        }

        /// <summary>
        /// The field and method names must match BridgeWindow's private members. A rename makes
        /// GetField or GetMethod return null and the test throws.
        /// </summary>
        static List<string> Rendered(BridgeWindow window, WorkerStatusView view, string code)
        {
            // What QueryWorker hands back on the UI thread, then the window's own render.
            typeof(BridgeWindow).GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, view);
            typeof(BridgeWindow).GetField("workerCode", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, code);
            typeof(BridgeWindow).GetMethod("RenderStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, null);
            return Texts(window, new List<string>());
        }

        // Needs a display (WinForms under Mono): run the tests under xvfb-run.
        [Fact]
        public void CompactWindowShowsTheDecodedWorkerStatus()
        {
            using (var window = new BridgeWindow(true))
            {
                WorkerStatusView view = Served(new WorkerStatusView("RETRYING", "D1_RETRY_LATER", false, 4, 2, 130, 30, 900, 60));
                List<string> texts = Rendered(window, view, string.Empty);
                Assert.Contains("Kod: RETRYING:D1_RETRY_LATER", texts);
                Assert.Contains("Yeniden deneniyor", texts);
                Assert.Contains("2 dk önce", texts);
                texts = Rendered(window, Served(new WorkerStatusView("LIVE", "D1_OK", true, 5, 0, 3, 57, 900, 60)), string.Empty);
                Assert.Contains("Kasa Selnevan'ya bağlı", texts);
                // With no view, the window shows the query's code after the failure text and falls
                // back to the not-connected line.
                texts = Rendered(window, null, "NOT_RUNNING");
                Assert.Contains("Arka plan durumu alınamadı · NOT_RUNNING", texts);
                Assert.Contains("Bridge henüz bağlı değil", texts);
            }
        }

        /// <summary>
        /// Each test gets its own temp directory. Only Root's parent is created, so Root exists
        /// only while an install has made it.
        /// </summary>
        sealed class Setup : IDisposable
        {
            internal readonly string Root = Path.Combine(Path.GetTempPath(), "sb-status-" + Guid.NewGuid().ToString("N"), "SelnevanBridgeCandidate");
            internal readonly MemoryService Worker = new MemoryService(), Helper = new MemoryService();
            internal readonly TempRootStore Store = new TempRootStore();
            internal readonly byte[] W = Encoding.ASCII.GetBytes("worker-x64"), H = Encoding.ASCII.GetBytes("helper-x64"), S = Encoding.ASCII.GetBytes("status");
            internal readonly DualInstaller Installer;
            internal Setup()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Root));
                // The real package-set trust over the payloads' digests (no signature involved here).
                byte[] set = PackageSet.Encode(new[] { "BridgeService.x64.exe", "BridgeStage.x64.exe", "BridgeStatus.exe" },
                    new[] { Product.Hash(W), Product.Hash(H), Product.Hash(S) });
                // The set lists the .x64 names, and the install below is checked to lay the worker
                // down as BridgeService.exe.
                Installer = new DualInstaller(Root, Worker, Helper, new PackageSetTrust(PackageSet.FromAuthenticatedCarrierBytes(set), "x64"), Store, true);
            }
            internal string Install() { return Installer.InstallOrPreserve(W, H, S, null); }
            /// <summary>
            /// An IOException from a partly removed tree is swallowed so cleanup cannot fail the
            /// test. Other exceptions still propagate.
            /// </summary>
            public void Dispose() { try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch (IOException) { } }
        }

        /// <summary>
        /// This returns 0 when nothing throws, otherwise the exit code SetupOutcome gives to the
        /// logged reason. The 20 to 26 checks below rely on that mapping.
        /// </summary>
        static int Exit(Action run)
        {
            try { run(); return 0; } catch (Exception e) { return SetupOutcome.Exit(SetupLog.Reason(e)); }
        }

        [Fact]
        public void InstallWritesStartsAndARerunPreserves()
        {
            using (var s = new Setup())
            {
                Assert.Equal("INSTALLED_UNCONFIGURED", s.Install());
                // The helper runs the forget one-shot after it is configured and before it starts.
                // The worker has no one-shot.
                Assert.Equal(new[] { "create", "configure", "once:SelnevanBridge.ForgetLocalPairing.v1", "start" }, s.Helper.Calls);
                Assert.Equal(new[] { "create", "configure", "start" }, s.Worker.Calls);
                Assert.Equal(s.W, File.ReadAllBytes(Path.Combine(s.Root, "BridgeService.exe")));
                Assert.True(Directory.Exists(Path.Combine(s.Root, "Versions")));
                Assert.Equal("INSTALLED_UNCONFIGURED_UNCHANGED", s.Install());
                // Worker bytes whose digest is not in the package set end with exit 20.
                Assert.Equal(20, Exit(() => s.Installer.InstallOrPreserve(Encoding.ASCII.GetBytes("worker-v2"), s.H, s.S, null)));
                // Once the worker reports it is not started, a rerun no longer counts as unchanged
                // and ends with 22.
                s.Worker.Started = false;
                Assert.Equal(22, Exit(() => s.Install()));
            }
        }

        [Fact]
        public void FailedForgetRollsTheInstallBack()
        {
            using (var s = new Setup())
            {
                s.Helper.OneShotExit = HelperForget.Failed;
                Assert.Equal(24, Exit(() => s.Install()));
                // A failed forget leaves neither service registered and no Root, not a half
                // install.
                Assert.False(s.Worker.Installed || s.Helper.Installed);
                Assert.False(Directory.Exists(s.Root));
            }
        }

        [Fact]
        public void UninstallRemovesServicesForgetsPairingAndReleasesRoot()
        {
            using (var s = new Setup())
            {
                s.Install();
                Assert.Equal("REMOVED", s.Installer.Uninstall());
                Assert.False(s.Worker.Installed || s.Helper.Installed);
                // Helper calls 0 to 3 are the install's. Uninstall adds stop, forget and delete,
                // in that order.
                Assert.Equal(new[] { "stop", "once:SelnevanBridge.ForgetLocalPairing.v1", "delete" }, s.Helper.Calls.GetRange(4, 3));
                Assert.False(Directory.Exists(s.Root));
                // A second uninstall finds nothing and reports NOT_INSTALLED rather than failing.
                Assert.Equal("NOT_INSTALLED", s.Installer.Uninstall());
                // A helper that can't forget still gets removed, with the pairing reported as kept.
                s.Install();
                s.Helper.OneShotExit = HelperForget.Failed;
                Assert.Equal("REMOVED_PAIRING_RESIDUE_RETAINED", s.Installer.Uninstall());
            }
        }

        [Fact]
        public void RecoverKeepsACompleteInstallAndUndoesAnInterruptedOne()
        {
            using (var s = new Setup())
            {
                s.Install();
                Assert.Equal("INSTALLED_UNCONFIGURED_UNCHANGED", s.Installer.Recover());
                // Recording a mid-install state in the root lease makes Recover treat the install
                // as interrupted and remove it.
                using (IRootLease owned = s.Store.Open(s.Root)) owned.State("DUAL_STARTING");
                Assert.Equal("REMOVED", s.Installer.Recover());
                Assert.False(s.Worker.Installed || s.Helper.Installed || Directory.Exists(s.Root));
                // Recovery never runs the forget one-shot.
                Assert.Equal(1, s.Helper.Calls.FindAll(c => c.StartsWith("once:")).Count);
                // A rerun over an install interrupted after Versions was made undoes it and installs again.
                s.Install();
                using (IRootLease owned = s.Store.Open(s.Root)) owned.State("DUAL_REGISTERING");
                Assert.Equal("INSTALLED_UNCONFIGURED", s.Install());
            }
        }

        [Fact]
        public void ForceCleanDeletesOnlyOwnedResidueWithNoService()
        {
            using (var s = new Setup())
            {
                Assert.Equal("NOT_INSTALLED", s.Installer.ForceClean());
                Directory.CreateDirectory(Path.Combine(s.Root, "Versions", "A"));
                File.WriteAllText(Path.Combine(s.Root, "transaction"), "DUAL_STAGING");
                File.WriteAllBytes(Path.Combine(s.Root, "BridgeService.exe"), s.W);
                s.Worker.Installed = true;
                // ForceClean refuses with 26 while a service is registered, and again while Root
                // holds a file it doesn't own.
                Assert.Equal(26, Exit(() => s.Installer.ForceClean()));
                s.Worker.Installed = false;
                File.WriteAllText(Path.Combine(s.Root, "notes.txt"), "foreign");
                Assert.Equal(26, Exit(() => s.Installer.ForceClean()));
                File.Delete(Path.Combine(s.Root, "notes.txt"));
                // It deletes only once both conditions are gone.
                Assert.Equal("REMOVED", s.Installer.ForceClean());
                Assert.False(Directory.Exists(s.Root));
            }
        }

        [Fact]
        public void NetCheckRunsEveryStageAgainstTheGivenHost()
        {
            // A local endpoint on 443 that accepts and closes: DNS and TCP pass, the TLS handshake
            // and both HTTPS stages fail, so the check ends with 32. Binding 443 needs root.
            var listeners = new List<TcpListener> { new TcpListener(IPAddress.Loopback, 443) };
            // localhost may resolve to ::1, so the IPv6 loopback is bound too when the OS supports
            // it.
            if (Socket.OSSupportsIPv6) listeners.Add(new TcpListener(IPAddress.IPv6Loopback, 443));
            foreach (TcpListener l in listeners) l.Start();
            using (var stop = new CancellationTokenSource(30000))
            {
                // Stopping a listener unblocks AcceptTcpClient with an exception that ends its
                // thread; the cancel flag alone can't wake a blocked accept. The threads run in
                // the background so they cannot hold the process open.
                foreach (TcpListener l in listeners)
                    new Thread(() => { try { while (!stop.IsCancellationRequested) l.AcceptTcpClient().Close(); } catch (SocketException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
                var output = new StringWriter();
                // The finally releases port 443 even when the assertion fails.
                try { Assert.Equal(32, NetCheck.Run(output, "localhost")); }
                finally { stop.Cancel(); foreach (TcpListener l in listeners) l.Stop(); }
                string text = output.ToString();
                // The check keeps reporting the later stages after TLS fails.
                foreach (string stage in new[] { "dns=ok", "tcp=ok", "tls12=FAIL", "https=FAIL", "https+crl=FAIL", "NETCHECK done tls12=FAIL" })
                    Assert.Contains(stage, text);
            }
        }
    }
}
