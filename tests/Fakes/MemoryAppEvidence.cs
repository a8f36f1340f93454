using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// Application images held in memory behind IAppEvidenceSource: Add stores the bytes and returns
    /// the Image that names them; Open hands out a fresh IReadOnlyAppEvidence over those bytes.
    /// </summary>
    internal sealed class MemoryAppEvidence : IAppEvidenceSource
    {
        /// <summary>
        /// Keyed by content digest: adding the same text twice keeps one entry and yields the same
        /// hash.
        /// </summary>
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        internal Image Add(string text, long version)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Image image = new Image(default(Slot), Manifest.Digest(bytes), version, 1);
            files[image.Hash] = bytes;
            return image;
        }

        /// <summary>
        /// Each call is a new, open view, and disposing one leaves the others readable. An unknown
        /// hash throws KeyNotFoundException.
        /// </summary>
        public IReadOnlyAppEvidence Open(Image image) { return new File(files[image.Hash]); }

        private sealed class File : IReadOnlyAppEvidence
        {
            private readonly byte[] bytes;
            private bool closed;
            internal File(byte[] bytes) { this.bytes = bytes; }
            /// <summary>
            /// Derived from the content digest, so every view of the same bytes has the same
            /// identity.
            /// </summary>
            public string Identity { get { Validate(); return Manifest.Digest(Encoding.UTF8.GetBytes("identity\n" + Manifest.Digest(bytes))); } }
            public long Length { get { Validate(); return bytes.Length; } }
            public void Validate() { if (closed) throw new IOException("APP_EVIDENCE_CLOSED"); }
            public int Read(long at, byte[] buffer, int count)
            {
                Validate();
                // Clamped to what lies past at: with 10 bytes, at 8 and count 4 reads 2.
                int n = (int)Math.Min(count, bytes.Length - at);
                Buffer.BlockCopy(bytes, (int)at, buffer, 0, n);
                return n;
            }
            public void Dispose() { closed = true; }
        }
    }
}
