using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Selnevan.Bridge.Updates
{
    /// <summary>
    /// The helper's staging endpoint "SelnevanBridge.Stage.v1" and the token reading behind the
    /// StagePeer identity checks. A peer's User is empty only when its account is the one its
    /// service SID runs as (SYSTEM for the helper, LocalService for the worker); otherwise it
    /// carries the account SID, so StageIdentity refuses it.
    /// </summary>
    internal static class WindowsStagePipe
    {
        internal const string Name = @"\\.\pipe\" + StageIdentity.Endpoint;
        internal const string StopOrDeadline = "STAGE_STOP_OR_DEADLINE";
        // One staging exchange (hello, request of at most 8 MiB, reply) must end within this time.
        internal const int DeadlineMilliseconds = 120000;
        private const string LocalSystem = "S-1-5-18", LocalService = "S-1-5-19";
        private const uint TokenQuery = 0x0008;

        [StructLayout(LayoutKind.Sequential)]
        private struct SA { internal int Size; internal IntPtr Descriptor; internal int Inherit; }
        [StructLayout(LayoutKind.Sequential)]
        private struct SidAttributes { internal IntPtr Sid; internal uint Attributes; }
        [StructLayout(LayoutKind.Sequential)]
        private struct GroupsStart { internal uint Count; internal SidAttributes First; }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafePipeHandle CreateNamedPipe(string name, uint access, uint mode, uint instances,
            uint output, uint input, uint timeout, ref SA security);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeWaitHandle OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(SafeWaitHandle process, uint milliseconds);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int info, IntPtr data, int size, out int needed);

        /// <summary>The identity of this process, read from its own primary token.</summary>
        internal static StagePeer CurrentPeer()
        {
            // Off Windows there is no token; the peer carries no service SID and every check refuses.
            if (!WindowsAcl.IsWindows) return new StagePeer("NOT_WINDOWS", null);
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token))
                throw new IOException("STAGE_TOKEN_OPEN_WIN32_" + Marshal.GetLastWin32Error());
            using (token) return Peer(token);
        }

        /// <summary>The identity of another process, read through a handle the caller holds open.</summary>
        internal static StagePeer PeerOf(SafeWaitHandle process)
        {
            if (!WindowsAcl.IsWindows) return new StagePeer("NOT_WINDOWS", null);
            if (process == null || process.IsInvalid) throw new IOException("STAGE_PEER_PROCESS");
            SafeAccessTokenHandle token;
            if (!OpenProcessToken(process.DangerousGetHandle(), TokenQuery, out token))
                throw new IOException("STAGE_PEER_TOKEN_WIN32_" + Marshal.GetLastWin32Error());
            using (token) return Peer(token);
        }

        private static IntPtr Query(SafeAccessTokenHandle token, int info, out int size)
        {
            int needed;
            // The first call only reports the size; its failure is expected.
            GetTokenInformation(token.DangerousGetHandle(), info, IntPtr.Zero, 0, out needed);
            if (needed < 1 || needed > 65536) throw new IOException("STAGE_TOKEN_SIZE");
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            if (!GetTokenInformation(token.DangerousGetHandle(), info, buffer, needed, out size))
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(buffer);
                throw new IOException("STAGE_TOKEN_QUERY_WIN32_" + error);
            }
            size = needed;
            return buffer;
        }

        private static StagePeer Peer(SafeAccessTokenHandle token)
        {
            int size;
            string user;
            IntPtr buffer = Query(token, 1, out size);
            try { user = new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value; }
            finally { Marshal.FreeHGlobal(buffer); }
            List<string> groups = new List<string>();
            buffer = Query(token, 2, out size);
            try
            {
                int count = Marshal.ReadInt32(buffer);
                int offset = (int)Marshal.OffsetOf(typeof(GroupsStart), "First");
                int entry = Marshal.SizeOf(typeof(SidAttributes));
                if (count < 0 || count >= 1024 || offset + (long)count * entry > size) throw new IOException("STAGE_TOKEN_GROUPS");
                for (int i = 0; i < count; i++)
                {
                    SidAttributes group = (SidAttributes)Marshal.PtrToStructure(
                        new IntPtr(buffer.ToInt64() + offset + i * (long)entry), typeof(SidAttributes));
                    // Only enabled groups that are not deny-only count, and only the two service
                    // SIDs are kept, each with the account its service runs as.
                    if ((group.Attributes & 0x00000004u) == 0 || (group.Attributes & 0x00000010u) != 0) continue;
                    string sid = new SecurityIdentifier(group.Sid).Value;
                    if ((sid == StageIdentity.HelperSid && user == LocalSystem) ||
                        (sid == StageIdentity.WorkerSid && user == LocalService)) groups.Add(sid);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return new StagePeer(groups.Count > 0 ? string.Empty : user, groups.ToArray());
        }

        /// <summary>
        /// Waits for one worker connection on the staging pipe. A stop before a client connects
        /// throws IOException(STAGE_STOP_OR_DEADLINE); the connection then ends on the same stop
        /// or after DeadlineMilliseconds.
        /// </summary>
        internal static IStageConnection Listen(WaitHandle stop)
        {
            if (stop == null) throw new ArgumentNullException();
            if (!WindowsAcl.IsWindows) throw new IOException("STAGE_WINDOWS_REQUIRED");
            if (stop.WaitOne(0, false)) throw new IOException(StopOrDeadline);
            // Byte stream. Protected DACL: SYSTEM full control, the worker service SID read/write,
            // owner rights read-control only.
            NamedPipeServerStream server = Server(Name,
                "D:P(A;;RC;;;S-1-3-4)(A;;GA;;;SY)(A;;0x12019b;;;" + StageIdentity.WorkerSid + ")", 0, 65536, "STAGE");
            try
            {
                IAsyncResult connection = server.BeginWaitForConnection(null, null);
                if (WaitHandle.WaitAny(new WaitHandle[] { connection.AsyncWaitHandle, stop }) != 0) throw new IOException(StopOrDeadline);
                server.EndWaitForConnection(connection);
                uint pid;
                if (!GetNamedPipeClientProcessId(server.SafePipeHandle, out pid) || pid == 0) throw new IOException("STAGE_PEER_PID");
                // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION; the handle keeps the pid from
                // being reused while the connection lives.
                SafeWaitHandle process = OpenProcess(0x00101000u, false, pid);
                if (process == null || process.IsInvalid) throw new IOException("STAGE_PEER_PROCESS_WIN32_" + Marshal.GetLastWin32Error());
                Connection result = new Connection(server, process, pid, stop);
                server = null;
                return result;
            }
            finally
            {
                if (server != null) server.Dispose();
            }
        }

        /// <summary>
        /// One overlapped duplex pipe instance under the given protected DACL, in the given
        /// type and read mode; remote clients are rejected and the first-instance flag keeps the
        /// name owned by this process. The returned stream owns the handle.
        /// </summary>
        internal static NamedPipeServerStream Server(string name, string sddl, uint mode, uint size, string code)
        {
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(sddl);
            byte[] binary = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(binary, 0);
            IntPtr native = Marshal.AllocHGlobal(binary.Length);
            SafePipeHandle raw = null;
            try
            {
                Marshal.Copy(binary, 0, native, binary.Length);
                SA security = new SA();
                security.Size = Marshal.SizeOf(typeof(SA));
                security.Descriptor = native;
                raw = CreateNamedPipe(name, 0x40000000/*overlapped*/ | 0x00080000/*first instance*/ | 0x00000003/*duplex*/,
                    mode | 0x00000008/*reject remote*/, 1, size, size, 0, ref security);
                if (raw == null || raw.IsInvalid) throw new IOException(code + "_PIPE_CREATE_WIN32_" + Marshal.GetLastWin32Error());
                NamedPipeServerStream server = new NamedPipeServerStream(PipeDirection.InOut, true, false, raw);
                raw = null;
                return server;
            }
            finally
            {
                if (raw != null) raw.Dispose();
                Marshal.FreeHGlobal(native);
            }
        }

        private sealed class Connection : IStageConnection
        {
            private NamedPipeServerStream pipe;
            private SafeWaitHandle process;
            private readonly uint pid;
            private readonly WaitHandle stop;
            private readonly PipeDeadline deadline;
            private readonly RegisteredWaitHandle stopWait;

            internal Connection(NamedPipeServerStream pipe, SafeWaitHandle process, uint pid, WaitHandle stop)
            {
                this.pipe = pipe; this.process = process; this.pid = pid; this.stop = stop;
                // Both the deadline and a stop close the pipe, so a blocked read or write fails.
                deadline = new PipeDeadline(pipe, DeadlineMilliseconds);
                stopWait = ThreadPool.RegisterWaitForSingleObject(stop, delegate { Close(); }, null, -1, true);
            }

            private bool Ended { get { return pipe == null || stop.WaitOne(0, false) || deadline.Expired; } }

            public StagePeer Peer()
            {
                try
                {
                    uint current;
                    if (Ended || !GetNamedPipeClientProcessId(pipe.SafePipeHandle, out current) || current != pid ||
                        WaitForSingleObject(process, 0) != 0x102) return new StagePeer("PEER_CHANGED", null);
                    return PeerOf(process);
                }
                catch { return new StagePeer("PEER_CHANGED", null); }
            }

            public bool Live { get { try { return !Ended && pipe.IsConnected && WaitForSingleObject(process, 0) == 0x102; } catch { return false; } } }

            public void ReadExact(byte[] b, int at, int count)
            {
                if (b == null || at < 0 || count < 0 || at + count > b.Length) throw new ArgumentOutOfRangeException();
                try
                {
                    while (count > 0)
                    {
                        if (Ended) throw new IOException(StopOrDeadline);
                        int read = pipe.ReadAsync(b, at, count, CancellationToken.None).GetAwaiter().GetResult();
                        if (read < 1) throw new IOException(Ended ? StopOrDeadline : "STAGE_PIPE_SHORT");
                        at += read; count -= read;
                    }
                }
                catch (Exception) when (Ended) { throw new IOException(StopOrDeadline); }
            }

            public void WriteAll(byte[] b)
            {
                if (b == null) throw new ArgumentNullException();
                try
                {
                    if (Ended) throw new IOException(StopOrDeadline);
                    pipe.WriteAsync(b, 0, b.Length, CancellationToken.None).GetAwaiter().GetResult();
                    pipe.Flush();
                }
                catch (Exception) when (Ended) { throw new IOException(StopOrDeadline); }
            }

            private void Close()
            {
                NamedPipeServerStream p = pipe;
                if (p != null) { try { p.Dispose(); } catch { } }
            }

            public void Dispose()
            {
                stopWait.Unregister(null);
                deadline.Dispose();
                NamedPipeServerStream p = pipe; SafeWaitHandle h = process;
                pipe = null; process = null;
                try
                {
                    // The last reply byte is drained to the client before the pipe is closed.
                    if (p != null) { try { if (p.IsConnected) p.WaitForPipeDrain(); } catch { } p.Dispose(); }
                }
                finally { if (h != null) h.Dispose(); }
            }
        }
    }
}
