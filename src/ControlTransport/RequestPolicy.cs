/*
 * Holds the transport's fixed limits, the request shape passed to the boundary, and a one-way stop
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Selnevan.Bridge.Control;

namespace Selnevan.Bridge.ControlTransport {
internal sealed class Policy {
 internal readonly string Origin;
 internal const int ConnectMs=5000,ReadMs=15000,TotalMs=30000,ResponseBytes=16384,HeaderBytes=8192;
 internal Policy(string origin){Uri u;if(origin==null||!Uri.TryCreate(origin,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=string.Empty||u.Query!=string.Empty||u.Fragment!=string.Empty||u.AbsolutePath!="/"||origin!=u.GetLeftPart(UriPartial.Authority)||u.HostNameType!=UriHostNameType.Dns)throw new FormatException("ORIGIN_POLICY");Origin=origin;}
}
internal sealed class Request {
 internal readonly string Url;internal readonly string Method;internal readonly Dictionary<string,string> Headers;internal readonly byte[] Body;
 internal Request(string url,string method,Dictionary<string,string> headers,byte[] body){Url=url;Method=method;Headers=headers;Body=body;}
}
/// <summary>
/// Once set, the flag never clears.
/// </summary>
internal sealed class StopSignal {int stopped;public StopSignal(){}internal void Stop(){Interlocked.Exchange(ref stopped,1);}internal bool IsStopped{get{return Interlocked.CompareExchange(ref stopped,0,0)!=0;}}}
}
