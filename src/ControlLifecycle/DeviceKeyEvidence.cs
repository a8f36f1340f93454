/*
 * Declares the key authority, key store and key handle contracts used when a device key is opened
 * or created.
 */
using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Http;
namespace Selnevan.Bridge.ControlLifecycle{
interface IKeyAuthority{KeyGrant Read();}
/// <summary>
/// CreateNew takes a ProvisioningGuard, whose Check throws OperationCanceledException once the
/// intent is no longer current.
/// </summary>
interface IKeyOs{void RequireIdentity(bool provisioning);IKeyHandle OpenExisting();IKeyHandle CreateNew(KeyProvisioner.ProvisioningGuard guard);}
interface IKeyHandle:IDisposable{void Validate();byte[] PublicBlob();byte[] SignSha256(byte[] hash);}
}
