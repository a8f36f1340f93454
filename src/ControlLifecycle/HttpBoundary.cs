/*
 * Declares an HTTP boundary that opens a Request within a Budget and returns a WireResponse, and a
 * factory returning an untyped handler.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net.Http;
namespace Selnevan.Bridge.ControlLifecycle{
internal interface IHttpBoundary {
 WireResponse Open(Request request,Budget budget);}
internal interface IHttpHandlerFactory{object Create();}
}
