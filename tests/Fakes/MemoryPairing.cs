using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.ControlLifecycle;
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
    /// The helper's local-initialize platform in memory: genesis and initial-binding journals,
    /// enrollment store and device key (missing until genesis provisions it). Each journal or
    /// store handed out reopens the files the earlier ones wrote.
    /// </summary>
    internal sealed class MemoryInitializePlatform : ILocalInitializePlatform
    {
        private readonly MemoryKeyOs keys = new MemoryKeyOs(new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }, false);
        private readonly MemoryEnrollmentStore store = new MemoryEnrollmentStore();
        private MemoryJournalOs genesis = new MemoryJournalOs(), binding = new MemoryJournalOs();

        public string Architecture { get { return "x64"; } }
        public bool GenesisExists() { return genesis.File != null; }
        public IJournalOs GenesisJournal() { return genesis = new MemoryJournalOs(genesis); }
        public IKeyOs Keys() { return keys; }
        public bool EnrollmentStoreExists() { return store.Exists; }
        public IProvisionableEnrollmentStore CreateEnrollmentStore() { return new MemoryEnrollmentStore(store); }
        public IEnrollmentStore OpenEnrollmentStore() { return new MemoryEnrollmentStore(store); }
        public bool InitialBindingExists() { return binding.File != null; }
        public IJournalOs InitialBindingJournal() { return binding = new MemoryJournalOs(binding); }
    }
}
