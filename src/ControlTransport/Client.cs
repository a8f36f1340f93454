/*
 * Declares IHttpBoundary and IHttpHandlerFactory with the same members as those in
 * ControlLifecycle, but as separate types that cannot be used in place of each other.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;
using Selnevan.Bridge.ControlTransport;
namespace Selnevan.Bridge.ControlTransport{
internal interface IHttpBoundary {
 WireResponse Open(Request request,Budget budget);}
internal interface IHttpHandlerFactory{object Create();}
}
