/*
 * Keeps the current evidence anchor in one protected 4096-byte frame file, paired with the local
 * anchor journal. The frame holds a 4-byte length, OS-protected bytes and zero padding; the
 * protected plaintext binds the anchor to the root and file identities, the installation and a
 * pending flag. Updates are two-phase: Begin writes the next anchor marked pending, Complete
 * rewrites it cleared, and Ready yields an anchor only when nothing is pending. A failure in any
 * public operation latches held. PublishedAnchor creates or opens journal and publication together
 * and owns both.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge
{
    // Shared protected head carries an internal write-intent bit.
    internal sealed class ProtectedHeadPublication : IAnchorPublication, IDisposable
    {
        private const int Frame = 4096;
        private readonly IJournalOs os;
        private readonly InstallationBootstrapLease installation;
        private readonly IOperationGuard live;
        private IStorageFile file;
        /// <summary>
        /// rootId and fileId are captured at open and must stay unchanged; retained and
        /// verifiedVersion remember the last fully verified frame so Load can skip re-reading it.
        /// </summary>
        private string rootId, fileId, installationId, verifiedVersion;
        private byte[] retained;
        private EvidenceAnchor head;
        private bool pending, held, closed;

        /// <summary>
        /// Creating needs a valid seed at revision 1 and an empty file, and writes the seed with
        /// the pending flag set, so it stays pending until Complete. Opening refuses a frame left
        /// pending. Any failure latches held and disposes, closing the handles passed in.
        /// </summary>
        private ProtectedHeadPublication(IJournalOs os, InstallationBootstrapLease installation,
            EvidenceAnchor seed, IOperationGuard live, bool create)
        {
            this.os = os; this.installation = installation; this.live = live;
            try
            {
                if (os == null || installation == null || live == null) throw new IOException("PUBLICATION_INPUT");
                installationId = installation.Facts.Installation;
                if (create && (seed == null || !seed.Valid() || seed.Revision != 1)) throw new IOException("PUBLICATION_SEED");
                UpdateStorage.Admit(live);
                os.Acquire(create, live); rootId = os.Identity;
                file = os.Open(create, live); fileId = file.Identity;
                // retained starts as an empty array, which Write reads as nothing yet to compare
                // against.
                if (create) { if (file.Length != 0) throw new IOException("PUBLICATION_NOT_FRESH"); retained = new byte[0]; Write(seed, true, live); }
                else { Load(); if (pending) throw new IOException("PUBLICATION_UNFINISHED"); }
            }
            catch { held = true; Dispose(); throw; }
        }

        internal bool UsesInstallation(InstallationBootstrapLease value) { return ReferenceEquals(installation, value); }
        internal static ProtectedHeadPublication Fresh(IJournalOs os, InstallationBootstrapLease installation,
            EvidenceAnchor seed, IOperationGuard live) { return new ProtectedHeadPublication(os, installation, seed, live, true); }
        internal static ProtectedHeadPublication Open(IJournalOs os, InstallationBootstrapLease installation,
            IOperationGuard live) { return new ProtectedHeadPublication(os, installation, null, live, false); }

        /// <summary>
        /// Besides the flags and liveness, the installation id and the root and file identities
        /// must still match what was captured at open.
        /// </summary>
        private void Check()
        {
            if (closed || held) throw new IOException("PUBLICATION_HOLD");
            UpdateStorage.Admit(live);
            if (installation.Facts.Installation != installationId) throw new IOException("PUBLICATION_INSTALL");
            os.Validate(); file.Validate();
            if (os.Identity != rootId || file.Identity != fileId) throw new IOException("PUBLICATION_CUSTODY");
            UpdateStorage.Admit(live);
        }

        private byte[] ReadBytes()
        {
            Check();
            // Any length other than exactly one frame is rejected; the loop then reads until full,
            // treating zero or excess bytes as a short read.
            if (file.Length != Frame) throw new IOException("PUBLICATION_SIZE");
            byte[] bytes = new byte[Frame];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int read = file.Read(offset, bytes, offset, bytes.Length - offset);
                if (read < 1 || read > bytes.Length - offset) throw new IOException("PUBLICATION_SHORT");
                offset += read;
            }
            Check();
            return bytes;
        }

        private static bool Equal(byte[] left, byte[] right) { return AuthorityProtocol.Equal(left, right); }

        /// <summary>
        /// Plaintext order: version tag, three scope strings, intent bit, then the anchor, strings
        /// length-prefixed by BinaryWriter. Decode reads the same order, so the two must change
        /// together.
        /// </summary>
        private byte[] Encode(EvidenceAnchor anchor, bool intent)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write("Selnevan.CurrentHead.1"); writer.Write(rootId); writer.Write(fileId); writer.Write(installationId);
                writer.Write(intent); anchor.Encode(writer); writer.Flush(); return stream.ToArray();
            }
        }

        private void Decode(byte[] frame)
        {
            // The length prefix uses BitConverter's byte order and must lie in 1 to 4092 to fit
            // after itself; every byte past the sealed data must be zero.
            int length = BitConverter.ToInt32(frame, 0);
            if (length < 1 || length > Frame - 4) throw new IOException("PUBLICATION_FRAME");
            for (int i = length + 4; i < Frame; i++) if (frame[i] != 0) throw new IOException("PUBLICATION_PADDING");
            byte[] sealedBytes = new byte[length];
            Buffer.BlockCopy(frame, 4, sealedBytes, 0, length);
            byte[] value = os.Unprotect(sealedBytes);
            if (value == null || value.Length > 2048) throw new IOException("PUBLICATION_PLAIN");
            using (MemoryStream stream = new MemoryStream(value, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // A frame copied from another root, file or installation fails here, since those
                // identities sit inside the protected plaintext.
                if (reader.ReadString() != "Selnevan.CurrentHead.1" || reader.ReadString() != rootId ||
                    reader.ReadString() != fileId || reader.ReadString() != installationId) throw new IOException("PUBLICATION_SCOPE");
                byte flags = reader.ReadByte();
                if (flags > 1) throw new IOException("PUBLICATION_FLAG");
                EvidenceAnchor anchor = new EvidenceAnchor();
                anchor.Owner = reader.ReadString(); anchor.Binding = reader.ReadString(); anchor.Config = reader.ReadString();
                anchor.Nonce = reader.ReadString(); anchor.Policy = reader.ReadString();
                anchor.Revision = reader.ReadInt64(); anchor.Epoch = reader.ReadInt64(); anchor.Consent = reader.ReadInt64();
                anchor.Floor = reader.ReadInt64(); anchor.Sequence = reader.ReadInt64(); anchor.TimeFloor = reader.ReadInt64();
                // Trailing bytes after the last field fail, as do flags other than 0 or 1.
                if (!anchor.Valid() || stream.Position != stream.Length) throw new IOException("PUBLICATION_ANCHOR");
                head = anchor; pending = flags == 1;
            }
        }

        private string Version()
        {
            IStorageContentVersion version = file as IStorageContentVersion;
            return version == null ? null : version.ContentVersion;
        }

        /// <summary>
        /// If the file reports a content version equal to the last verified one, only Check runs
        /// and the version is reconfirmed. Otherwise the frame is read, compared with the retained
        /// copy to catch outside changes, decoded, read again to confirm stability, and the version
        /// rechecked before it is recorded.
        /// </summary>
        private void Load()
        {
            string version = Version();
            if (retained != null && version != null && version == verifiedVersion)
            {
                Check();
                if (Version() != version) throw new IOException("PUBLICATION_CONTENT_VERSION_CHANGED");
                return;
            }
            byte[] value = ReadBytes();
            if (retained != null && !Equal(value, retained)) throw new IOException("PUBLICATION_CHANGED");
            Decode(value);
            if (!Equal(value, ReadBytes())) throw new IOException("PUBLICATION_READBACK");
            retained = value;
            if (version != Version()) throw new IOException("PUBLICATION_CONTENT_VERSION_CHANGED");
            verifiedVersion = version;
        }

        /// <summary>
        /// Reloads first except on a fresh file. Needs 257 frames of free space, 1,052,672 bytes.
        /// After write and flush the raw readback must match; retained is then cleared so Load
        /// decodes in full, and the decoded head and flag must equal what was written.
        /// </summary>
        private void Write(EvidenceAnchor value, bool intent, IOperationGuard outer)
        {
            Check(); value = value.Copy(); if (!value.Valid()) throw new IOException("PUBLICATION_INVALID");
            if (retained.Length != 0) Load();
            if (os.FreeBytes < Frame * 257L) throw new IOException("PUBLICATION_SPACE");
            byte[] sealedBytes = os.Protect(Encode(value, intent));
            if (sealedBytes == null || sealedBytes.Length < 1 || sealedBytes.Length > Frame - 4) throw new IOException("PUBLICATION_PROTECT");
            byte[] frame = new byte[Frame];
            Buffer.BlockCopy(BitConverter.GetBytes(sealedBytes.Length), 0, frame, 0, 4);
            Buffer.BlockCopy(sealedBytes, 0, frame, 4, sealedBytes.Length);
            // The write and flush also stop if this publication fails Check or the outer guard is
            // null or false.
            Guard written = new Guard(this, outer); UpdateStorage.Admit(written);
            if (file.Write(0L, frame, 0, frame.Length, written) != Frame) throw new IOException("PUBLICATION_WRITE");
            file.Flush(written); UpdateStorage.Admit(written);
            byte[] readback = ReadBytes(); if (!Equal(frame, readback)) throw new IOException("PUBLICATION_ACK");
            retained = null; Load();
            if (!head.Same(value) || pending != intent) throw new IOException("PUBLICATION_AUTHENTICATED_ACK");
            UpdateStorage.Admit(written);
        }

        /// <summary>
        /// Ready and Pending report failure by returning null or false after latching held, rather
        /// than throwing.
        /// </summary>
        public EvidenceAnchor Ready() { lock (this) { try { Load(); return pending ? null : head.Copy(); } catch { held = true; return null; } } }
        public bool Pending(EvidenceAnchor next) { lock (this) { try { Load(); return pending && head.Same(next); } catch { held = true; return false; } } }
        public void Begin(EvidenceAnchor previous, EvidenceAnchor next, IOperationGuard guard)
        {
            // Requires no pending write and a head equal to previous; Transition runs before
            // Write, so if it throws nothing is written.
            lock (this) { try { Load(); if (pending || !head.Same(previous)) throw new IOException("PUBLICATION_CAS"); LocalAnchorJournal.Transition(previous, next); Write(next, true, guard); } catch { held = true; throw; } }
        }
        public void Complete(EvidenceAnchor next, IOperationGuard guard)
        {
            lock (this) { try { Load(); if (!pending || !head.Same(next)) throw new IOException("PUBLICATION_COMPLETE_SCOPE"); Write(next, false, guard); } catch { held = true; throw; } }
        }

        public void Dispose()
        {
            lock (this)
            {
                // held is set with closed so any Guard still in use fails; both closes are
                // attempted before one IOException reports a failure.
                if (closed) return; closed = held = true;
                bool closedFile = CloseOnly.Try(file); bool closedOs = CloseOnly.Try(os); file = null;
                if (!closedFile || !closedOs) throw new IOException("PUBLICATION_CLOSE");
            }
        }

        private sealed class Guard : IOperationGuard
        {
            private readonly ProtectedHeadPublication owner;
            private readonly IOperationGuard outer;
            internal Guard(ProtectedHeadPublication owner, IOperationGuard outer) { this.owner = owner; this.outer = outer; }
            public bool Check() { try { owner.Check(); return outer != null && outer.Check(); } catch { return false; } }
        }
    }

    /// <summary>
    /// Owns a journal and publication bound to the same installation; Dispose closes the journal
    /// first, then the publication.
    /// </summary>
    internal sealed class PublishedAnchor : IDisposable
    {
        internal readonly LocalAnchorJournal Journal;
        private readonly ProtectedHeadPublication publication;
        private bool closed;
        private PublishedAnchor(LocalAnchorJournal journal, ProtectedHeadPublication publication)
        { Journal = journal; this.publication = publication; }
        internal bool UsesInstallation(InstallationBootstrapLease value) { return publication.UsesInstallation(value); }
        internal static PublishedAnchor Fresh(IJournalOs anchorOs, IJournalOs publicationOs, InstallationBootstrapLease installation,
            EvidenceAnchor admittedSeed, IOperationGuard live)
        {
            ProtectedHeadPublication publication = null; LocalAnchorJournal journal = null;
            try
            {
                if (admittedSeed == null) throw new IOException("BOOTSTRAP_SEED_REQUIRED");
                admittedSeed = admittedSeed.Copy();
                // Nulling the parameter hands the handle to the publication, which disposes it on
                // its own failure, so the finally block never closes it twice.
                IJournalOs ownedPublication = publicationOs; publicationOs = null;
                publication = ProtectedHeadPublication.Fresh(ownedPublication, installation, admittedSeed, live);
                IJournalOs ownedAnchor = anchorOs; anchorOs = null;
                // The publication is written pending before the journal exists and cleared only
                // after the journal reads back the seed, so an interrupted bootstrap leaves a
                // pending publication that Open refuses.
                journal = LocalAnchorJournal.Create(ownedAnchor, admittedSeed, live);
                EvidenceAnchor ready = journal.Read(); if (ready == null || !ready.Same(admittedSeed)) throw new IOException("BOOTSTRAP_ANCHOR_ACK");
                publication.Complete(ready, live); journal.AttachPublication(publication);
                PublishedAnchor result = new PublishedAnchor(journal, publication);
                journal = null; publication = null; return result;
            }
            finally
            {
                // Whatever was not handed to the result is closed here; a failed close throws,
                // replacing any exception in flight.
                bool closedJournal = CloseOnly.Try(journal), closedPublication = CloseOnly.Try(publication);
                bool closedAnchorOs = CloseOnly.Try(anchorOs), closedPublicationOs = CloseOnly.Try(publicationOs);
                if (!closedJournal || !closedPublication || !closedAnchorOs || !closedPublicationOs) throw new IOException("BOOTSTRAP_CLOSE");
            }
        }
        internal static PublishedAnchor Open(IJournalOs anchorOs, IJournalOs publicationOs, InstallationBootstrapLease installation, IOperationGuard live)
        {
            ProtectedHeadPublication publication = null; LocalAnchorJournal journal = null;
            try
            {
                IJournalOs ownedPublication = publicationOs; publicationOs = null;
                publication = ProtectedHeadPublication.Open(ownedPublication, installation, live);
                // The journal is opened against the publication's anchor, and only once no write
                // is pending.
                EvidenceAnchor current = publication.Ready(); if (current == null) throw new IOException("BOOTSTRAP_PENDING");
                IJournalOs ownedAnchor = anchorOs; anchorOs = null;
                journal = LocalAnchorJournal.Open(ownedAnchor, current, live); journal.AttachPublication(publication);
                PublishedAnchor result = new PublishedAnchor(journal, publication);
                journal = null; publication = null; return result;
            }
            finally
            {
                bool closedJournal = CloseOnly.Try(journal), closedPublication = CloseOnly.Try(publication);
                bool closedAnchorOs = CloseOnly.Try(anchorOs), closedPublicationOs = CloseOnly.Try(publicationOs);
                if (!closedJournal || !closedPublication || !closedAnchorOs || !closedPublicationOs) throw new IOException("BOOTSTRAP_CLOSE");
            }
        }
        public void Dispose()
        {
            // Unlocked; closed only stops a second call. The journal's failure is read from
            // CloseFailed after its Dispose.
            if (closed) return;
            closed = true;
            Journal.Dispose(); bool closedPublication = CloseOnly.Try(publication);
            if (Journal.CloseFailed || !closedPublication) throw new IOException("BOOTSTRAP_CLOSE");
        }
    }
}
