using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Activation {
    /// <summary>
    /// The worker's health endpoint. The helper is the client, through WindowsHealthChannel, on
    /// the same pipe name.
    /// </summary>
    internal static class WindowsHealthServer {
        internal const string Name = @"\\.\pipe\Selnevan.Bridge.Health.v1";
        internal static IHealthServerConnection Accept(IHealthClientAuthority clients, IOperationGuard guard) {
            return WindowsUpdatePipeServer.Accept(Name, "HEALTH", clients, guard);
        }
    }

    /// <summary>
    /// The worker's drain endpoint; its client is WindowsDrainChannel in the helper.
    /// </summary>
    internal static class WindowsDrainServer {
        internal const string Name = @"\\.\pipe\Selnevan.Bridge.Drain.v1";
        internal static IDrainServerConnection Accept(IHealthClientAuthority clients, IOperationGuard guard) {
            return WindowsUpdatePipeServer.Accept(Name, "DRAIN", clients, guard);
        }
    }

    /// <summary>
    /// One message-mode pipe instance for one exchange: the helper writes one request message and
    /// reads one reply message. The client process is pinned by the client authority before the
    /// connection is handed out, and rechecked by Current.
    /// </summary>
    internal static class WindowsUpdatePipeServer {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

        /// <summary>
        /// This limit bounds both the request buffer and the reply size.
        /// </summary>
        private const int MessageLimit = 512;
        private const int IoMilliseconds = 5000;

        // Protected DACL: owner rights read-control only; SYSTEM (the helper) read/write.
        internal const string Descriptor = "D:P(A;;RC;;;S-1-3-4)(A;;0x12019b;;;SY)";

        /// <summary>
        /// Waits for a client while the guard passes. A guard that fails before a client connects
        /// gives null, which the host treats as no client.
        /// </summary>
        internal static Connection Accept(string name, string code, IHealthClientAuthority clients, IOperationGuard guard) {
            if (clients == null) throw new IOException(code + "_CLIENT_AUTHORITY_REQUIRED");
            UpdateStorage.Admit(guard);
            if (!WindowsAcl.IsWindows) throw new IOException(code + "_WINDOWS_REQUIRED");
            NamedPipeServerStream pipe = WindowsStagePipe.Server(name, Descriptor,
                0x00000004/*message type*/ | 0x00000002/*message read*/, MessageLimit, code);
            IDisposable pin = null;
            try {
                IAsyncResult connecting = pipe.BeginWaitForConnection(null, null);
                // The guard is polled while waiting, so a stop ends the wait within 250 ms.
                while (!connecting.AsyncWaitHandle.WaitOne(250, false)) {
                    // Returning null still runs the finally, which closes the pipe; no pin exists
                    // yet.
                    if (!guard.Check()) return null;
                }
                pipe.EndWaitForConnection(connecting);
                UpdateStorage.Admit(guard);
                // Read mode is set and read back, because ReadRequest frames the request by
                // IsMessageComplete, which only has meaning in message mode.
                pipe.ReadMode = PipeTransmissionMode.Message;
                if (pipe.ReadMode != PipeTransmissionMode.Message) throw new IOException(code + "_PIPE_READ_MODE");
                uint pid = ClientPid(pipe, code);
                pin = clients.Acquire(pid, guard);
                UpdateStorage.Admit(guard);
                // The client pid is read again after the pin: a client replaced in between is refused.
                if (pin == null || !clients.Current(pin, pid, guard) || ClientPid(pipe, code) != pid) throw new IOException(code + "_CLIENT_CHANGED");
                Connection connection = new Connection(pipe, clients, pin, pid, code);
                // Nulling hands ownership to the connection, so the finally disposes neither.
                pipe = null; pin = null;
                return connection;
            } finally {
                // The nested finally closes the pipe even when disposing the pin throws.
                try { if (pin != null) pin.Dispose(); }
                finally { if (pipe != null) pipe.Dispose(); }
            }
        }

        private static uint ClientPid(NamedPipeServerStream pipe, string code) {
            uint value;
            // A zero pid is refused just as an API failure is.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out value) || value == 0) throw new IOException(code + "_CLIENT_PID");
            return value;
        }

        /// <summary>
        /// One type serves both health and drain. The code prefix keeps their errors apart.
        /// </summary>
        internal sealed class Connection : IHealthServerConnection, IDrainServerConnection {
            private NamedPipeServerStream pipe; private IDisposable pin;
            private readonly IHealthClientAuthority clients; private readonly uint pid; private readonly string code;
            /// <summary>
            /// Each flag goes from 0 to 1 once and is never reset, so a second read or reply fails
            /// even after the first one threw.
            /// </summary>
            private int read, written;
            internal Connection(NamedPipeServerStream p, IHealthClientAuthority authority, IDisposable held, uint process, string prefix) {
                pipe = p; clients = authority; pin = held; pid = process; code = prefix;
            }
            public bool Current(IOperationGuard guard) {
                try {
                    UpdateStorage.Admit(guard);
                    // The pid is read before and after the authority check, so the verdict applies
                    // to the process still on the pipe. Any exception, including a failed guard
                    // from Admit, becomes false.
                    if (pipe == null || pin == null || !pipe.IsConnected || ClientPid(pipe, code) != pid || !clients.Current(pin, pid, guard)) return false;
                    UpdateStorage.Admit(guard);
                    return ClientPid(pipe, code) == pid;
                } catch { return false; }
            }
            public byte[] ReadRequest(IOperationGuard guard) {
                // A connection carries one request and one reply.
                if (Interlocked.CompareExchange(ref read, 1, 0) != 0 || !Current(guard)) throw new IOException(code + "_PIPE_ADMISSION");
                // A local copy keeps a concurrent Dispose, which nulls the field, from swapping
                // the stream mid-read.
                NamedPipeServerStream local = pipe;
                byte[] buffer = new byte[MessageLimit]; int received = 0;
                using (PipeDeadline deadline = new PipeDeadline(local, IoMilliseconds)) {
                    do {
                        int count = local.ReadAsync(buffer, received, buffer.Length - received, CancellationToken.None).GetAwaiter().GetResult();
                        UpdateStorage.Admit(guard);
                        // Expiry is tested after each read returns, so data that arrives after the
                        // deadline is still refused.
                        if (deadline.Expired) throw new OperationCanceledException(code + "_PIPE_DEADLINE");
                        // Zero bytes means the client closed before the message completed.
                        if (count < 1) throw new IOException(code + "_PIPE_SHORT");
                        received += count;
                        // A message longer than the limit never completes within the buffer.
                        if (!local.IsMessageComplete && received == buffer.Length) throw new IOException(code + "_PIPE_OVERSIZE");
                    } while (!local.IsMessageComplete);
                }
                // The request is trimmed to its real length: n bytes received give an n-byte
                // array.
                byte[] request = new byte[received];
                Buffer.BlockCopy(buffer, 0, request, 0, received);
                return request;
            }
            public void WriteReply(byte[] bytes, IOperationGuard guard) {
                // A reply must be 1 to 512 bytes and is only allowed after a request has been
                // read, at most once per connection.
                if (bytes == null || bytes.Length < 1 || bytes.Length > MessageLimit || Volatile.Read(ref read) == 0 ||
                    Interlocked.CompareExchange(ref written, 1, 0) != 0 || !Current(guard)) throw new IOException(code + "_PIPE_ADMISSION");
                NamedPipeServerStream local = pipe;
                using (PipeDeadline deadline = new PipeDeadline(local, IoMilliseconds)) {
                    local.WriteAsync(bytes, 0, bytes.Length, CancellationToken.None).GetAwaiter().GetResult();
                    // Waiting for the drain keeps the reply from being lost when the pipe closes.
                    local.WaitForPipeDrain();
                    if (deadline.Expired) throw new OperationCanceledException(code + "_PIPE_DEADLINE");
                }
                // A guard that fails here throws even though the reply has already been delivered.
                UpdateStorage.Admit(guard);
            }
            // The client pin is released only after the pipe has been closed.
            public void Dispose() {
                NamedPipeServerStream c = pipe; IDisposable p = pin; pipe = null; pin = null;
                try { if (c != null) c.Dispose(); } finally { if (p != null) p.Dispose(); }
            }
        }
    }

    /// <summary>
    /// The helper's health probe client. Same pattern as WindowsDrainChannel: the pipe server's
    /// process is pinned as the expected worker image before any byte is sent.
    /// </summary>
    internal sealed class WindowsHealthChannel : IHealthChannel {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool WaitNamedPipe(string name, uint timeout);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern SafePipeHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
        private readonly IHealthPeerAuthority peers;
        internal WindowsHealthChannel(IHealthPeerAuthority authority) { peers = authority; }
        public IHealthConnection Open(Image expected, IOperationGuard guard) {
            if (peers == null || expected == null) throw new IOException("HEALTH_PEER_AUTHORITY_REQUIRED");
            UpdateStorage.Admit(guard);
            if (!WindowsAcl.IsWindows) throw new IOException("HEALTH_WINDOWS_REQUIRED");
            NamedPipeClientStream pipe = null; IHealthPeerPin peer = null;
            try {
                // Waits up to 3000 ms for a free server instance, and fails if none is listening
                // by then.
                if (!WaitNamedPipe(WindowsHealthServer.Name, 3000)) throw new IOException("HEALTH_PIPE_UNAVAILABLE");
                UpdateStorage.Admit(guard);
                // Asks for the same access mask that the server's descriptor grants SYSTEM.
                SafePipeHandle handle = CreateFile(WindowsHealthServer.Name, 0x0012019BU, 0, IntPtr.Zero, 3, 0x40000000U | 0x00100000U, IntPtr.Zero);
                try {
                    if (handle == null || handle.IsInvalid) throw new IOException("HEALTH_PIPE_OPEN");
                    // The stream takes ownership of the handle. Nulling it keeps the finally from
                    // closing it a second time.
                    pipe = new NamedPipeClientStream(PipeDirection.InOut, true, true, handle);
                    handle = null;
                } finally { if (handle != null) handle.Dispose(); }
                UpdateStorage.Admit(guard);
                // Message read mode is what makes IsMessageComplete mark the reply boundary in
                // Exchange.
                pipe.ReadMode = PipeTransmissionMode.Message;
                uint processId = ServerPid(pipe);
                peer = peers.Acquire(processId, expected, guard);
                UpdateStorage.Admit(guard);
                // The server pid is reread after pinning, so a server replaced between the first
                // read and the pin is refused.
                if (peer == null || !peer.Current(processId, expected, guard) || ServerPid(pipe) != processId) throw new IOException("HEALTH_PEER_CHANGED");
                // Ownership moves to the connection, so the finally disposes neither.
                var connection = new Connection(pipe, peer, processId, expected); pipe = null; peer = null; return connection;
            } finally {
                try { if (peer != null) peer.Dispose(); }
                finally { if (pipe != null) pipe.Dispose(); }
            }
        }
        private static uint ServerPid(NamedPipeClientStream pipe) {
            uint value; if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out value) || value == 0) throw new IOException("HEALTH_PEER_PID");
            return value;
        }
        private sealed class Connection : IHealthConnection {
            private NamedPipeClientStream pipe; private IHealthPeerPin pin; private readonly uint pid; private readonly Image image; private int used;
            internal Connection(NamedPipeClientStream p, IHealthPeerPin peerPin, uint process, Image expected) { pipe = p; pin = peerPin; pid = process; image = expected; }
            public bool Current(Image expected, IOperationGuard guard) {
                try {
                    UpdateStorage.Admit(guard);
                    if (pipe == null || pin == null || !image.Same(expected) || ServerPid(pipe) != pid || !pin.Current(pid, expected, guard)) return false;
                    UpdateStorage.Admit(guard);
                    return ServerPid(pipe) == pid;
                } catch { return false; }
            }
            public HealthReply Exchange(byte[] challenge, int deadlineMilliseconds, IOperationGuard guard) {
                // Single use. The client picks its own deadline, from 1 to 30000 ms, unlike the
                // server's fixed 5000.
                if (Interlocked.CompareExchange(ref used, 1, 0) != 0 || deadlineMilliseconds < 1 || deadlineMilliseconds > 30000 || !Current(image, guard)) throw new IOException("HEALTH_PIPE_ADMISSION");
                NamedPipeClientStream local = pipe; byte[] request = HealthProtocol.EncodeRequest(new HealthRequest(image, challenge));
                using (PipeDeadline deadline = new PipeDeadline(local, deadlineMilliseconds)) {
                    UpdateStorage.Admit(guard);
                    local.WriteAsync(request, 0, request.Length, CancellationToken.None).GetAwaiter().GetResult();
                    UpdateStorage.Admit(guard);
                    byte[] response = new byte[HealthProtocol.ReplySize]; int received = 0;
                    while (received < response.Length) {
                        int count = local.ReadAsync(response, received, response.Length - received, CancellationToken.None).GetAwaiter().GetResult();
                        UpdateStorage.Admit(guard);
                        if (deadline.Expired) throw new OperationCanceledException("HEALTH_PIPE_DEADLINE");
                        if (count < 1) throw new IOException("HEALTH_PIPE_SHORT");
                        received += count;
                        // The reply has a fixed size. A message that ends before ReplySize bytes
                        // is short. A longer one leaves the message incomplete once the buffer
                        // fills and is caught after the loop.
                        if (local.IsMessageComplete && received != response.Length) throw new IOException("HEALTH_PIPE_SHORT_MESSAGE");
                    }
                    // After a full reply, the message must be complete, and the peer and image
                    // must still hold. A reply from a server that changed mid-exchange is refused.
                    if (!local.IsMessageComplete || !Current(image, guard)) throw new IOException("HEALTH_PIPE_EXTRA_OR_CHANGED");
                    if (deadline.Expired) throw new OperationCanceledException("HEALTH_PIPE_DEADLINE");
                    return HealthProtocol.DecodeReply(response);
                }
            }
            /// <summary>
            /// As on the server, the pipe is closed before the pin is released.
            /// </summary>
            public void Dispose() { NamedPipeClientStream c = pipe; IHealthPeerPin p = pin; pipe = null; pin = null; try { if (c != null) c.Dispose(); } finally { if (p != null) p.Dispose(); } }
        }
    }

    /// <summary>
    /// A process held open by handle, so its pid cannot be reused while it is pinned.
    /// </summary>
    internal sealed class WindowsPeerProcess : IDisposable {
        [DllImport("kernel32.dll", SetLastError = true)] static extern SafeWaitHandle OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError = true)] static extern uint WaitForSingleObject(SafeWaitHandle process, uint milliseconds);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(SafeWaitHandle process, uint flags, StringBuilder path, ref uint size);
        private SafeWaitHandle process;
        internal readonly uint Id;
        internal readonly string Path;
        internal WindowsPeerProcess(uint id, string expectedPath, string code) {
            if (!WindowsAcl.IsWindows) throw new IOException(code + "_WINDOWS_REQUIRED");
            if (id == 0 || expectedPath == null) throw new IOException(code + "_PEER_PID");
            Id = id; Path = expectedPath;
            // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION: what the service descriptors grant.
            process = OpenProcess(0x00101000u, false, id);
            // The Win32 error code is kept in the message.
            if (process == null || process.IsInvalid) throw new IOException(code + "_PEER_PROCESS_WIN32_" + Marshal.GetLastWin32Error());
            // A failing constructor leaves the caller nothing to dispose, so the handle is closed
            // here first.
            if (!Running()) { Dispose(); throw new IOException(code + "_PEER_PATH"); }
        }
        /// <summary>Alive (the wait times out) and still the image at the expected path.</summary>
        internal bool Running() {
            SafeWaitHandle h = process;
            // A zero timeout checks without blocking. Any result other than the timeout, whether
            // exited or failed, counts as not running.
            if (h == null || WaitForSingleObject(h, 0) != 0x102) return false;
            // The capacity is passed in and overwritten by the call with the length written.
            StringBuilder value = new StringBuilder(32768); uint capacity = (uint)value.Capacity;
            // Ordinal, case-insensitive comparison of the full image path.
            return QueryFullProcessImageName(h, 0, value, ref capacity) && string.Equals(value.ToString(), Path, StringComparison.OrdinalIgnoreCase);
        }
        internal StagePeer Peer() { return WindowsStagePipe.PeerOf(process); }
        public void Dispose() { SafeWaitHandle h = process; process = null; if (h != null) h.Dispose(); }
    }

    /// <summary>
    /// Pins a worker process as the given image: the process runs from the image's fixed slot
    /// path under the worker service identity, and the file is pinned and measured. The helper
    /// uses it for the pipe server it talks to, the worker for its own process.
    /// </summary>
    internal sealed class WindowsWorkerHealthAuthority : IHealthPeerAuthority {
        public IHealthPeerPin Acquire(uint processId, Image expected, IOperationGuard guard) {
            if (expected == null) throw new IOException("HEALTH_PEER_IMAGE_REQUIRED");
            UpdateStorage.Admit(guard);
            if (!WindowsAcl.IsWindows) throw new IOException("HEALTH_WINDOWS_REQUIRED");
            WindowsPeerProcess process = null; IImagePin image = null;
            try {
                // The expected path is the slot's fixed path under the permanent root.
                process = new WindowsPeerProcess(processId, FixedImages.PathFor(PermanentRoot.Resolve(), expected.Slot), "HEALTH");
                // The service identity is checked on the process before its image file is opened.
                if (!StageIdentity.Worker(process.Peer())) throw new IOException("HEALTH_PEER_IDENTITY");
                UpdateStorage.Admit(guard);
                image = new WindowsImages().Open(expected);
                UpdateStorage.Admit(guard);
                // The pin is verified once before it is returned, so a caller never receives a pin
                // that was never current.
                Pin pin = new Pin(process, image, expected, guard);
                if (!pin.Current(processId, expected, guard)) throw new IOException("HEALTH_PEER_CHANGED");
                process = null; image = null;
                return pin;
            } finally {
                try { if (image != null) image.Dispose(); }
                finally { if (process != null) process.Dispose(); }
            }
        }
        private sealed class Pin : IHealthPeerPin {
            private WindowsPeerProcess process; private IImagePin image; private readonly Image expected;
            // The guard given at Acquire stays bound to the pin: once it fails, the pin is no
            // longer current, whatever guard a later caller passes.
            private readonly IOperationGuard held;
            internal Pin(WindowsPeerProcess p, IImagePin i, Image e, IOperationGuard g) { process = p; image = i; expected = e; held = g; }
            public bool Current(uint processId, Image value, IOperationGuard guard) {
                try {
                    WindowsPeerProcess p = process; IImagePin i = image;
                    // Both the bound guard and the caller's guard must pass. Validate sits between
                    // two Running checks, so a process that exits during validation is still
                    // caught, and anything Validate throws becomes false.
                    if (p == null || i == null || guard == null || !held.Check() || !guard.Check() || processId != p.Id || !expected.Same(value) || !p.Running()) return false;
                    i.Validate();
                    return p.Running() && held.Check() && guard.Check();
                } catch { return false; }
            }
            public void Dispose() {
                WindowsPeerProcess p = process; IImagePin i = image; process = null; image = null;
                try { if (i != null) i.Dispose(); } finally { if (p != null) p.Dispose(); }
            }
        }
    }

    /// <summary>
    /// The worker's check of the client on its health and drain pipes: the helper process,
    /// BridgeStage.exe at the root under the helper service identity, with its image pinned.
    /// </summary>
    internal sealed class WindowsHealthClientAuthority : IHealthClientAuthority {
        private readonly Image helper;
        internal WindowsHealthClientAuthority(Image helperImage) { helper = helperImage; }
        public IDisposable Acquire(uint processId, IOperationGuard guard) {
            if (helper == null) throw new IOException("HEALTH_CLIENT_IMAGE_REQUIRED");
            UpdateStorage.Admit(guard);
            if (!WindowsAcl.IsWindows) throw new IOException("HEALTH_WINDOWS_REQUIRED");
            WindowsPeerProcess process = null; IImagePin image = null;
            try {
                process = new WindowsPeerProcess(processId, PermanentRoot.Resolve() + @"\BridgeStage.exe", "HEALTH_CLIENT");
                // The LocalService worker may be denied (5) the LocalSystem helper's token: then the
                // image path and the pipe's rule (SYSTEM only) carry the check. Any other failure refuses.
                StagePeer peer = null;
                try { peer = process.Peer(); }
                catch (IOException denied) when (denied.Message == "STAGE_PEER_TOKEN_WIN32_5") { }
                // A null peer means the token was denied, and only then is the identity check
                // skipped.
                if (peer != null && !StageIdentity.Helper(peer)) throw new IOException("HEALTH_CLIENT_IDENTITY");
                UpdateStorage.Admit(guard);
                image = WindowsImages.OpenHelper(helper);
                // The pin is not checked here: Accept calls Current right after Acquire, before
                // handing out the connection.
                Pin pin = new Pin(process, image);
                process = null; image = null;
                return pin;
            } finally {
                try { if (image != null) image.Dispose(); }
                finally { if (process != null) process.Dispose(); }
            }
        }
        public bool Current(IDisposable pin, uint processId, IOperationGuard guard) {
            try {
                Pin held = pin as Pin;
                // The guard is checked both before and after the pin, so a stop during validation
                // refuses.
                if (held == null || guard == null || !guard.Check()) return false;
                return held.Current(processId) && guard.Check();
            } catch { return false; }
        }
        private sealed class Pin : IDisposable {
            private WindowsPeerProcess process; private IImagePin image;
            internal Pin(WindowsPeerProcess p, IImagePin i) { process = p; image = i; }
            internal bool Current(uint processId) {
                WindowsPeerProcess p = process; IImagePin i = image;
                if (p == null || i == null || processId != p.Id || !p.Running()) return false;
                i.Validate();
                return p.Running();
            }
            public void Dispose() {
                WindowsPeerProcess p = process; IImagePin i = image; process = null; image = null;
                try { if (i != null) i.Dispose(); } finally { if (p != null) p.Dispose(); }
            }
        }
    }
}
