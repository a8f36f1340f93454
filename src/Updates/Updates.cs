/*
 * Declares the update contracts: phase and status enums, authority and feed sources, a revisioned
 * journal, storage and staging, guards, and an activation surface that activates, probes and rolls
 * back a package by hash and version. Calls that change state take an IOperationGuard whose Check
 * returns a bool instead of throwing.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
namespace Selnevan.Bridge.Updates{
internal enum Phase{Idle,Reserved,Staged,ActivationIntent,HealthPending,Complete,RollbackIntent,RolledBack,Hold}
internal enum AdmissionStatus{Unconfigured,Unknown,Refused,Ready,Staged,Hold,Closed}
/// <summary>
/// Backed by byte with Refused as zero, so a zero byte or default value reads as Refused.
/// </summary>
internal enum StageReply:byte{Refused=0,Staged=1,Unconfigured=2}
/// <summary>Update authority source.</summary>
internal interface IAuthority{Authority Read();}
/// <summary>Update feed.</summary>
internal interface IUpdateFeed{
byte[] Manifest(IOperationGuard guard);
byte[] Signature(string digest,IOperationGuard guard);
Stream Package(string digest,long size,IOperationGuard guard);}
/// <summary>
/// Commit takes the revision the caller expects and returns a bool the caller must check.
/// </summary>
internal interface IJournal{Record Read();bool Commit(long expectedRevision,Record next,IOperationGuard guard);}
internal interface IUpdateStorageFactory{IStorageOs Create();}
internal interface IStorageContentVersion {string ContentVersion{get;}}
internal interface IStorageOs:IDisposable{
void Acquire(IOperationGuard guard);string Identity{get;}void Validate();long FreeBytes{get;}
IStorageFile Create(bool journal,IOperationGuard guard);
byte[] Protect(byte[] bytes);byte[] Unprotect(byte[] bytes);}
internal interface IOperationGuard{bool Check();}
/// <summary>
/// ReadExact takes an offset and count, and WriteAll takes a whole array.
/// </summary>
internal interface IStageConnection:IDisposable{StagePeer Peer();void ReadExact(byte[] b,int at,int count);void WriteAll(byte[] b);bool Live{get;}}
internal interface IStaging{IStage Create(long cap,IOperationGuard guard);}
internal interface IStage:IDisposable{Stream Bytes{get;}void FlushDurable(IOperationGuard guard);}
internal interface IReadOnlyAppEvidence:IDisposable{string Identity{get;}long Length{get;}void Validate();int Read(long at,byte[] bytes,int count);}
internal interface ILocalEvidenceSource{EvidenceLease Acquire();}
/// <summary>
/// Read and Write take an absolute file position plus an array offset and count, and return an int
/// count.
/// </summary>
internal interface IStorageFile:IDisposable
{ string Identity{get;}long Length{get;}void Validate();int Read(long at,byte[] b,int offset,int count);int Write(long at,byte[] b,int offset,int count,IOperationGuard guard);void Flush(IOperationGuard guard); }
internal enum Health{Healthy,Failed,Unknown}
/// <summary>
/// Effect, like Health, has an Unknown member as well as the two definite outcomes.
/// </summary>
internal enum Effect{Refused,Applied,Unknown}
/// <summary>
/// Probe's deadline is in seconds, while the drain and health exchanges use milliseconds.
/// </summary>
internal interface IActivation
{ Effect Activate(IStage package,string sha256,long version,IOperationGuard guard);Health Probe(string sha256,long version,int deadlineSeconds,IOperationGuard guard);Effect Rollback(string knownGoodHash,long version,IOperationGuard guard); }
/// <summary>
/// Seal takes the final length and hash after Write calls.
/// </summary>
internal interface IGuardedStage {void Write(byte[] b,int offset,int count,IOperationGuard guard);void Seal(long length,string hash,IOperationGuard guard);}
}
