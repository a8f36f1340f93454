/*
 * Sends signed control requests to one fixed HTTPS origin and turns the result or the failure into
 * a Result value. Client builds an Operation and hands it to Engine.Attempt. Attempt takes an
 * exclusive busy flag, starts a Budget deadline, and calls Build to add a fresh date, an unused
 * nonce and a device-key signature as headers. It then opens the request through the HTTP boundary
 * and calls Decode, which checks TLS, the URL, headers, length and body before returning an
 * observation or a problem. RetryTicket adds a small number of confirmed repeats with backoff on
 * top of Attempt. WireResponse, OwnedHandler and HttpOwners each dispose their HTTP resources once
 * under a lock, keeping the first failure and throwing it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
namespace Selnevan.Bridge.ControlLifecycle {
/// <summary>
/// Holds either a plain outcome (code plus retry delay in seconds) or an observation that keeps the
/// raw response bytes with the route facts needed to decode them again later.
/// </summary>
public sealed class Result { public readonly Outcome Outcome; public readonly string Code; public readonly int RetryAfter; private readonly byte[] bytes; private readonly ControlClient.Route route; private readonly string method; private readonly string target; private readonly int status; private readonly bool sourceQuery;
 /// <summary>
 /// The first constructor leaves bytes null, so Observation returns null. The second clones the
 /// body, so later writes to the caller's array cannot reach the stored copy.
 /// </summary>
 internal Result(Outcome o,string c,int delay){Outcome=o;Code=c;RetryAfter=delay;} internal Result(Operation op,int s,byte[] b){route=op.Route;method=op.Method;target=op.Target;status=s;sourceQuery=op.SourceQuery;bytes=(byte[]) b.Clone();Outcome=Outcome.Observation;Code="OBSERVATION_ONLY";}
/// <summary>
/// Each read decodes a new clone, so every access gets a separate Dto and the stored bytes never
/// change.
/// </summary>
public Dto Observation { get { return bytes==null?null:Routes.Response(route,method,target,status,(byte[]) bytes.Clone(),sourceQuery); } }
/// <summary>
/// Only these four outcomes return true; for example RetryLater, Observation, Terminal and
/// Unconfigured all return false.
/// </summary>
public bool RequiresStatusReconciliation { get { return Outcome==Outcome.Reconcile||Outcome==Outcome.Timeout||Outcome==Outcome.Cancelled||Outcome==Outcome.Refused; } }
/// <summary>
/// Both are constant false whatever the outcome.
/// </summary>
public bool CanAuthorizeEffects { get { return false; } } public bool AutoRotateQr { get { return false; } } }
public sealed class Client {
 private readonly Engine engine; private readonly int generation; private readonly string device;
 /// <summary>
 /// A Client made with this constructor has no engine, so every Execute returns Unconfigured and
 /// sends nothing.
 /// </summary>
 public Client(){}
 internal Client(Engine engine,int generation,string device){this.engine=engine;this.generation=generation;this.device=device;}
 /// <summary>
 /// Operation's constructor throws FormatException or NotSupportedException for bad input, and
 /// these become Refused results here; failures inside Attempt are mapped by Attempt itself.
 /// </summary>
 public Result Execute(ControlClient.Route route,string method,string target,Dto body,CancellationToken cancel){
  if(engine==null)return new Result(Outcome.Unconfigured,"UNCONFIGURED_ORIGIN_POLICY_AND_KEY_CUSTODY",0);
  // Only device-scoped routes carry the client's generation and device; other routes must get 0
  // and null, or Operation rejects them.
  bool scoped=route==ControlClient.Route.D1||route==ControlClient.Route.D2||route==ControlClient.Route.D3||route==ControlClient.Route.DIAG;
  string nonce=null;
  // The nonce starts null, so this single attempt has no previous nonce to differ from; only
  // RetryTicket carries one across attempts.
  try{return engine.Attempt(new Operation(route,method,target,body,scoped?generation:0,scoped?device:null),cancel,ref nonce);}
  catch(FormatException){return new Result(Outcome.Refused,"INVALID_REQUEST",0);} catch(NotSupportedException){return new Result(Outcome.Refused,"OWNER_OR_DEFERRED_ROUTE_UNAVAILABLE",0);}
 }
}
/// <summary>
/// The origin must be exactly an https scheme plus a DNS host, with no path, query, fragment or
/// user info. An origin with a trailing slash fails because GetLeftPart(Authority) drops the slash
/// and the strings then differ, and an IP-literal host fails the Dns check. The constants are
/// millisecond and byte caps used by Budget, Headers and Strict.
/// </summary>
internal sealed class Policy { internal readonly string Origin; internal const int ConnectMs=15000,ReadMs=15000,TotalMs=45000,ResponseBytes=16384,HeaderBytes=8192; internal Policy(string origin){Uri u;if(origin==null||!Uri.TryCreate(origin,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=String.Empty||u.Query!=String.Empty||u.Fragment!=String.Empty||u.AbsolutePath!="/"||origin!=u.GetLeftPart(UriPartial.Authority)||u.HostNameType!=UriHostNameType.Dns)throw new FormatException("ORIGIN_POLICY");Origin=origin;}}
/// <summary>
/// Both members throw InvalidOperationException, so an Engine built with this key fails in its
/// constructor when it reads PublicEnrollmentJson.
/// </summary>
internal sealed class MissingKey:IOwnedDeviceKey { public MissingKey(){} public string PublicEnrollmentJson{get{throw new InvalidOperationException("KEY_CUSTODY_UNAVAILABLE");}} public byte[] Sign(byte[] canonical,CancellationToken cancel){throw new InvalidOperationException("KEY_CUSTODY_UNAVAILABLE");}}
/// <summary>
/// Date is UTC, to the second, in the invariant culture. Nonce is 32 bytes from a cryptographic
/// generator, encoded by PopCodec.Encode.
/// </summary>
internal sealed class Freshness:IFreshness { public Freshness(){} public string Date(){return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture);} public string Nonce(){byte[] b=new byte[32];using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(b);return PopCodec.Encode(b);}}
internal sealed class Operation {
 internal readonly ControlClient.Route Route;internal readonly string Method,Target,Device;internal readonly int Generation;internal readonly bool SourceQuery;
 private readonly byte[] body;
 internal readonly OperationGuard Guard;
 internal Operation(ControlClient.Route route,string method,string target,Dto dto,int generation,string device):this(route,method,target,dto,generation,device,null){}
 internal Operation(ControlClient.Route route,string method,string target,Dto dto,int generation,string device,OperationGuard guard){
  Guard=guard;
  // The guard is assigned before this first check, so an already stopped or cancelled guard blocks
  // construction. The body is serialized once, before the route check. Only D1, D2, D3, DIAG, E1,
  // E2, E3 and E5 are accepted; any other route throws NotSupportedException. SourceQuery is set
  // only for D1 with a D1SourceRequest body.
  CheckCancellation(CancellationToken.None);body=Routes.Request(route,method,target,dto);SourceQuery=route==ControlClient.Route.D1&&dto is D1SourceRequest;bool scoped=route==ControlClient.Route.D1||route==ControlClient.Route.D2||route==ControlClient.Route.D3||route==ControlClient.Route.DIAG; if(!scoped&&route!=ControlClient.Route.E1&&route!=ControlClient.Route.E2&&route!=ControlClient.Route.E3&&route!=ControlClient.Route.E5)throw new NotSupportedException("OWNER_SESSION_UNAVAILABLE");
  // Scoped routes need generation at least 1, a device, and a target under that device's path. For
  // example, device "abc" needs a target starting "/api/bridge/v1/devices/abc/". Unscoped routes
  // need generation 0 and no device.
  if(scoped?generation<1||device==null||!target.StartsWith("/api/bridge/v1/devices/"+device+"/",StringComparison.Ordinal):generation!=0||device!=null)throw new FormatException("GENERATION_SCOPE");
  Route=route;Method=method;Target=target;Generation=generation;Device=device;}
 /// <summary>
 /// The caller token is checked before and after the guard, so a cancellation that arrives while
 /// the guard runs is still caught.
 /// </summary>
 internal void CheckCancellation(CancellationToken caller){caller.ThrowIfCancellationRequested();if(Guard!=null)Guard.Check();caller.ThrowIfCancellationRequested();}
 /// <summary>
 /// Returns a clone, so Build and the signer cannot change the stored body.
 /// </summary>
 internal byte[] Body{get{return (byte[]) body.Clone();}}
 /// <summary>
 /// Only E1, E2, E3, D2 and D3 may repeat; D1, DIAG and E5 are always refused by
 /// RetryAfterReconciliation.
 /// </summary>
 internal bool MayRepeat{get{return Route==ControlClient.Route.E1||Route==ControlClient.Route.E2||Route==ControlClient.Route.E3||Route==ControlClient.Route.D2||Route==ControlClient.Route.D3;}}
}
internal sealed class Request { internal readonly string Url,Method;internal readonly Dictionary<string,string> Headers;internal readonly byte[] Body;internal Request(string url,string method,Dictionary<string,string> headers,byte[] body){Url=url;Method=method;Headers=headers;Body=body;}}
/// <summary>
/// A one-way flag set through Interlocked; CompareExchange with 0 and 0 reads it without changing
/// it, and nothing ever clears it.
/// </summary>
internal sealed class StopSignal {
 private int stopped;
 public StopSignal(){}
 internal void Stop(){Interlocked.Exchange(ref stopped,1);}
 internal bool IsStopped{get{return Interlocked.CompareExchange(ref stopped,0,0)!=0;}}
}
internal sealed class OperationGuard {
 private readonly CancellationToken caller;private readonly StopSignal stop;private readonly Action authorityCheck;
 internal OperationGuard(CancellationToken caller,StopSignal stop):this(caller,stop,null){}
 internal OperationGuard(CancellationToken caller,StopSignal stop,Action authorityCheck){this.caller=caller;this.stop=stop;this.authorityCheck=authorityCheck;}
 /// <summary>
 /// The authority check runs both first and last, so a change during the token and stop checks is
 /// still caught. A stop throws OperationCanceledException, the same as a cancelled caller, so
 /// Attempt reports Cancelled for both.
 /// </summary>
 internal void Check(){if(authorityCheck!=null)authorityCheck();caller.ThrowIfCancellationRequested();if(stop!=null&&stop.IsStopped)throw new OperationCanceledException();caller.ThrowIfCancellationRequested();if(authorityCheck!=null)authorityCheck();}
}
/// <summary>
/// Keeps one overall deadline, measured from construction and 45000 ms by default, and caps each
/// phase by whatever time is left.
/// </summary>
internal sealed class Budget:IDisposable {
 internal readonly CancellationToken Cancel;private readonly Stopwatch clock=Stopwatch.StartNew();private readonly int total;private readonly OperationGuard guard;
 internal Budget(CancellationToken cancel):this(cancel,Policy.TotalMs,null){}
 internal Budget(CancellationToken cancel,int totalMs):this(cancel,totalMs,null){}
 internal Budget(CancellationToken cancel,OperationGuard guard):this(cancel,Policy.TotalMs,guard){}
 private Budget(CancellationToken cancel,int totalMs,OperationGuard guard){Cancel=cancel;total=totalMs;this.guard=guard;}
 internal int Remaining(int phase){
  Cancel.ThrowIfCancellationRequested();
  if(guard!=null)guard.Check();
  // Returns the smaller of the time left and the phase cap. For example, 40000 ms used of 45000
  // with ReadMs 15000 returns 5000. At or past the deadline it throws TimeoutException, which
  // Attempt maps to Timeout.
  long left=total-clock.ElapsedMilliseconds;if(left<=0)throw new TimeoutException();return (int)Math.Min(left,phase);}
 /// <summary>
 /// Polls the async operation in sleeps of at most 25 ms. Any exception, including cancellation,
 /// guard failure or timeout, runs abort before it is rethrown, so the pending read is torn down.
 /// </summary>
 internal void Wait(IAsyncResult ar,int phase,Action abort){
  try{
   // The end is fixed once, so the phase cap limits the whole wait, not each poll.
   long end=clock.ElapsedMilliseconds+Remaining(phase);
   while(true){
    Remaining(phase);
    long left=end-clock.ElapsedMilliseconds;
    if(left<=0)throw new TimeoutException();
    // Completion seen only at or after the end still counts as a timeout.
    if(ar.IsCompleted){Remaining(phase);if(clock.ElapsedMilliseconds>=end)throw new TimeoutException();return;}
    System.Threading.Thread.Sleep((int)Math.Min(left,25L));
   }
  }catch{abort();throw;}
 }
 public void Dispose(){clock.Stop();}
}
internal sealed class WireResponse:IDisposable { internal readonly int Status;internal readonly string Url;internal readonly bool AuthenticatedTls;internal readonly List<KeyValuePair<string,string>> Headers;internal readonly System.IO.Stream Body;
 private readonly Action close;
 private readonly bool closeOwnsBody;
 private bool closed;private Exception failure;private readonly object gate=new object();internal WireResponse(int status,string url,bool tls,List<KeyValuePair<string,string>> headers,System.IO.Stream body,Action close):this(status,url,tls,headers,body,close,false){}
 internal WireResponse(int status,string url,bool tls,List<KeyValuePair<string,string>> headers,System.IO.Stream body,Action close,bool closeOwnsBody){Status=status;Url=url;AuthenticatedTls=tls;Headers=headers;Body=body;this.close=close;this.closeOwnsBody=closeOwnsBody;}
 internal void Abort(){Dispose();}
 /// <summary>
 /// Under the lock, the body is disposed first (unless close owns it) and then close runs, once
 /// only. The first failure is kept and thrown on this call and on every later Dispose. Abort
 /// shares this path, so Budget.Wait aborting and the using block disposing do not close twice.
 /// </summary>
 public void Dispose(){lock(gate){if(!closed){closed=true;if(!closeOwnsBody){try{Body.Dispose();}catch(Exception e){failure=e;}}try{close();}catch(Exception e){if(failure==null)failure=e;}}if(failure!=null)throw failure;}}
}
/// <summary>
/// The key identity (kid, alg, public key bytes and expected signature length) is fixed at
/// construction from the key's enrollment JSON.
/// </summary>
internal sealed class Engine { private readonly Policy policy;private readonly IOwnedDeviceKey key;private readonly IFreshness fresh;private readonly IHttpBoundary http;private readonly string kid,alg;private readonly int sigLength;private readonly byte[] publicKey;
 /// <summary>
 /// busy makes attempts on one engine exclusive. The nonce set and queue remember the last 1024
 /// nonces this engine generated, and evict the oldest first.
 /// </summary>
 private int busy; internal const int NonceWindow=1024; private readonly HashSet<string> usedNonces=new HashSet<string>();private readonly Queue<string> nonceOrder=new Queue<string>();
 /// <summary>
 /// Enrollment JSON that is null or longer than 16384 characters is rejected before it is parsed as
 /// an E1 request.
 /// </summary>
 internal Engine(Policy p,IOwnedDeviceKey k,IFreshness f,IHttpBoundary h){policy=p;key=k;fresh=f;http=h;string m=k.PublicEnrollmentJson;if(m==null||m.Length>16384)throw new FormatException("KEY_METADATA_CAP");E1Request e=(E1Request)TypedCodec.Parse("E1_request",Encoding.UTF8.GetBytes(m));kid=PublicKeyProfile.Validate(e);alg=e.Alg.ToString();
  // publicKey is the re-serialized device_pubkey member, which Build compares with E1 bodies. The
  // signature length is 64 bytes for ES256; otherwise it is the byte length of the decoded RSA
  // modulus, for example 256 for a 2048-bit key.
  publicKey=Selnevan.Bridge.Control.StrictJson.Serialize(((Dictionary<string,object>)Selnevan.Bridge.Control.StrictJson.Parse(TypedCodec.Serialize("E1_request",e),false))["device_pubkey"],false);sigLength=alg=="ES256"?64:PopCodec.Decode(((JwkRsa) e.DevicePubkey).N,512).Length;}
 internal string Origin { get { return policy.Origin; } }
 internal Request Build(Operation op,string previousNonce,CancellationToken cancel,out string nonce){
  // An E1 body must carry the engine's own key, matching kid, alg and the serialized public key; a
  // mismatch becomes Refused with INVALID_BOUNDARY.
  op.CheckCancellation(cancel);byte[] body=op.Body;if(op.Route==ControlClient.Route.E1){E1Request e=(E1Request)TypedCodec.Parse("E1_request",body);byte[] pub=Selnevan.Bridge.Control.StrictJson.Serialize(((Dictionary<string,object>)Selnevan.Bridge.Control.StrictJson.Parse(body,false))["device_pubkey"],false);if(PublicKeyProfile.Validate(e)!=kid||e.Alg.ToString()!=alg||Convert.ToBase64String(pub)!=Convert.ToBase64String(publicKey))throw new FormatException("KEY_BINDING");}
  // A nonce is refused if it is null, equals the previous attempt's nonce, or is in the recent
  // window. It is recorded before signing, so a failed signature still uses it up. The signer gets
  // a clone of the canonical bytes; keys that implement IPurposeDeviceKey also receive the
  // operation, date and nonce. The device header is added only for scoped operations.
  string date=fresh.Date();nonce=fresh.Nonce();lock(usedNonces){if(nonce==null||nonce==previousNonce||usedNonces.Contains(nonce))throw new FormatException("NONCE_REUSE");if(nonceOrder.Count>=NonceWindow)usedNonces.Remove(nonceOrder.Dequeue());usedNonces.Add(nonce);nonceOrder.Enqueue(nonce);}op.CheckCancellation(cancel);byte[] canonical=PopCodec.Canonical(policy.Origin,op.Method,op.Target,date,nonce,body,op.Generation,op.Device,kid);IPurposeDeviceKey purposeKey=key as IPurposeDeviceKey;byte[] sig=purposeKey==null?key.Sign((byte[]) canonical.Clone(),cancel):purposeKey.SignRequest(op,date,nonce,(byte[]) canonical.Clone(),cancel);op.CheckCancellation(cancel);if(sig==null||sig.Length!=sigLength)throw new FormatException("SIGNATURE_SHAPE");var h=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);h.Add("Bridge-Contract-Version","bridge-control/1");h.Add("Bridge-Key-Generation",op.Generation.ToString(CultureInfo.InvariantCulture));if(op.Device!=null)h.Add("Bridge-Device-Id",op.Device);h.Add("Bridge-Date",date);h.Add("Bridge-Nonce",nonce);h.Add("Bridge-Signature","alg="+alg+"; kid="+kid+"; sig="+PopCodec.Encode(sig));return new Request(policy.Origin+op.Target,op.Method,h,body);}
 /// <summary>
 /// The early CONCURRENT_ATTEMPT return sits outside the try, so a refused caller does not clear
 /// the running attempt's flag. The nonce is written to the caller's ref right after Build, so a
 /// retry compares against it. Each exception family maps to a fixed outcome, and an
 /// InvalidOperationException message is passed on only when ProviderDiag.Allowed accepts it.
 /// </summary>
 internal Result Attempt(Operation op,CancellationToken cancel,ref string previousNonce){if(Interlocked.CompareExchange(ref busy,1,0)!=0)return new Result(Outcome.Refused,"CONCURRENT_ATTEMPT",0);try{using(Budget budget=new Budget(cancel,op.Guard)){budget.Remaining(Policy.ConnectMs);string nonce;Request req=Build(op,previousNonce,cancel,out nonce);previousNonce=nonce;budget.Remaining(Policy.ConnectMs);using(WireResponse r=http.Open(req,budget)){return Decode(op,req,r,budget);}}}catch(OperationCanceledException){return new Result(Outcome.Cancelled,"CANCELLED_RECONCILE_BEFORE_REPEAT",0);
 }catch(TimeoutException){return new Result(Outcome.Timeout,"TIMEOUT_RECONCILE",0);}catch(WebException){return new Result(Outcome.Reconcile,"NETWORK_OR_TLS_FAILURE",0);}catch(HttpRequestException){return new Result(Outcome.Reconcile,"NETWORK_OR_TLS_FAILURE",0);
 }catch(System.IO.IOException){return new Result(Outcome.Reconcile,"LOST_ACK",0);}catch(FormatException){return new Result(Outcome.Refused,"INVALID_BOUNDARY",0);}catch(NotSupportedException){return new Result(Outcome.Refused,"UNSUPPORTED",0);}catch(InvalidOperationException ex){return new Result(Outcome.Refused,ProviderDiag.Allowed(ex.Message)?ex.Message:"PROVIDER_OR_CLEANUP_REFUSED",0);}finally{Interlocked.Exchange(ref busy,0);}} 
 /// <summary>
 /// Allows at most 64 headers, counting key plus value plus 4 per header against 8192. For example,
 /// ten headers with 10-character names and 20-character values total 340. Values containing CR or
 /// LF are rejected. Repeated names are rejected, except Server, where the first value is kept.
 /// </summary>
 private static Dictionary<string,string> Headers(WireResponse r){var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);int total=0;if(r.Headers.Count>64)throw new FormatException("HEADER_COUNT");foreach(var h in r.Headers){if(h.Key==null||h.Value==null||h.Key.Length==0)throw new FormatException("HEADER");total+=h.Key.Length+h.Value.Length+4;if(total>Policy.HeaderBytes||h.Value.IndexOf('\r')>=0||h.Value.IndexOf('\n')>=0)throw new FormatException("HEADER_DUPLICATE_OR_CAP");if(d.ContainsKey(h.Key)){if(String.Equals(h.Key,"Server",StringComparison.OrdinalIgnoreCase))continue;throw new FormatException("HEADER_DUPLICATE_OR_CAP");}d.Add(h.Key,h.Value);}return d;}
 internal static Result Decode(Operation op,Request request,WireResponse r,Budget budget){
  // The response must come over authenticated TLS from exactly the requested URL, so a response
  // from any other URL is refused.
  budget.Remaining(Policy.ReadMs);if(!r.AuthenticatedTls||r.Url!=request.Url)throw new FormatException("AUTHENTICATED_RESPONSE_REQUIRED");
  // For non-2xx statuses, only problem+json is decoded strictly, and anything else, or a strict
  // failure, becomes RetryLater. A 2xx response is always strict, and its FormatException reaches
  // Attempt as Refused.
  if(r.Status<200||r.Status>=300){string cls=ContentClass(r);if(cls!="PROBLEM")return Uncatalogued(r,cls);try{return Strict(op,r,budget);}catch(FormatException){return Uncatalogued(r,cls);}}return Strict(op,r,budget);}
 /// <summary>
 /// This lookup is lenient: it trims names, takes the first match and skips null keys, because it
 /// runs before the strict header checks.
 /// </summary>
 private static string Header(WireResponse r,string name){if(r.Headers==null)return null;foreach(var h in r.Headers)if(h.Key!=null&&String.Equals(h.Key.Trim(),name,StringComparison.OrdinalIgnoreCase))return h.Value;return null;}
 /// <summary>
 /// For example, "Application/Problem+JSON; charset=utf-8" gives PROBLEM, and "text/plain" gives
 /// TEXT.
 /// </summary>
 internal static string ContentClass(WireResponse r){string t=Header(r,"Content-Type");if(t==null||t.Trim().Length==0)return "NONE";int cut=t.IndexOf(';');string m=(cut<0?t:t.Substring(0,cut)).Trim().ToLowerInvariant();if(m=="application/problem+json")return "PROBLEM";if(m=="application/json")return "JSON";if(m=="text/html"||m=="application/xhtml+xml")return "HTML";if(m.StartsWith("text/",StringComparison.Ordinal))return "TEXT";return "OTHER";}
 /// <summary>
 /// A status outside 100 to 599 is reported as 0. Retry-After is used only as plain digits up to
 /// 120 seconds. For example, 503 with text/html and Retry-After 30 gives RetryLater
 /// "HTTP_503_HTML" with a delay of 30.
 /// </summary>
 private static Result Uncatalogued(WireResponse r,string cls){int status=r.Status>=100&&r.Status<=599?r.Status:0;int retry=0;string value=Header(r,"Retry-After");int parsed;if(value!=null&&Int32.TryParse(value.Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out parsed)&&parsed<=120)retry=parsed;return new Result(Outcome.RetryLater,"HTTP_"+status.ToString(CultureInfo.InvariantCulture)+"_"+cls,retry);}
 private static Result Strict(Operation op,WireResponse r,Budget budget){
  // Success means 201 for E1 and 200 otherwise; every other status must be problem+json.
  // Content-Type must be exactly the media type, or the type with "; charset=utf-8".
  // Content-Encoding is rejected, as are Transfer-Encoding and Content-Length together, and
  // Content-Length must be plain digits of at most 16384.
  var h=Headers(r);string ctype;if(!h.TryGetValue("Content-Type",out ctype))throw new FormatException("CONTENT_TYPE");string expected=r.Status==((op.Route==ControlClient.Route.E1)?201:200)?"application/json":"application/problem+json";if(!String.Equals(ctype,expected,StringComparison.OrdinalIgnoreCase)&&!String.Equals(ctype,expected+"; charset=utf-8",StringComparison.OrdinalIgnoreCase))throw new FormatException("CONTENT_TYPE");if(h.ContainsKey("Content-Encoding")||(h.ContainsKey("Transfer-Encoding")&&h.ContainsKey("Content-Length")))throw new FormatException("ENCODING");long declared=-1;string lenText;if(h.TryGetValue("Content-Length",out lenText)){if(!Int64.TryParse(lenText,NumberStyles.None,CultureInfo.InvariantCulture,out declared)||declared>Policy.ResponseBytes)throw new FormatException("LENGTH");}
  // Reads in chunks of up to 2048 bytes but never asks for more than one byte past the cap. For
  // example, at 16384 bytes stored len is 1, and any extra byte throws RESPONSE_CAP. Each read
  // waits under the Budget, which aborts the response when the deadline passes.
  System.IO.Stream body=r.Body;byte[] bytes;using(System.IO.MemoryStream m=new System.IO.MemoryStream()){byte[] b=new byte[2048];while(true){int len=Math.Min(b.Length,Policy.ResponseBytes+1-(int)m.Length);budget.Remaining(Policy.ReadMs);IAsyncResult ar=body.BeginRead(b,0,len,null,null);budget.Wait(ar,Policy.ReadMs,r.Abort);int n=body.EndRead(ar);if(n==0)break;m.Write(b,0,n);if(m.Length>Policy.ResponseBytes)throw new FormatException("RESPONSE_CAP");}bytes=m.ToArray();}
  // When Content-Length was given, it must equal the bytes read exactly.
  budget.Remaining(Policy.ReadMs);if(declared>=0L&&declared!=bytes.Length)throw new FormatException("TRUNCATED");
  // Routes.Response is called and its result discarded, so any exception it throws rejects the
  // response; the Result decodes the bytes again when Observation is read.
  if(r.Status==((op.Route==ControlClient.Route.E1)?201:200)){Routes.Response(op.Route,op.Method,op.Target,r.Status,bytes,op.SourceQuery);return new Result(op,r.Status,bytes);}
  return Problems.Decode(r.Status,bytes,h);
 }}
/// <summary>
/// Counts monotonic milliseconds from construction, so RetryTicket's 30000 ms window starts when
/// the ticket's clock is created.
/// </summary>
internal sealed class RetryClock:IRetryClock { private readonly Stopwatch watch=Stopwatch.StartNew(); public RetryClock(){} public long Milliseconds{get{return watch.ElapsedMilliseconds;}} }
/// <summary>
/// Allows one Send and then explicit retries up to three attempts in total, and carries the
/// previous nonce across them.
/// </summary>
internal sealed class RetryTicket {
 private readonly Engine engine;private readonly Operation operation;private readonly IRetryClock clock;private string previous;private int attempts;private Result last;private long next;private int busy;
 internal RetryTicket(Engine e,Operation op):this(e,op,new RetryClock()){}
 internal RetryTicket(Engine e,Operation op,IRetryClock clock){engine=e;operation=op;this.clock=clock;}
 /// <summary>
 /// Send is allowed only before any attempt; overlapping use throws BUSY rather than returning a
 /// result.
 /// </summary>
 internal Result Send(CancellationToken token){if(Interlocked.CompareExchange(ref busy,1,0)!=0)throw new InvalidOperationException("BUSY");try{if(attempts!=0)throw new InvalidOperationException("USE_EXPLICIT_RETRY");return Run(token);}finally{Interlocked.Exchange(ref busy,0);}} 
 /// <summary>
 /// next is set after attempts is incremented, so the backoff reflects the attempt just made.
 /// </summary>
 private Result Run(CancellationToken token){attempts++;last=engine.Attempt(operation,token,ref previous);next=clock.Milliseconds+DelaySeconds*1000L;return last;}
 /// <summary>
 /// A retry is allowed only when all of these hold: the delay has passed, 30 s have not yet passed
 /// on the clock, the caller confirms it is the same operation, the route may repeat, fewer than
 /// three attempts were made, and the last outcome was not Observation, Terminal, Refused or
 /// Cancelled.
 /// </summary>
 internal Result RetryAfterReconciliation(bool sameOperationConfirmed,CancellationToken token){if(Interlocked.CompareExchange(ref busy,1,0)!=0)throw new InvalidOperationException("BUSY");try{if(clock.Milliseconds<next||clock.Milliseconds>30000L||!sameOperationConfirmed||!operation.MayRepeat||last==null||attempts>=3||last.Outcome==Outcome.Observation||last.Outcome==Outcome.Terminal||last.Outcome==Outcome.Refused||last.Outcome==Outcome.Cancelled)throw new InvalidOperationException("RETRY_REFUSED");return Run(token);}finally{Interlocked.Exchange(ref busy,0);}} 
 /// <summary>
 /// Backoff is 4 s after the first attempt and 8 s after the second, unless the server's
 /// Retry-After is larger. A Retry-After of 40 puts next beyond the 30 s window, so the retry is
 /// always refused.
 /// </summary>
 internal int DelaySeconds{get{return Math.Max(last==null?0:last.RetryAfter,Math.Min(30,2*(1<<Math.Min(attempts,3))));}}
}
/// <summary>
/// Forwards sends through an invoker that does not dispose the inner handler, then disposes both
/// itself exactly once.
/// </summary>
internal sealed class OwnedHandler:HttpMessageHandler {
 private HttpMessageHandler inner;
 private HttpMessageInvoker invoker;
 private bool closed;
 internal Exception Failure;
 private readonly object gate=new object();
 internal OwnedHandler(HttpMessageHandler inner){this.inner=inner;invoker=new HttpMessageInvoker(inner,false);}
 /// <summary>
 /// The invoker is captured under the lock but called outside it, so a slow send does not block
 /// Dispose. Once closed, sends throw ObjectDisposedException.
 /// </summary>
 protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){HttpMessageInvoker current;lock(gate){if(closed)throw new ObjectDisposedException("OwnedHandler");current=invoker;}return current.SendAsync(request,token);}
 /// <summary>
 /// Disposes the invoker, then the inner handler, then the base, each in its own try, and keeps the
 /// first failure in Failure. A second Dispose returns silently.
 /// </summary>
 protected override void Dispose(bool disposing){lock(gate){if(closed)return;closed=true;HttpMessageInvoker localInvoker=invoker;HttpMessageHandler localInner=inner;invoker=null;inner=null;try{if(localInvoker!=null)localInvoker.Dispose();}catch(Exception e){Failure=e;}try{if(localInner!=null)localInner.Dispose();}catch(Exception e){if(Failure==null)Failure=e;}try{base.Dispose(disposing);}catch(Exception e){if(Failure==null)Failure=e;}if(Failure!=null)throw Failure;}}
}
/// <summary>
/// Groups the request, client, handler and response so that one Close disposes all of them;
/// Complete may race with Close, and the lock orders them.
/// </summary>
internal sealed class HttpOwners
{
    private HttpResponseMessage response;
    internal HttpRequestMessage Request;
    internal HttpClient Client;
    internal OwnedHandler Handler;
    private bool closed,completionSeen;
    private Exception failure,completionFault;
    private readonly object gate=new object();

    public HttpOwners(){}

    internal void Complete(Task<HttpResponseMessage> task)
    {
        lock(gate)
        {
            // Only the first completion is recorded; later calls return without touching the task.
            if(completionSeen)return;
            completionSeen=true;
            try
            {
                HttpResponseMessage value=task.GetAwaiter().GetResult();
                if(value==null)throw new FormatException("NULL_HTTP_RESPONSE");
                // If Close already ran, the late response is disposed at once, so it is not left
                // open.
                if(!closed)response=value;
                else try{value.Dispose();}catch(Exception e){if(failure==null)failure=e;}
            }
            catch(Exception e){completionFault=e;}
        }
    }
    /// <summary>
    /// A disposal failure is thrown before a completion fault. It throws RESPONSE_NOT_OWNED when
    /// closed, not yet completed, or holding no response.
    /// </summary>
    internal HttpResponseMessage RetainedResponse()
    {
        lock(gate)
        {
            if(failure!=null)throw failure;
            if(completionFault!=null)throw completionFault;
            if(closed||!completionSeen||response==null)throw new InvalidOperationException("RESPONSE_NOT_OWNED");
            return response;
        }
    }
    internal void Close()
    {
        lock(gate)
        {
            if(!closed)
            {
                closed=true;
                HttpResponseMessage localResponse=response;
                HttpRequestMessage localRequest=Request;
                HttpClient localClient=Client;
                OwnedHandler localHandler=Handler;
                // Fields are cleared before disposal, so nothing can reach these objects after
                // Close begins.
                response=null;Request=null;Client=null;Handler=null;
                try{if(localResponse!=null)localResponse.Dispose();}catch(Exception e){if(failure==null)failure=e;}
                try{if(localRequest!=null)localRequest.Dispose();}catch(Exception e){if(failure==null)failure=e;}
                try{if(localClient!=null)localClient.Dispose();}catch(Exception e){if(failure==null)failure=e;}
                try{if(localHandler!=null)localHandler.Dispose();}catch(Exception e){if(failure==null)failure=e;}
                // The handler's own Failure is used only when no other step failed; the stored
                // failure is thrown on this and every later Close.
                if(failure==null&&localHandler!=null)failure=localHandler.Failure;
            }
            if(failure!=null)throw failure;
        }
    }
}
}
