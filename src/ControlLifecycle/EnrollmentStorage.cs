/*
 * Declares the retry clock, the enrollment store, and journals whose reads and commits take an
 * OperationGuard.
 */
using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Http;
namespace Selnevan.Bridge.ControlLifecycle{
/// <summary>Retry delay source.</summary>
internal interface IRetryClock{long Milliseconds{get;}}
/// <summary>
/// The witness flag picks between two byte streams for Length, Read, Append and Flush, and reads
/// come in guarded and unguarded overloads.
/// </summary>
interface IEnrollmentStore:IDisposable{
string Identity{get;} void Validate();long Length(bool witness);
byte[] ReadAnchor(); byte[] ReadAnchor(OperationGuard guard); byte[] Read(bool witness,long at,int count,OperationGuard guard);
/// <summary>
/// Takes the expected current anchor bytes along with the next ones.
/// </summary>
void AdvanceAnchor(byte[] expected,byte[] next,OperationGuard guard);
byte[] Read(bool witness,long at,int count);int Append(bool witness,long at,byte[] bytes,OperationGuard guard);
void Flush(bool witness,OperationGuard guard);byte[] Protect(byte[] bytes);byte[] Unprotect(byte[] bytes);}
interface IProvisionableEnrollmentStore:IEnrollmentStore,IDisposable{
void InitializeAnchor(byte[] first,OperationGuard guard);}
/// <summary>Enrollment journal with guarded reads and commits.</summary>
internal interface IGuardedEnrollmentJournal:IEnrollmentJournal,IDisposable{
/// <summary>
/// OperationGuard here is a different type from the IOperationGuard in the Updates contracts.
/// </summary>
EnrollmentCheckpoint Read(OperationGuard guard);
void Commit(EnrollmentCheckpoint expected,EnrollmentCheckpoint next,OperationGuard guard);}
}
