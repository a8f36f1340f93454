using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    /// <summary>
    /// The helper's authority broker endpoint "Selnevan.Bridge.Authority.v1". Serve takes ownership
    /// of the source, accepts one connection from the worker service running the expected image and
    /// answers its requests through an AuthorityBroker until the worker disconnects or the guard
    /// fails; the source is disposed on every path.
    /// </summary>
    internal static class WindowsAuthorityServer
    {
        internal const string Name = @"\\.\pipe\Selnevan.Bridge.Authority.v1";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

        internal static void Serve(IBindingLifecycleSource source, Image worker, IOperationGuard guard)
        {
            AuthorityBroker broker = null;
            try
            {
                if (source == null || worker == null || guard == null) throw new IOException("AUTHORITY_SERVER_INPUT");
                broker = new AuthorityBroker(source, guard);
                source = null;
                if (!WindowsAcl.IsWindows) throw new IOException("AUTHORITY_WINDOWS_REQUIRED");
                UpdateStorage.Admit(guard);
                ServeOne(broker, worker, guard);
            }
            finally
            {
                bool sourceClosed = CloseOnly.Try(source as IDisposable), brokerClosed = CloseOnly.Try(broker);
                if (!sourceClosed || !brokerClosed) throw new IOException("AUTHORITY_SERVER_CLOSE");
            }
        }

        private static void ServeOne(AuthorityBroker broker, Image worker, IOperationGuard guard)
        {
            // Protected DACL: SYSTEM full control, the worker service SID read/write, owner rights
            // read-control only. Message type and read mode.
            NamedPipeServerStream server = WindowsStagePipe.Server(Name,
                "D:P(A;;RC;;;S-1-3-4)(A;;GA;;;SY)(A;;0x12019b;;;" + StageIdentity.WorkerSid + ")",
                0x00000004 | 0x00000002, AuthorityWire.Maximum, "AUTHORITY");
            WindowsPeerProcess process = null;
            IImagePin pin = null;
            try
            {
                IAsyncResult waiting = server.BeginWaitForConnection(null, null);
                // The guard is polled every second while no worker has connected.
                while (!waiting.AsyncWaitHandle.WaitOne(1000, false)) if (!guard.Check()) throw new IOException("AUTHORITY_STOP");
                server.EndWaitForConnection(waiting);
                server.ReadMode = PipeTransmissionMode.Message;
                uint pid;
                if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out pid) || pid == 0) throw new IOException("AUTHORITY_CLIENT_PID");
                // The process is held open by handle, so its id cannot be reused while the
                // connection lasts; it must run the worker image from its fixed slot path.
                process = new WindowsPeerProcess(pid, FixedImages.PathFor(PermanentRoot.Resolve(), worker.Slot), "AUTHORITY_CLIENT");
                pin = new WindowsImages().Open(worker);
                if (!StageIdentity.Worker(process.Peer())) throw new IOException("AUTHORITY_CLIENT_IDENTITY");
                while (guard.Check())
                {
                    byte[] request = Read(server, guard);
                    if (request == null) return;
                    // The client is re-proved before every answer: same live process, same pinned image.
                    uint currentPid;
                    if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out currentPid) || currentPid != pid || !process.Running()) throw new IOException("AUTHORITY_CLIENT_CHANGED");
                    pin.Validate();
                    byte[] reply = broker.Handle(request);
                    server.Write(reply, 0, reply.Length);
                    server.Flush();
                }
            }
            finally
            {
                bool a = CloseOnly.Try(pin), b = CloseOnly.Try(process), c = CloseOnly.Try(server);
                if (!a || !b || !c) throw new IOException("AUTHORITY_PIPE_CLOSE");
            }
        }

        /// <summary>
        /// Reads one whole message of at most AuthorityWire.Maximum bytes, polling the guard every
        /// second. A disconnect before any byte returns null.
        /// </summary>
        private static byte[] Read(NamedPipeServerStream pipe, IOperationGuard guard)
        {
            byte[] buffer = new byte[AuthorityWire.Maximum];
            int total = 0;
            do
            {
                if (total == buffer.Length) throw new IOException("AUTHORITY_REQUEST_CAP");
                IAsyncResult reading = pipe.BeginRead(buffer, total, buffer.Length - total, null, null);
                while (!reading.AsyncWaitHandle.WaitOne(1000, false)) if (!guard.Check()) throw new IOException("AUTHORITY_STOP");
                int n = pipe.EndRead(reading);
                if (n == 0) { if (total == 0) return null; throw new IOException("AUTHORITY_REQUEST_SHORT"); }
                total += n;
            } while (!pipe.IsMessageComplete);
            byte[] request = new byte[total];
            Buffer.BlockCopy(buffer, 0, request, 0, total);
            return request;
        }
    }
}
