using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// The pairing pipe in memory: each request frame goes to one InstallerPairingServerSession
    /// and its reply comes back. Like the helper's pipe server, a frame the session refuses ends
    /// the stream without an answer, except that a Probe still gets its bounded failure reply.
    /// Sent keeps every request frame; Rewrite, when set, changes replies on the way back.
    /// </summary>
    internal sealed class MemoryPairingChannel : IInstallerPairingChannel
    {
        private readonly InstallerPairingServerSession server;
        internal readonly List<byte[]> Sent = new List<byte[]>();
        internal Func<byte[], byte[]> Rewrite;
        internal bool Disposed;

        internal MemoryPairingChannel(InstallerPairingServerSession server) { this.server = server; }

        public byte[] Exchange(byte[] frame)
        {
            if (Disposed) throw new ObjectDisposedException("MemoryPairingChannel");
            Sent.Add((byte[])frame.Clone());
            byte[] reply;
            try { reply = server.Handle(frame); }
            catch (Exception e)
            {
                reply = InstallerPairingServerSession.FailureReply(frame, e);
                if (reply == null) throw new PairingClientFailure("exchange-read", "SERVER_CLOSED_NO_REPLY", 0);
            }
            return Rewrite != null ? Rewrite(reply) : reply;
        }

        public void Dispose()
        {
            Disposed = true;
            server.Dispose();
        }
    }

    /// <summary>
    /// A helper pairing host that checks the carrier against the authority it is given, as the
    /// production host does first, and hosts a MemoryPairingSession.
    /// </summary>
    internal sealed class MemoryPairingHost : IInstallerPairingHost, IInstallerPairingProbeHost
    {
        private readonly LocalInitializeAuthority authority;
        internal long Clock = 1800000000L;
        internal MemoryPairingSession Hosted;
        internal int Probes;

        internal MemoryPairingHost(LocalInitializeAuthority authority) { this.authority = authority; }

        public long Now() { return Clock; }

        public IInstallerPairingSession Open(byte[] carrier, IOperationGuard peer, CancellationToken cancel)
        {
            LocalInitializeCarrier.Verify(carrier, authority);
            Hosted = new MemoryPairingSession();
            return Hosted;
        }

        public void Probe(byte[] carrier, IOperationGuard peer, CancellationToken cancel)
        {
            LocalInitializeCarrier.Verify(carrier, authority);
            Probes++;
        }
    }

    /// <summary>
    /// A hosted pairing flow: Advance moves Ready to Pending (matching code 123456) and Pending to
    /// Bound (scope biz-1/br-1/term-1, consent 1, with display names); Commit of exactly that
    /// scope completes it.
    /// </summary>
    internal sealed class MemoryPairingSession : IInstallerPairingSession
    {
        internal InstallerPairingPhase Phase = InstallerPairingPhase.Ready;
        internal InstallerPairingView Committed;
        internal bool Disposed;

        public InstallerPairingView Read(long now)
        {
            if (Phase == InstallerPairingPhase.Pending)
                return new InstallerPairingView(Phase, "WAITING_OWNER", "https://control.test.example/kasa/bagla?kod=123456",
                    "123456", null, null, null, now + 600, now, 0);
            if (Phase == InstallerPairingPhase.Bound || Phase == InstallerPairingPhase.Completed)
                return new InstallerPairingView(Phase, Phase == InstallerPairingPhase.Bound ? "SERVER_BINDING_OBSERVED" : "HELPER_COMMITTED",
                    null, null, "biz-1", "br-1", "term-1", 0, 0, 1, "Kafe \t Selnevan", "Merkez", "Kasa 1");
            return InstallerPairingView.Status(Phase, Phase.ToString().ToUpperInvariant());
        }

        public void Advance(long now, CancellationToken cancel)
        {
            if (Phase == InstallerPairingPhase.Ready) Phase = InstallerPairingPhase.Pending;
            else if (Phase == InstallerPairingPhase.Pending) Phase = InstallerPairingPhase.Bound;
        }

        public void Cancel(long now, CancellationToken cancel) { Phase = InstallerPairingPhase.Cancelled; }

        public void Commit(InstallerPairingView scope, long now, CancellationToken cancel)
        {
            if (Phase != InstallerPairingPhase.Bound || scope.Phase != InstallerPairingPhase.Bound || scope.Business != "biz-1"
                || scope.Branch != "br-1" || scope.Terminal != "term-1" || scope.Consent != 1)
                throw new IOException("PAIRING_CONFIRMATION_REQUIRED");
            Committed = scope;
            Phase = InstallerPairingPhase.Completed;
        }

        public void Dispose() { Disposed = true; }
    }
}
