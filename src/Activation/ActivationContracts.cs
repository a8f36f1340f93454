/*
 * Declares the slot and step enums and the interfaces that activation code depends on: service
 * control, journal and slot storage, a transaction store, worker drain and health sources,
 * application health, anchor publication, and pipe-style health and drain channels with client and
 * server sides. Most changing calls take an IOperationGuard, so one guard can be threaded through
 * every step. Stop, Switch and Start calls name the slot the caller expects, not only the target.
 * Adm is an alias for the Updates namespace, so Adm.Health is the Healthy, Failed, Unknown enum.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
using Selnevan.Bridge.Updates;
using Adm=Selnevan.Bridge.Updates;
namespace Selnevan.Bridge.Activation{
/// <summary>
/// Installed is the zero value, so a default or unset Slot reads as Installed rather than A.
/// </summary>
internal enum Slot{Installed=0,A=1,B=2,C=3}
/// <summary>
/// Only Ready has an explicit value, so the rest run 1 to 10: forward intents 1 to 4, rollback
/// intents 5 to 8, then Complete 9 and RolledBack 10. Inserting or reordering a member shifts every
/// later value.
/// </summary>
internal enum Step{Ready=0,StopIntent,SwitchIntent,StartIntent,HealthIntent,RollbackStop,RollbackSwitch,RollbackStart,RollbackHealth,Complete,RolledBack}
/// <summary>
/// Switch takes both the expected and the target slot, while Stop and Start take only the expected
/// one.
/// </summary>
internal interface IScm:IDisposable
{ ServiceFacts Inspect();void Stop(Slot expected,IOperationGuard guard);void Switch(Slot expected,Slot target,IOperationGuard guard);void Start(Slot expected,IOperationGuard guard);void Pause(); }
internal interface IJournalOs:IDisposable
{ void Acquire(bool create,IOperationGuard guard);string Identity{get;}long FreeBytes{get;}void Validate();Adm.IStorageFile Open(bool create,IOperationGuard guard);byte[] Protect(byte[] b);byte[] Unprotect(byte[] b); }
/// <summary>
/// Commit pairs a revision with the next State and returns a bool, so callers must check the
/// result.
/// </summary>
internal interface ITransactionStore
{ State Read();bool Commit(long revision,State next,IOperationGuard guard); }
internal interface IWorkerDrainSource{ Image Image{get;}DrainState Attempt(); }
/// <summary>
/// Current takes an observation returned by Read and tests it again later.
/// </summary>
internal interface IWorkerHealthSource{ WorkerHealthObservation Read();bool Current(WorkerHealthObservation observation); }
internal interface IApplicationHealth
{ Adm.Health Probe(Image expected,IOperationGuard guard); }
/// <summary>
/// Begin names both the previous and next anchor, and Complete only the next.
/// </summary>
internal interface IAnchorPublication
{ EvidenceAnchor Ready();bool Pending(EvidenceAnchor next);void Begin(EvidenceAnchor previous,EvidenceAnchor next,IOperationGuard guard);void Complete(EvidenceAnchor next,IOperationGuard guard); }
internal interface IWorker:IDisposable
{ Slot Pointer();void Stop(Slot expected,IOperationGuard guard);void Switch(Slot before,Slot after,IOperationGuard guard);void Start(Slot expected,IOperationGuard guard); }
internal interface IImagePin:IDisposable
{ Image Image{get;}void Validate(); }
internal interface IImages{ IImagePin Open(Image image); }
/// <summary>
/// Adds a Read variant that also takes a guard.
/// </summary>
internal interface ISlotFile:IStorageFile
{ int ReadGuarded(long at,byte[] b,int offset,int count,IOperationGuard guard); }
/// <summary>
/// The file returned by Create can be handed to SealAndReopen with an expected Image, and the
/// returned file to VerifySigned and Publish.
/// </summary>
internal interface ISlotOs:IDisposable
{ void Acquire(IOperationGuard guard);string Identity{get;}long FreeBytes{get;}void Validate();ISlotFile Create(Slot slot,IOperationGuard guard);ISlotFile SealAndReopen(ISlotFile writer,Image expected,IOperationGuard guard);IImagePin OpenKnown(Image image,IOperationGuard guard);void VerifySigned(ISlotFile file,Image image,IOperationGuard guard);void Publish(ISlotFile file,IOperationGuard guard); }
internal interface IJournalSource
{ JournalPolicy Read();State InstalledSeed(); }
internal interface IAutomaticUpdateFactory{ AutomaticUpdate Open(); }
internal interface ILocalReceiptSigner
{ string KeyId{get;}byte[] Sign(LocalReceiptPurpose purpose,IOperationGuard guard); }
/// <summary>
/// Current takes back the IDisposable pin from Acquire along with the same process id.
/// </summary>
internal interface IHealthClientAuthority
{ IDisposable Acquire(uint processId,IOperationGuard guard);bool Current(IDisposable pin,uint processId,IOperationGuard guard); }
internal interface IHealthPeerPin:IDisposable
{ bool Current(uint processId,Image expected,IOperationGuard guard); }
internal interface IHealthPeerAuthority
{ IHealthPeerPin Acquire(uint processId,Image expected,IOperationGuard guard); }
internal interface IHealthChannel
{ IHealthConnection Open(Image expected,IOperationGuard guard); }
/// <summary>
/// Exchange sends challenge bytes with a deadline in milliseconds.
/// </summary>
internal interface IHealthConnection:IDisposable
{ bool Current(Image expected,IOperationGuard guard);HealthReply Exchange(byte[] challenge,int deadlineMilliseconds,IOperationGuard guard); }
internal interface IHealthServerAcceptor
{ IHealthServerConnection Accept(IOperationGuard guard); }
/// <summary>
/// The server side deals in raw request and reply bytes.
/// </summary>
internal interface IHealthServerConnection:IDisposable
{ bool Current(IOperationGuard guard);byte[] ReadRequest(IOperationGuard guard);void WriteReply(byte[] bytes,IOperationGuard guard); }
internal interface IDrainChannel
{ IDrainConnection Open(Image expected,IOperationGuard guard); }
internal interface IDrainConnection:IDisposable
{ bool Current(Image expected,IOperationGuard guard);DrainReply Exchange(byte[] challenge,int deadlineMilliseconds,IOperationGuard guard); }
internal interface IDrainServerAcceptor
{ IDrainServerConnection Accept(IOperationGuard guard); }
/// <summary>
/// Same shape as the health server connection, with separate types.
/// </summary>
internal interface IDrainServerConnection:IDisposable
{ bool Current(IOperationGuard guard);byte[] ReadRequest(IOperationGuard guard);void WriteReply(byte[] bytes,IOperationGuard guard); }
internal interface IImageLifetime
{ bool CheckLifetime(); }
internal interface IUpdateSafeWindow
{ IOperationLease TryAcquire(); }
}
