using System.IO;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>The update feed in memory: one manifest, its signature under its digest, one package under its hash.</summary>
    internal sealed class MemoryFeed : IUpdateFeed
    {
        private readonly byte[] wire, signature, package;
        internal MemoryFeed(byte[] wire, byte[] signature, byte[] package) { this.wire = wire; this.signature = signature; this.package = package; }
        /// <summary>
        /// Admit runs first, so a failed guard refuses before any bytes are handed out. Copies keep
        /// callers from changing the feed.
        /// </summary>
        public byte[] Manifest(IOperationGuard guard) { UpdateStorage.Admit(guard); return (byte[])wire.Clone(); }
        public byte[] Signature(string digest, IOperationGuard guard)
        {
            UpdateStorage.Admit(guard);
            // The signature is found only under the digest of the manifest served here.
            if (digest != Updates.Manifest.Digest(wire)) throw new IOException("FEED_NOT_FOUND");
            return (byte[])signature.Clone();
        }
        public Stream Package(string digest, long size, IOperationGuard guard)
        {
            UpdateStorage.Admit(guard);
            if (digest != Updates.Manifest.Digest(package)) throw new IOException("FEED_NOT_FOUND");
            // A read-only stream over the held bytes.
            return new MemoryStream(package, false);
        }
    }
}
