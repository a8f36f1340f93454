using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;
using Xunit;

namespace Selnevan.Bridge.Tests
{
    /// <summary>
    /// One automatic update attempt through AutomaticUpdate, SlotStager, ActivationJournal and
    /// Transaction over in-memory journal, slot, SCM, feed and worker channels. The release key is
    /// made here and handed in as the ReleaseAuthority; the pinned key is never used.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// One static 2048-bit key serves the whole class, so it is generated once. Release holds
        /// only its public half.
        /// </summary>
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        private static readonly ReleaseAuthority Release = new ReleaseAuthority(Key.ExportParameters(false));
        private static readonly string Binding = new string('b', 64);
        private static readonly byte[] InstalledBytes = Encoding.ASCII.GetBytes("worker build 1");
        private static readonly byte[] PackageBytes = Encoding.ASCII.GetBytes("worker build 2");
        /// <summary>
        /// Installed (1, 1) and Candidate (2, 1) match the manifest's
        /// rollback_version/rollback_security and version/security.
        /// </summary>
        private static readonly Image Installed = new Image(Slot.Installed, Manifest.Digest(InstalledBytes), 1, 1);
        private static readonly Image Candidate = new Image(Slot.A, Manifest.Digest(PackageBytes), 2, 1);

        private static byte[] Wire()
        {
            // Every field is built to agree with FixedAuthority: key, channel, os, arch and
            // binding are the same values, floor and consent are 1, and Now = 1000 falls between
            // issued = 900 and expires = 1900. Size and sha256 describe PackageBytes.
            return Encoding.ASCII.GetBytes("profile=selnevan.bridge.update.local.v1\nkey=" + Release.Id + "\nchannel=pilot\nos=win10\narch=x64\nbinding=" + Binding +
                "\nsequence=1\nissued=900\nexpires=1900\nversion=2\nsecurity=1\nfloor=1\nconsent=1\nsize=" + PackageBytes.Length + "\nsha256=" + Candidate.Hash +
                "\nrollback_version=1\nrollback_security=1\nrollback_sha256=" + Installed.Hash + "\n");
        }

        /// <summary>
        /// Both this and ForeignSignature sign the same SignedBytes derivation, so a refusal rests
        /// only on which key signed.
        /// </summary>
        private static byte[] Sign(byte[] wire) { return Key.SignData(ReleaseAuthority.SignedBytes(wire), "SHA256"); }

        /// <summary>
        /// A fresh key on each call gives a well-formed signature that Release cannot verify.
        /// </summary>
        private static byte[] ForeignSignature(byte[] wire)
        {
            using (var other = new RSACryptoServiceProvider(2048)) return other.SignData(ReleaseAuthority.SignedBytes(wire), "SHA256");
        }

        private sealed class Open : IOperationGuard { public bool Check() { return true; } }

        private sealed class FixedAuthority : IAuthority
        {
            public Authority Read()
            {
                return new Authority { Now = 1000, ValidUntil = 1300, Epoch = 1, Floor = 1, Consent = 1, Binding = Binding,
                    OS = "win10", Arch = "x64", Channel = "pilot", UpdateAllowed = true, Release = Release };
            }
        }

        /// <summary>
        /// A seeded installation: the journal policy comes from a bootstrap lease, a local anchor
        /// and the authority; the journal is created from the installed seed.
        /// </summary>
        private sealed class Rig
        {
            internal readonly MemoryScm Scm = new MemoryScm();
            internal readonly Dictionary<Slot, MemoryFile> Slots = MemorySlotOs.Installed(InstalledBytes);
            internal readonly IAuthority Authority = new FixedAuthority();
            internal readonly IJournalSource Source;
            internal MemoryJournalOs Journal = new MemoryJournalOs();

            internal Rig()
            {
                Scm.Runs(Installed); Scm.Runs(Candidate);
                var anchor = new EvidenceAnchor { Owner = new string('1', 64), Binding = Binding, Config = new string('2', 64), Nonce = new string('3', 64),
                    Policy = Release.Id, Revision = 1, Epoch = 1, Consent = 1, Floor = 1, Sequence = 0, TimeFloor = 1 };
                // The local anchor lives in its own MemoryJournalOs, apart from the activation
                // Journal that the attempts use.
                Source = new BootstrapJournalSource(new MemoryInstallationRoot().Lease(), LocalAnchorJournal.Create(new MemoryJournalOs(), anchor, new Open()),
                    Authority, 0, new Open());
                var seed = UpdateJournalGenesis.InstalledSeed(Source.Read(), Installed);
                // The journal is created and closed here, so every Attempt starts from a reopen,
                // as after a restart.
                ActivationJournal.Create(Journal, new UpdateJournalGenesis.Source(Source, seed), new Open()).Dispose();
            }

            /// <summary>Reopens the journal as a restarted helper would.</summary>
            internal ActivationJournal Reopen() { return ActivationJournal.Open(Journal = new MemoryJournalOs(Journal), Source, new Open()); }

            /// <summary>
            /// State is read through a fresh reopen, so only what reached the journal counts.
            /// </summary>
            internal State Durable() { using (var journal = Reopen()) return journal.Read(); }

