/*
 * Declares provisioning intent, device key signing and freshness contracts.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Http;
using System.Threading;
namespace Selnevan.Bridge.ControlLifecycle{
/// <summary>Provisioning intent authority.</summary>
interface IProvisionIntent{bool Claim();bool Current();void Commit(string publicJwk,string thumbprint);}
interface IOwnedDeviceKey {string PublicEnrollmentJson{get;}byte[] Sign(byte[] canonical,CancellationToken cancel);}
/// <summary>
/// Beyond the canonical bytes, SignRequest takes an operation, a date and a nonce, the same string
/// values IFreshness returns.
/// </summary>
interface IPurposeDeviceKey {byte[] SignRequest(Operation op,string date,string nonce,byte[] canonical,CancellationToken cancel);}
interface IFreshness {string Date();string Nonce();}
}
