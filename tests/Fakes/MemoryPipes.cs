using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>One in-memory server-side health/drain connection: a request in, a reply out.</summary>
    internal sealed class MemoryServerConnection : IHealthServerConnection, IDrainServerConnection
    {
        private readonly byte[] request;
        internal byte[] Reply;
        internal readonly ManualResetEventSlim Closed = new ManualResetEventSlim(false);
        internal MemoryServerConnection(byte[] request) { this.request = request; }
        /// <summary>
        /// Closed is checked first, so a closed connection answers false without consulting the
        /// guard.
        /// </summary>
        public bool Current(IOperationGuard guard) { return !Closed.IsSet && guard.Check(); }
        /// <summary>
        /// A copy, so a reader that changes it cannot alter what a later read returns.
        /// </summary>
        public byte[] ReadRequest(IOperationGuard guard) { return (byte[])request.Clone(); }
        public void WriteReply(byte[] bytes, IOperationGuard guard) { Reply = (byte[])bytes.Clone(); }
        public void Dispose() { Closed.Set(); }
    }

    /// <summary>Hands out offered connections; like the pipe servers it waits while the guard passes and gives null once it fails.</summary>
    internal sealed class MemoryServerAcceptor : IHealthServerAcceptor, IDrainServerAcceptor
    {
        /// <summary>
        /// Offers and takes may come from different threads.
        /// </summary>
        private readonly BlockingCollection<MemoryServerConnection> offered = new BlockingCollection<MemoryServerConnection>();
        internal MemoryServerConnection Offer(byte[] request) { var c = new MemoryServerConnection(request); offered.Add(c); return c; }
        private MemoryServerConnection Next(IOperationGuard guard)
        {
            MemoryServerConnection c;
            while (guard.Check()) if (offered.TryTake(out c, 50)) return c;
            return null;
        }
        IHealthServerConnection IHealthServerAcceptor.Accept(IOperationGuard guard) { return Next(guard); }
        IDrainServerConnection IDrainServerAcceptor.Accept(IOperationGuard guard) { return Next(guard); }
    }

    /// <summary>A worker's health reading that stays current until changed.</summary>
    internal sealed class MemoryHealthSource : IWorkerHealthSource, IDisposable
    {
        private readonly Image image; private readonly Health result; private WorkerHealthObservation issued;
        internal bool Disposed;
        internal MemoryHealthSource(Image image, Health result) { this.image = image; this.result = result; }
        /// <summary>
        /// Each Read issues a new observation and makes the one before it stale.
        /// </summary>
        public WorkerHealthObservation Read() { issued = new WorkerHealthObservation(image, result); return issued; }
        /// <summary>
        /// Current only for the last observation Read returned, compared by reference, and only
        /// until Dispose.
        /// </summary>
        public bool Current(WorkerHealthObservation observation) { return !Disposed && ReferenceEquals(issued, observation); }
        public void Dispose() { Disposed = true; }
    }

    internal sealed class MemoryGuard : IOperationGuard
    {
        private readonly Func<bool> check;
        /// <summary>
        /// Every Check calls the given function, so a test can flip the guard at any moment.
        /// </summary>
        internal MemoryGuard(Func<bool> check) { this.check = check; }
        public bool Check() { return check(); }
    }

    /// <summary>
    /// The worker's end of a staging connection, in memory: each write from the server is handed
    /// to Respond, whose bytes become what the server reads next.
    /// </summary>
    internal sealed class MemoryStageConnection : IStageConnection
    {
        private readonly StagePeer peer;
        private readonly Queue<byte> input = new Queue<byte>();
        private readonly Func<byte[], byte[]> respond;
        internal readonly List<byte[]> Written = new List<byte[]>();
        internal bool Disposed;
        internal MemoryStageConnection(StagePeer peer, Func<byte[], byte[]> respond) { this.peer = peer; this.respond = respond; }
        public StagePeer Peer() { return peer; }
        public bool Live { get { return !Disposed; } }
        public void ReadExact(byte[] b, int at, int count)
        {
            // Throws when fewer bytes are queued than asked, before consuming any.
            if (input.Count < count) throw new IOException("STAGE_PIPE_SHORT");
            for (int i = 0; i < count; i++) b[at + i] = input.Dequeue();
        }
        public void WriteAll(byte[] b)
        {
            Written.Add((byte[])b.Clone());
            byte[] answer = respond == null ? null : respond(b);
            // Answers queue behind unread bytes from earlier writes; a null answer adds nothing.
            if (answer != null) foreach (byte x in answer) input.Enqueue(x);
        }
        public void Dispose() { Disposed = true; }
    }

    internal sealed class MemoryServeLoop : IHelperServeLoop
    {
        internal int Served;
        /// <summary>
        /// Interlocked, so a test thread can count passes while the loop runs on another thread.
        /// </summary>
        public void ServeOnce(IOperationGuard permit) { Interlocked.Increment(ref Served); }
    }

    /// <summary>Reports the scripted service states in order, then the last one again.</summary>
    internal sealed class MemoryHelperState : IHelperServiceState
    {
        private readonly int[] states; private readonly int error; private int at;
        internal MemoryHelperState(int error, params int[] states) { this.error = error; this.states = states; }
        /// <summary>
        /// States {1, 4} give 1, 4, 4, …, and every call returns the same error.
        /// </summary>
        public int Query(out int state) { state = states[Math.Min(at++, states.Length - 1)]; return error; }
    }

    internal sealed class MemoryForgetOs : ILocalPairingForgetOs
    {
        internal readonly HashSet<string> Present = new HashSet<string>();
        internal readonly Dictionary<string, Exception> Refuse = new Dictionary<string, Exception>();
        public bool Exists(string residue) { return Present.Contains(residue); }
        public void Delete(string residue)
        {
            Exception e;
            // A refused residue throws its scripted exception and stays present.
            if (Refuse.TryGetValue(residue, out e)) throw e;
            Present.Remove(residue);
        }
    }
}
