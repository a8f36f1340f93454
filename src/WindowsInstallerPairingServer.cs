using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    /// <summary>
    /// The helper's installer pairing pipe: one local client per call, fixed 4096-byte messages,
    /// each request handed to one InstallerPairingServerSession and its reply written back as one
    /// message. The stream ends when the client closes, the session holds, or a stop arrives.
    /// </summary>
    internal static class WindowsInstallerPairingServer {
        internal const string Name = @"\\.\pipe\Selnevan.Bridge.Pairing.v1";
        internal const int FrameBytes = InstallerPairingProtocol.FrameBytes;
        // Matches the client's exchange limit, so a client that stops reading cannot hold a reply
        // write open forever.
        internal const int ReplyMilliseconds = 120000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);

        // Owned by SYSTEM, which the client requires of the pipe object. Protected DACL: owner
        // rights get read-control only; interactive users, SYSTEM and Administrators read/write.
        internal const string Descriptor = "O:SYG:SYD:P(A;;RC;;;S-1-3-4)(A;;0x12019b;;;IU)" +
            "(A;;0x12019b;;;SY)(A;;0x12019b;;;BA)";

        internal static void Serve(IInstallerPairingHost host, IOperationGuard permit) {
            if (host == null || permit == null) throw new ArgumentNullException();
            if (!WindowsAcl.IsWindows) throw new IOException("WINDOWS_REQUIRED");
            if (!permit.Check()) return;
            var notice = permit as IStopNotice;
            var step = "listen";
            try {
                using (var server = Create()) {
                    HelperDiagnostic.Listening();
                    step = "connect";
                    IAsyncResult connection = server.BeginWaitForConnection(null, null);
                    // A stop ends the wait without a client; disposing the stream cancels the
                    // pending connection.
                    if (!Wait(connection.AsyncWaitHandle, notice, permit)) return;
                    server.EndWaitForConnection(connection);
                    step = "read-mode";
                    server.ReadMode = PipeTransmissionMode.Message;
                    // A byte-mode read would merge messages and defeat the exact-frame test.
                    if (server.ReadMode != PipeTransmissionMode.Message) throw new IOException("PAIRING_PIPE_READ_MODE");
                    step = "peer";
                    var peer = Admit(server, notice, permit);
                    if (peer == null) return;
                    step = "frames";
                    Frames(server, host, peer, notice, permit);
                }
            } catch (Exception error) {
                HelperDiagnostic.Failure("pairing-" + step, HelperDiagnostic.Win32Of(error.HResult), error);
                throw;
            }
        }

        // One instance with one frame of buffer each way, message type and read mode.
        static NamedPipeServerStream Create() {
            return WindowsStagePipe.Server(Name, Descriptor, 0x00000004/*message type*/ | 0x00000002/*message read*/,
                FrameBytes, "PAIRING");
        }

        // The client must be a local process the pipe can name. A refused client still gets the
        // bounded NotConfigured answer to a well-shaped first Hello or Probe before the stream
        // closes.
        static IOperationGuard Admit(NamedPipeServerStream server, IStopNotice notice, IOperationGuard permit) {
            uint pid;
            if (GetNamedPipeClientProcessId(server.SafePipeHandle, out pid) && pid != 0)
                return new Peer(server, permit);
            var refused = new PairingPeerRefused("PAIRING_PEER_REFUSED", "client-pid+win32=" + Marshal.GetLastWin32Error());
            var first = Read(server, notice, permit);
            var reply = first == null ? null : InstallerPairingServerSession.RefusalReply(first, refused.Message);
            if (reply != null) Write(server, reply);
            throw refused;
        }

        static void Frames(NamedPipeServerStream server, IInstallerPairingHost host, IOperationGuard peer,
            IStopNotice notice, IOperationGuard permit) {
            using (var session = new InstallerPairingServerSession(host, peer)) {
                // A stop cancels whatever host call is running; that exchange gets no answer.
                RegisteredWaitHandle stopping = notice == null ? null : ThreadPool.RegisterWaitForSingleObject(
                    notice.StopRequested, (state, timedOut) => session.Stop(), null, -1, true);
                try {
                    while (permit.Check()) {
                        var request = Read(server, notice, permit);
                        if (request == null) return;
                        byte[] reply;
                        try { reply = session.Handle(request); }
                        catch (Exception failure) {
                            // A refused frame holds the stream; a Probe still gets its bounded
                            // answer.
                            reply = InstallerPairingServerSession.FailureReply(request, failure);
                            if (reply != null) Write(server, reply);
                            throw;
                        }
                        if (!permit.Check()) return;
                        Write(server, reply);
                        if (session.Held) return;
                    }
                } finally {
                    if (stopping != null) stopping.Unregister(null);
                }
            }
        }

        // One request message of exactly one frame. Null when the client closed before sending
        // anything or a stop arrived; a short or oversized message is refused.
        static byte[] Read(NamedPipeServerStream server, IStopNotice notice, IOperationGuard permit) {
            var request = new byte[FrameBytes];
            int total = 0;
            while (total < request.Length) {
                IAsyncResult read = server.BeginRead(request, total, request.Length - total, null, null);
                if (!Wait(read.AsyncWaitHandle, notice, permit)) return null;
                int count = server.EndRead(read);
                if (count < 1) {
                    if (total == 0) return null;
                    throw new IOException("PAIRING_REQUEST_SHORT");
                }
                total += count;
                if (server.IsMessageComplete && total != request.Length) throw new IOException("PAIRING_REQUEST_FRAME");
            }
            if (!server.IsMessageComplete) throw new IOException("PAIRING_REQUEST_EXTRA");
            return request;
        }

        static void Write(NamedPipeServerStream server, byte[] reply) {
            using (new PipeDeadline(server, ReplyMilliseconds)) {
                server.WriteAsync(reply, 0, reply.Length, CancellationToken.None).GetAwaiter().GetResult();
                // Waiting for the drain keeps a last reply from being lost when the stream closes
                // right after it.
                server.WaitForPipeDrain();
            }
        }

        // True once done is signalled; false when a stop arrives or the permit lapses first.
        static bool Wait(WaitHandle done, IStopNotice notice, IOperationGuard permit) {
            while (true) {
                int which = notice != null
                    ? WaitHandle.WaitAny(new[] { done, notice.StopRequested }, 1000)
                    : (done.WaitOne(1000) ? 0 : WaitHandle.WaitTimeout);
                if (which == 0) return true;
                if (which == 1 || !permit.Check()) return false;
            }
        }

        // The connected client stands while the runtime's permit holds and the pipe is connected.
        sealed class Peer : IOperationGuard {
            readonly NamedPipeServerStream server;
            readonly IOperationGuard permit;
            internal Peer(NamedPipeServerStream server, IOperationGuard permit) {
                this.server = server;
                this.permit = permit;
            }
            public bool Check() {
                try { return permit.Check() && server.IsConnected; } catch { return false; }
            }
        }
    }
}
