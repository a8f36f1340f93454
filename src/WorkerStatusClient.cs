using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace Selnevan.Bridge
{
    /// <summary>
    /// The window's side of the worker's status pipe. It runs on a pool thread outside any try, so
    /// every failure gives null and a code instead of an exception. The codes are short because
    /// the window's footer shows them after its own text: WINDOWS_ONLY, NOT_RUNNING, NO_REPLY,
    /// BAD_REPLY, QUERY_FAILED.
    /// </summary>
    internal static class WorkerStatusClient
    {
        private const int ConnectMs = 1000;
        private const int ReplyMs = 3000;

        internal static WorkerStatusView Query(out string code)
        {
            code = string.Empty;
            try
            {
                if (!WindowsAcl.IsWindows) { code = "WINDOWS_ONLY"; return null; }
                // The explicit rights 0x12019B are those the server's rule grants; InOut would also ask
                // FILE_APPEND_DATA (create pipe instance), which it refuses.
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "Selnevan.Bridge.Status.v1",
                    (PipeAccessRights)0x12019B, PipeOptions.Asynchronous, TokenImpersonationLevel.None, HandleInheritability.None))
                {
                    try { pipe.Connect(ConnectMs); }
                    catch (TimeoutException) { code = "NOT_RUNNING"; return null; }
                    catch (IOException) { code = "NOT_RUNNING"; return null; }
                    // The server is a message pipe; one request gets one reply message.
                    pipe.ReadMode = PipeTransmissionMode.Message;
                    byte[] request = WorkerStatusView.Request;
                    pipe.Write(request, 0, request.Length);
                    pipe.Flush();
                    // One byte more than a reply may hold, so an oversized reply is seen as such.
                    byte[] reply = new byte[WorkerStatusView.MaxBytes + 1];
                    // The deadline closes the pipe under a read that gets no reply (a token would
                    // only be checked before the read starts).
                    using (PipeDeadline deadline = new PipeDeadline(pipe, ReplyMs))
                    {
                        int count;
                        try { count = pipe.ReadAsync(reply, 0, reply.Length, CancellationToken.None).GetAwaiter().GetResult(); }
                        catch (Exception) { code = deadline.Expired ? "NO_REPLY" : "QUERY_FAILED"; return null; }
                        if (count < 1) { code = "NO_REPLY"; return null; }
                        if (count > WorkerStatusView.MaxBytes || !pipe.IsMessageComplete) { code = "BAD_REPLY"; return null; }
                        try { return WorkerStatusView.Decode(reply, count); }
                        catch (InvalidDataException) { code = "BAD_REPLY"; return null; }
                    }
                }
            }
            catch (Exception error)
            {
                code = "QUERY_FAILED";
                return null;
            }
        }
    }
}
