/*
 * Declares result enums for the open acknowledgment, retrieval readback and enrollment views, and
 * two verifiers that judge exact request and response bytes.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
namespace Selnevan.Bridge.ControlClient{
/// <summary>Authenticated open acknowledgment result.</summary>
public enum OpenView{Prepared=0,LostAcknowledgment=1,Observed=2,PendingExpired=3,Hold=4}
/// <summary>Retrieval readback result.</summary>
public enum ReadbackView{Unknown=0,Observed=1,LostAcknowledgment=2}
/// <summary>Enrollment visibility.</summary>
public enum EnrollmentView{Pending=0,PendingExpired=1,Approved=2,BoundObserved=3,Expired=4,Cancelled=5,Rotated=6,Revoked=7,Hold=8}
/// <summary>Verifies the signed open response envelope.</summary>
public interface IVerifiedOpenResponseBoundary{
/// <summary>
/// Returns a bool from the public thumbprint, exact request bytes, HTTP status and exact response
/// bytes.
/// </summary>
bool Verify(string publicThumbprint,byte[] exactRequest,int httpStatus,byte[] exactResponse);}
/// <summary>Verifies the exact response envelope.</summary>
public interface IVerifiedResponseBoundary{
/// <summary>
/// Also binds the check to context, route, method, target, epoch and sequence.
/// </summary>
bool Verify(TrackingContext context,Route route,string method,string target,int httpStatus,byte[] exactBytes,int epoch,int sequence);}
}
