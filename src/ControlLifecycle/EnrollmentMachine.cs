using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Http;
using System.Threading;
namespace Selnevan.Bridge.ControlLifecycle{
/// <summary>Enrollment persistence phase.</summary>
internal enum EnrollmentPhase{Unconfigured=0,Prepared=1,Opening=2,Pending=3,Approved=4,Retrieving=5,BoundObserved=6,StatusUnknown=7,Revoked=8,Expired=9,Hold=10,Stopped=11,ExpiredAfterApproval=12}
/// <summary>Result category.</summary>
public enum Outcome{Unconfigured=0,Observation=1,Terminal=2,RetryLater=3,Reconcile=4,Cancelled=5,Timeout=6,Refused=7}
/// <summary>Enrollment checkpoint journal.</summary>
internal interface IEnrollmentJournal:IDisposable{EnrollmentCheckpoint Read();void Commit(EnrollmentCheckpoint expected,EnrollmentCheckpoint next);}
}
