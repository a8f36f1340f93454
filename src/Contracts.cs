/*
 * Declares the internal interfaces that separate the bridge's logic from the operating system, the
 * network and storage. Most data-path members take a Budget and an IControlPermit along with the
 * value, so every implementation receives the caller's permit and limits. Pairing sessions and
 * channels, root leases and service leases are IDisposable, so the code that opens one owns it and
 * must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace Selnevan.Bridge {
  internal interface IAckCheckpoint {
    long Cursor { get; }
    DataEnvelope Pending { get; }
    /// <summary>
    /// Stage and Commit take the same envelope, budget and permit, so a caller can pass the
    /// identical triple to both.
    /// </summary>
    void Stage(DataEnvelope value,Budget budget,IControlPermit permit);
    void Commit(DataEnvelope value,Budget budget,IControlPermit permit); }
  internal interface IAdmittedInstallerPairing {
    bool Current();
    IInstallerPairingSession OpenHelperSession(CancellationToken cancel); }
  internal interface IControlPermit { bool Valid(); }
  internal interface IDataIngest { IngestReceipt Send(DataEnvelope value,Budget budget,IControlPermit permit); }
  internal interface IDataProtector {
    byte[] Protect(byte[] bytes);
    byte[] Unprotect(byte[] bytes); }
  internal interface IDualEvidence { bool Dual { get; } }
  internal interface IInstallationBootstrapRoot {
    InstallationBootstrap ReadBootstrap();
    string SignatureCustodyProof();
    byte[] ReadPackageSet(); }
  internal interface IInstallerPairingChannel : IDisposable { byte[] Exchange(byte[] frame); }
  internal interface IInstallerPairingPlatform { IInstallerPairingSession OpenOrResume(CancellationToken cancel); }
  /// <summary>
  /// Each session call takes the current time as a long supplied by the caller, and the mutating
  /// calls also take a cancellation token.
  /// </summary>
  internal interface IInstallerPairingSession : IDisposable {
    InstallerPairingView Read(long now);
    void Advance(long now,CancellationToken cancel);
    void Cancel(long now,CancellationToken cancel);
    void Commit(InstallerPairingView exactConfirmedScope,long now,CancellationToken cancel); }
  internal interface ILocalPairingForgetOs {
    bool Exists(string residue);
    void Delete(string residue); }
  internal interface IOutbox {
    long Cursor { get; }
    void Commit(Batch batch); }
  internal interface IReadOnlyPosAdapter { DataEnvelope ReadAfter(long cursor,Budget budget,IControlPermit permit); }
  internal interface IReader { Batch Read(long cursor,Budget budget); }
  internal interface IReceiptVerifier { bool Verify(IngestReceipt receipt,DataEnvelope value,IControlPermit permit); }
  internal interface IResettableInstallerPairingSession { InstallerPairingView Reset(long now,CancellationToken cancel); }
  /// <summary>
  /// Path and Transaction identify a lease obtained from IRootStore.Acquire or Open; the write,
  /// seal, validate and state calls act on that lease.
  /// </summary>
  internal interface IRootLease : IDisposable {
    string Path { get; }
    string Transaction { get; }
    void WriteNew(string name,byte[] bytes);
    void Seal();
    void Validate();
    void State(string state);
    string ReadState();
    void RemovePayloads(); }
  internal interface IRootRelease { bool ReleaseRoot(); }
  internal interface IRootResidueStore { string ClearOwnResidue(string path,ICollection<string> payloadHashes); }
  internal interface IRootStore {
    IRootLease Acquire(string path);
    IRootLease Open(string path); }
  internal interface IServiceConfigurationOs {
    void ValidateOwned();
    void SetAcl();
    void Tag();
    void SetDword(uint level,int value);
    /// <summary>
    /// Reports success as a bool and returns the needed size and an error code as out values
    /// instead of throwing.
    /// </summary>
    bool QueryDword(uint level,byte[] buffer,uint size,out uint needed,out int error); }
  internal interface IServiceLease : IDisposable {
    void Configure();
    void Start();
    bool Running();
    void StopDelete(); }
  internal interface IServiceOneShot {
    void StopOnly();
    int RunOnce(string argument); }
  internal interface IServiceOps {
    bool Exists();
    /// <summary>
    /// Create and OpenOwned both take the executable path and a transaction string and return a
    /// disposable lease.
    /// </summary>
    IServiceLease Create(string executable,string transaction);
    IServiceLease OpenOwned(string executable,string transaction); }
  internal interface ISourceDataSigner {
    string KeyId { get; }
    byte[] SignSourceData(SourceDataPurpose purpose,IControlPermit permit); }
  internal interface ITerminalDataCheckpoint {
    bool IsTerminal { get; }
    string TerminalReason { get; }
    void HoldTerminal(string reason,Budget budget,IControlPermit permit); }
  internal interface ITrust { void Verify(string @file); }
}
