using System;
using System.Collections.Generic;
using System.Threading;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
    internal enum AuthorityVerb : byte {
        Enroll = 1,
        Observe = 2,
        Release = 3,
        Replace = 4,
        Startup = 5,
    }

    /// <summary>
    /// Unknown is kept apart from Absent; the service never treats an unknown binding as a reason
    /// to pair again.
    /// </summary>
    internal enum BindingPresence {
        Absent = 0,
        Present = 1,
        Unknown = 2,
    }

    internal enum DataRootKind {
        Ancestor = 0,
        Root = 1,
        Context = 2,
        Data = 3,
    }

    /// <summary>
    /// Genesis steps are ordered, and a higher value means genesis has progressed further.
    /// </summary>
    internal enum GenesisStep {
        Start = 0,
        CarrierAdmitted = 1,
        KeyClaimed = 2,
        KeyCommitted = 3,
        EnrollmentIntent = 4,
        EnrollmentProvisioned = 5,
        Complete = 6,
    }

    internal delegate void HelperStop();

    internal interface IAckCheckpoint {
        long Cursor { get; }
        DataEnvelope Pending { get; }
        void Stage(DataEnvelope value, Budget budget, IControlPermit permit);
        void Commit(DataEnvelope value, Budget budget, IControlPermit permit);
    }

    internal interface IAdmittedInstallerPairing {
        bool Current();
        IInstallerPairingSession OpenHelperSession(CancellationToken cancel);
    }

    internal interface IAppEvidenceSource {
        IReadOnlyAppEvidence Open(Image image);
    }

    internal interface IApprovedPairingLink {
        string Origin { get; }
        string Resolve(string matchingCode);
    }

    internal interface IAuthorityBrokerChannel : IDisposable {
        bool Current(IOperationGuard guard);
        byte[] Exchange(byte[] request, IOperationGuard guard);
    }

    internal interface IBindingLifecycleSource {
        EvidenceLease Enroll();
        BindingReplacement Replace(EvidenceAnchor previous, IControlPermit cancellation);
    }

    internal interface IBindingSource {
        VerifiedBinding Acquire();
    }

    internal interface IBoundControlPlatform {
        BindingPresence InitialBinding(out string detail);
        IBoundEnrollment Open(out string code);
        long UtcSeconds { get; }
    }

    internal interface IBoundEnrollment {
        EnrollmentPhase Phase { get; }
        EnrollmentPhase Reconcile(long now, CancellationToken cancel);
        EnrollmentPhase Heartbeat(long now, CancellationToken cancel, D1RequestReported reported);
        long HeartbeatSequence { get; }
        int HeartbeatIntervalSeconds { get; }
        string LastOutcome { get; }
        void RequestStop();
        void Close();
    }

    internal interface IControlBindingAuthority {
        ControlBindingGrant Read();
    }

    internal interface IControlPermit {
        bool Valid();
    }

    internal interface IDataCheckpointFactory {
        DurableDataCheckpoint Open(SourceGrant grant, IControlPermit permit);
    }

    internal interface IDataIngest {
        IngestReceipt Send(DataEnvelope value, Budget budget, IControlPermit permit);
    }

    internal interface IDataProtector {
        byte[] Protect(byte[] bytes);
        byte[] Unprotect(byte[] bytes);
    }

    internal interface IDataRootOs {
        void RequireWorker();
        string ProgramData();
        uint DriveType(string drive);
        DataRootHandle OpenAncestor(string path);
        DataRootHandle Open(DataRootHandle parent, string leaf, bool directory, bool create, uint access, uint share,
                            string descriptor, Budget budget, IControlPermit permit);
        void RequireAbsent(DataRootHandle root, string leaf, Budget budget, IControlPermit permit);
        DataRootFacts Inspect(DataRootHandle handle);
        byte[] Read(DataRootHandle handle, int count, Budget budget, IControlPermit permit);
        void WriteFlush(DataRootHandle handle, byte[] bytes, Budget budget, IControlPermit permit);
        void Replace(DataRootHandle temporary, DataRootHandle root, string leaf, Budget budget, IControlPermit permit);
        void Discard(DataRootHandle temporary);
    }

    internal interface IDataRootSource {
        ValidatedDataRootLease Acquire(SourceGrant grant, IControlPermit permit);
    }

    internal interface IDataSessionFactory {
        DataSession Open(Selnevan.Bridge.Updates.Authority binding, IControlPermit permit);
    }

    internal interface IDualEvidence {
        bool Dual { get; }
    }

    internal interface IHeartbeat {
        bool Send(Selnevan.Bridge.Updates.Authority state, IControlPermit permit);
    }

    internal interface IHeartbeatAuthority {
        bool Current(Selnevan.Bridge.Updates.Authority local);
    }

    internal interface IHeartbeatCadence {
        int NextDelayMilliseconds { get; }
    }

    internal interface IHeartbeatLifetime {
        void RequestStop();
        bool Terminal { get; }
        string State { get; }
    }

    internal interface IHeartbeatReportSource {
        D1RequestReported Read();
    }

    internal interface IHelperServeLoop {
        void ServeOnce(IOperationGuard permit);
    }

    /// <summary>
    /// Query returns a status code and passes the service state back through the out value.
    /// </summary>
    internal interface IHelperServiceState {
        int Query(out int state);
    }

    internal interface IInitialBindingHandoff {
        bool Current();
        bool IsCommitted(string canonicalBinding, int consent);
        void CommitConfirmedBinding(string canonicalBinding, int consent, CancellationToken cancel);
    }

    internal interface IInstallationBootstrapRoot {
        InstallationBootstrap ReadBootstrap();
        string SignatureCustodyProof();
        byte[] ReadPackageSet();
    }

    internal interface IInstallerPairingChannel : IDisposable {
        byte[] Exchange(byte[] frame);
    }

    internal interface IInstallerPairingHost {
        long Now();
        IInstallerPairingSession Open(byte[] carrier, IOperationGuard peer, CancellationToken cancel);
    }

    internal interface IInstallerPairingPlatform {
        IInstallerPairingSession OpenOrResume(CancellationToken cancel);
    }

    internal interface IInstallerPairingProbeHost {
        void Probe(byte[] carrier, IOperationGuard peer, CancellationToken cancel);
    }

    internal interface IInstallerPairingSession : IDisposable {
        InstallerPairingView Read(long now);
        void Advance(long now, CancellationToken cancel);
        void Cancel(long now, CancellationToken cancel);
        void Commit(InstallerPairingView exactConfirmedScope, long now, CancellationToken cancel);
    }

    internal interface ILocalInitializePlatform {
        string Architecture { get; }
        bool GenesisExists();
        IJournalOs GenesisJournal();
        IKeyOs Keys();
        bool EnrollmentStoreExists();
        IProvisionableEnrollmentStore CreateEnrollmentStore();
        IEnrollmentStore OpenEnrollmentStore();
        bool InitialBindingExists();
        IJournalOs InitialBindingJournal();
    }

    internal interface ILocalLeaseIssuer {
        EvidenceLease Issue(LocalAnchorJournal journal, IOperationGuard guard);
    }

    internal interface ILocalPairingForgetOs {
        bool Exists(string residue);
        void Delete(string residue);
    }

    internal interface IMonotonicClock {
        long Milliseconds { get; }
    }

    internal interface IMutablePinRelease {
        void ReleaseMutablePins();
    }

    internal interface IOutbox {
        long Cursor { get; }
        void Commit(Batch batch);
    }

    internal interface IPairingProgress {
        void Stage(string stage);
        void Authority(bool full, long ms);
    }

    internal interface IReadOnlyPosAdapter {
        DataEnvelope ReadAfter(long cursor, Budget budget, IControlPermit permit);
    }

    internal interface IReader {
        Batch Read(long cursor, Budget budget);
    }

    internal interface IReceiptVerifier {
        bool Verify(IngestReceipt receipt, DataEnvelope value, IControlPermit permit);
    }

    /// <summary>
    /// Reset returns the view of the session after it has been reset.
    /// </summary>
    internal interface IResettableInstallerPairingSession {
        InstallerPairingView Reset(long now, CancellationToken cancel);
    }

    internal interface IRootLease : IDisposable {
        string Path { get; }
        string Transaction { get; }
        void WriteNew(string name, byte[] bytes);
        void Seal();
        void Validate();
        void State(string state);
        string ReadState();
        void RemovePayloads();
    }

    internal interface IRootRelease {
        bool ReleaseRoot();
    }

    internal interface IRootResidueStore {
        /// <summary>
        /// Clears only the leftovers that belong to the caller, matched by payload hash, and
        /// returns a detail string.
        /// </summary>
        string ClearOwnResidue(string path, ICollection<string> payloadHashes);
    }

    internal interface IRootStore {
        IRootLease Acquire(string path);
        IRootLease Open(string path);
    }

    internal interface IServiceConfigurationOs {
        void ValidateOwned();
        void SetAcl();
        void Tag();
        void SetDword(uint level, int value);
        bool QueryDword(uint level, byte[] buffer, uint size, out uint needed, out int error);
    }

    internal interface IServiceLease : IDisposable {
        void Configure();
        void Start();
        bool Running();
        void StopDelete();
    }

    internal interface IServiceOneShot {
        void StopOnly();
        int RunOnce(string argument);
    }

    internal interface IServiceOps {
        bool Exists();
        IServiceLease Create(string executable, string transaction);
        IServiceLease OpenOwned(string executable, string transaction);
    }

    internal interface ISourceAuthority {
        SourceGrant Read();
    }

    internal interface ISourceDataSigner {
        string KeyId { get; }
        byte[] SignSourceData(SourceDataPurpose purpose, IControlPermit permit);
    }

    internal interface IStartupContextSource {
        byte[] ReadStartupBytes();
    }

    internal interface IStopNotice {
        WaitHandle StopRequested { get; }
    }

    internal interface ITerminalDataCheckpoint {
        bool IsTerminal { get; }
        string TerminalReason { get; }
        void HoldTerminal(string reason, Budget budget, IControlPermit permit);
    }

    internal interface ITrust {
        void Verify(string @file);
    }

    internal interface IUpdateAttemptProviders {
        IAuthority AcquireAuthority();
        ActivationJournal OpenJournal(IAuthority authority);
        SlotStager OpenStager(IAuthority authority, ActivationJournal journal);
        IWorker OpenWorker();
        IUpdateFeed OpenFeed();
        IUpdateSafeWindow OpenWindow(Image current);
        IApplicationHealth Health { get; }
    }

    internal interface IUpdateImages {
        Image Current { get; }
        Image Good { get; }
    }

    internal interface IValidatedSummaryReader {
        void Validate(SourceGrant grant);
        IList<SourceOrder> ReadAfter(long cursor, int maxRows, int maxBytes, int timeoutMilliseconds,
                                     Budget budget, IControlPermit permit);
    }

    internal interface IWorkerLoop {
        void Run();
        void RequestStop();
        bool TryCompleteDrain();
    }

    internal static class InstalledFiles {
        internal const string PackageSet = "BridgePackageSet.v1";
    }

    internal enum InstallerPairingPhase {
        NotConfigured = 0,
        Ready = 1,
        Pending = 2,
        Approved = 3,
        Bound = 4,
        Committing = 5,
        Completed = 6,
        Expired = 7,
        Cancelled = 8,
        Hold = 9,
    }

    internal static class LocalInitializePins {
        internal const string ReleaseKeyId = "988f73712ab6d94897685ca06193958104e169a51093dfbb898f03c4f471c900";
        internal const string ReleaseModulusBase64 = "1HCuCRlRbCBkAGGRlGrH/2S/9J+duj4+ywyHobVaGsNrjkNmaGFyeirlqQ7SEzkjDFdAISO00FF1G6BGTDaZwxuYKrwtKQcWZsLidm+idUw0cDP8Qy5eAPj9ThdJGjYLKRDnKTyaKL7G3bWewXLbVLwyEJWy2F+yonMrVGlR5wtZeR9kstSDIc+rXFTJWHN6fiogIROaEvNOm8NVY7Tv4WgCHwU9Po/3d+R6Vz7aYuTXkJLgCRFPwi0RNyUwHlyTe4+WPxCxlDgUQLZHVgJCO8fRKzo5f86V2eeM/PhFMXROASIbOCH39NYyPGgBuxOQO30+nUfnrVTD3xme5TPkcw==";
    }

    internal enum PairingKind : byte {
        Request = 0,
        Ok = 1,
        Hold = 2,
        NotConfigured = 3,
    }

    internal enum PairingVerb : byte {
        Hello = 1,
        Read = 2,
        Advance = 3,
        Cancel = 4,
        Commit = 5,
        Probe = 6,
        Reset = 7,
    }

    internal enum ReplacementStatus {
        Replaced = 0,
        Revoked = 1,
        Unknown = 2,
    }

    internal delegate WorkerStatusView WorkerStatusQuery(out string code);
}