            internal AutomaticUpdateState Attempt(byte[] wire, byte[] signature)
            {
                var journal = Reopen();
                var window = new WorkerDrainSafeWindow(new RemoteWorkerDrain(Scm.DrainChannel(), journal.Read().Current, new Open()), 100);
                using (var update = new AutomaticUpdate(Authority, new MemoryFeed(wire, signature, PackageBytes), journal,
                    new SlotStager(Authority, journal, Source, new MemorySlotOs(Slots)), new RestrictedWorker(Scm, MemoryScm.Ownership),
                    new BoundApplicationHealth(Scm.HealthChannel()), window, new Open()))
                {
                    // Status is read after both calls. A refusal during fetch leaves it at Hold,
                    // and TryActivate still runs.
                    update.FetchAndStage();
                    update.TryActivate();
                    return update.Status;
                }
            }
        }

        [Fact]
        public void SignedManifestIsStagedAndActivated()
        {
            var rig = new Rig();
            byte[] wire = Wire();
            Assert.Equal(AutomaticUpdateState.Complete, rig.Attempt(wire, Sign(wire)));
            State state = rig.Durable();
            Assert.Equal(Step.Complete, state.Step);
            Assert.True(state.Current.Same(Candidate) && state.Good.Same(Candidate));
            Assert.Equal(Slot.A, rig.Scm.Pointer);
            Assert.Equal(4u, rig.Scm.State);
        }

        [Fact]
        public void FailingHealthProbeRollsBackToTheInstalledImage()
        {
            var rig = new Rig();
            // Only slot A reports Failed, so the installed image stays a healthy target to roll
            // back to.
            rig.Scm.Reports = image => image.Slot == Slot.A ? Health.Failed : Health.Healthy;
            byte[] wire = Wire();
            Assert.Equal(AutomaticUpdateState.RolledBack, rig.Attempt(wire, Sign(wire)));
            State state = rig.Durable();
            Assert.Equal(Step.RolledBack, state.Step);
            // After rollback the refused candidate is still recorded next to the restored current
            // image.
            Assert.True(state.Current.Same(Installed) && state.Candidate.Same(Candidate));
            Assert.Equal(Slot.Installed, rig.Scm.Pointer);
            Assert.Equal(4u, rig.Scm.State);
        }

        [Fact]
        public void ForeignSignatureIsRefusedBeforeAnythingIsStaged()
        {
            var rig = new Rig();
            byte[] wire = Wire();
            Assert.Equal(AutomaticUpdateState.Hold, rig.Attempt(wire, ForeignSignature(wire)));
            Assert.False(rig.Slots.ContainsKey(Slot.A));
            State state = rig.Durable();
            // Revision 0 means the refused manifest never moved the journal.
            Assert.Equal(0, state.Revision);
            Assert.Equal(Slot.Installed, rig.Scm.Pointer);
        }

        [Fact]
        public void JournalTornByACrashReopensAtThePreviousStateAndTheNextAttemptCompletes()
        {
            var rig = new Rig();
            byte[] wire = Wire();
            // The first intent (StopIntent) is torn part way through its frame.
            rig.Journal.File.TearNextWrite = 100;
            Assert.Equal(AutomaticUpdateState.Hold, rig.Attempt(wire, Sign(wire)));
            Assert.Equal(Slot.Installed, rig.Scm.Pointer);
            State state = rig.Durable();
            // The torn frame is dropped on reopen, leaving Ready at revision 0 and the pointer
            // unchanged.
            Assert.Equal(Step.Ready, state.Step);
            Assert.Equal(0, state.Revision);
            // The same wire and signature then complete, so the torn attempt left nothing that
            // blocks a retry.
            Assert.Equal(AutomaticUpdateState.Complete, rig.Attempt(wire, Sign(wire)));
            Assert.True(rig.Durable().Current.Same(Candidate));
        }

        /// <summary>
        /// The reporting-only staging engine over UpdateStorage: a signed package is staged and
        /// journalled; a foreign signature is refused before the journal moves or a stage exists.
        /// </summary>
        [Fact]
        public void StagingEngineJournalsSignedPackageInUpdateStorageAndRefusesForeignSignature()
        {
            byte[] wire = Wire();
            // Current and good both name the installed image at version 1, security 1.
            var seed = new Updates.Record { Phase = Phase.Idle, Floor = 1, Epoch = 1, CurrentHash = Installed.Hash, CurrentVersion = 1, CurrentSecurity = 1,
                GoodHash = Installed.Hash, GoodVersion = 1, GoodSecurity = 1 };
            var os = new MemoryStorageOs();
            // Each storage starts from its own Copy of the seed, so the refused run begins from
            // the same idle record.
            using (var storage = new UpdateStorage(os, seed.Copy()))
            {
                var engine = new Engine(new FixedAuthority(), storage, storage, new UnavailableActivation());
                Assert.True(engine.Stage(wire, Sign(wire), new System.IO.MemoryStream(PackageBytes)));
                Assert.Equal(Phase.Staged, storage.Read().Phase);
                Assert.Equal(PackageBytes, os.Files[false].Bytes);
            }
            var refused = new MemoryStorageOs();
            using (var storage = new UpdateStorage(refused, seed.Copy()))
            {
                var engine = new Engine(new FixedAuthority(), storage, storage, new UnavailableActivation());
                Assert.False(engine.Stage(wire, ForeignSignature(wire), new System.IO.MemoryStream(PackageBytes)));
                Assert.Equal(Phase.Hold, engine.Status);
                Assert.Equal(0, storage.Read().Revision);
                // No staged package file exists after the refusal.
                Assert.False(refused.Files.ContainsKey(false));
            }
        }
    }
}
