/*
 * Answers worker status requests on a local named pipe, one client per pipe instance. Run calls
 * ServeOne until RequestStop sets the stop event. Each failure is logged and followed by a
 * five-second wait, and there is a 100 ms pause between instances. ServeOne creates the pipe with
 * an explicit security descriptor, waits for a connection or stop, reads one message under a
 * deadline and writes the reply that Answer builds.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge
{
    internal sealed class WorkerStatusServer
    {
        readonly Func<WorkerStatusView> status;
        /// <summary>
        /// Incremented with Interlocked only after a reply has been written and drained; exposed
        /// through Served.
        /// </summary>
        int served;

        internal WorkerStatusServer(Func<WorkerStatusView> status)
        {
            if (status == null) throw new ArgumentNullException();
            this.status = status;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SA
        {
            internal int Size;
            internal IntPtr Descriptor;
            internal int Inherit;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafePipeHandle CreateNamedPipe(string name,
            uint access, uint mode, uint instances, uint output, uint input, uint timeout, ref SA security);

        internal static string Descriptor
        {
            get
            {
                // Protected DACL: owner rights get read-control only; interactive users, SYSTEM,
                // Administrators and the worker SID get read/write access.
                return "D:P(A;;RC;;;S-1-3-4)(A;;0x12019b;;;IU)(A;;0x12019b;;;SY)" +
                    "(A;;0x12019b;;;BA)(A;;0x12019b;;;" + Selnevan.Bridge.ControlLifecycle.WindowsCng
                        .WorkerSid + ")";
            }
        }

        internal int Served { get { return served; } }
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        internal void RequestStop() { stop.Set(); }

        internal void Run()
        {
            // Off Windows the server does nothing and returns at once.
            if (!WindowsAcl.IsWindows) return;
            while (!stop.WaitOne(0, false))
            {
                try
                {
                    ServeOne();
                }
                catch (Exception error)
                {
                    WorkerDiagnostic.Write(WorkerDiagnostic.StatusServer, 2, "status", "STATUS_SERVER", "STATUS_PIPE_FAILED",
                        DiagnosticCode.Of(error) + "+win32=" + Marshal.GetLastWin32Error());
                    // A stop request during the backoff ends the loop immediately.
                    if (stop.WaitOne(5000, false)) break;
                }
                if (stop.WaitOne(100, false)) return;
            }
        }

        // Only the exact status request gets one snapshot; any other input gets no reply.
        internal static byte[] Answer(byte[] request, int count, Func<WorkerStatusView> status)
        {
            // The request must be exactly 16 bytes and equal WorkerStatusView.Request byte for
            // byte. The status delegate runs only after a match.
            if (request == null || count != 16) return null;
            for (int i = 0; i < count; ++i) if (request[i] != WorkerStatusView.Request[i]) return null;
            return status().Encode();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ServeOne()
        {
            // The SDDL string is converted to binary form and copied to unmanaged memory. That
            // memory is freed in finally after the pipe call.
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(Descriptor);
            byte[] binary = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binary, 0);
            IntPtr nativeDescriptor = Marshal.AllocHGlobal(binary.Length);
            SafePipeHandle raw = null;
            try
            {
                Marshal.Copy(binary, 0, nativeDescriptor, binary.Length);
                SA security = new SA();
                security.Size = Marshal.SizeOf(typeof(SA));
                security.Descriptor = nativeDescriptor;
                // Reject remote clients; a single first instance keeps the pipe name owned by
                // this process.
                uint mode = 0x00000004/*message type*/ | 0x00000002/*message read*/ |
                    0x00000008/*reject remote*/;
                // One instance, a 512-byte output buffer and a 64-byte input buffer. The
                // first-instance flag makes creation fail if the name already exists.
                raw = CreateNamedPipe(@"\\.\pipe\Selnevan.Bridge.Status.v1",
                    0x40000000/*overlapped*/ | 0x00080000/*first pipe instance*/ | 0x00000003/*duplex*/,
                    mode, 1, 512, 64, 0, ref security);
                if (raw == null || raw.IsInvalid) throw new IOException("STATUS_PIPE_CREATE");
                using (NamedPipeServerStream server = new NamedPipeServerStream(
                    PipeDirection.InOut, true, false, raw))
                {
                    // The stream now owns the handle, so clearing raw keeps finally from disposing
                    // it a second time.
                    raw = null;
                    IAsyncResult connection = server.BeginWaitForConnection(null, null);
                    // Index 0 is the connection. If stop signals first, the method returns and the
                    // stream is disposed with the wait still pending.
                    if (WaitHandle.WaitAny(new WaitHandle[] { connection.AsyncWaitHandle, stop }) != 0) return;
                    server.EndWaitForConnection(connection);
                    server.ReadMode = PipeTransmissionMode.Message;
                    if (server.ReadMode != PipeTransmissionMode.Message) throw new IOException("STATUS_PIPE_READ_MODE");
                    // The read and the reply are bounded by a 3000 ms PipeDeadline.
                    using (new PipeDeadline(server, 3000))
                    {
                        byte[] request = new byte[64];
                        int count = 0;
                        try { count = server.ReadAsync(request, 0, request.Length,
                            CancellationToken.None).GetAwaiter().GetResult(); }
                        catch (Exception) { return; }
                        // A request longer than the 64-byte buffer leaves the message incomplete
                        // and is dropped without reply.
                        if (count < 1 || !server.IsMessageComplete) return;
                        byte[] reply = Answer(request, count, status);
                        if (reply == null) return;
                        try
                        {
                            server.WriteAsync(reply, 0, reply.Length, CancellationToken.None)
                                .GetAwaiter().GetResult();
                            server.WaitForPipeDrain();
                        }
                        catch (Exception) { return; }
                        // Read or write failures end this client without a reply, and such clients
                        // are not counted.
                        Interlocked.Increment(ref served);
                    }
                }
            }
            finally
            {
                if (raw != null) raw.Dispose();
                Marshal.FreeHGlobal(nativeDescriptor);
            }
        }
    }
}
