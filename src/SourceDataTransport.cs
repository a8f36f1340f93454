/*
 * Sends signed source-data batches over HTTPS and keeps an encrypted checkpoint of delivery
 * progress. SourceDataRuntime signs each envelope, posts it and bounds and checks the response. A
 * 401, a 403 or a revocation body makes it refuse every later send; a valid 409 problem raises a
 * changed-body error. Only a parsed acknowledgement yields a receipt, which Verify accepts only as
 * the same object. DurableDataCheckpoint keeps a cursor, one pending envelope and an optional
 * terminal reason in a fixed-size protected frame, and each write is read back before state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlTransport;

namespace Selnevan.Bridge {
/// <summary>
/// Carries the reason parsed from the revocation body, or "revoked" when Send refuses because of an
/// earlier revocation.
/// </summary>
internal sealed class SourceDataRevokedException : InvalidOperationException {
 internal readonly string Reason;
 internal SourceDataRevokedException(string reason):base("SOURCE_DATA_REVOKED:"+reason){Reason=reason;}
}
internal sealed class SourceDataChangedBodyException : InvalidOperationException {
 internal SourceDataChangedBodyException():base("IDEMPOTENCY_KEY_REUSE_MISMATCH"){}
}
/// <summary>
/// Send and Verify share one lock, so at most one batch is in flight per instance.
/// </summary>
internal sealed class SourceDataRuntime : IDataIngest, IReceiptVerifier {
 readonly string origin,device,binding,kid;
 readonly int generation;readonly ISourceDataSigner signer;readonly HttpsBoundary http;
 /// <summary>
 /// issued is the last receipt Send returned and is cleared at the start of each Send. Once revoked
 /// is set, it never clears.
 /// </summary>
 IngestReceipt issued;bool revoked;Exception terminalFailure;readonly object gate=new object();
 internal SourceDataRuntime(string origin,string device,int generation,string binding,ISourceDataSigner signer):this(origin,device,generation,binding,signer,null){} 
 internal SourceDataRuntime(string origin,string device,int generation,string binding,ISourceDataSigner signer,IHttpHandlerFactory testFactory){
  this.origin=new Policy(origin).Origin;this.device=device;this.generation=generation;this.binding=binding;this.signer=signer;
  if(signer==null||string.IsNullOrEmpty(binding)||binding.Length>64) throw new FormatException("S1_BINDING");kid=signer.KeyId;
  // Built and discarded, so anything its constructor rejects in the origin, device, generation or
  // key id makes runtime construction fail.
  new SourceDataPurpose(origin,device,generation,"2026-01-01T00:00:00Z",PopCodec.Encode(new byte[32]),kid,new byte[0]);
  http=testFactory==null?new HttpsBoundary():new HttpsBoundary(testFactory);
 }
 internal Exception TerminalFailure{get{lock(gate)return terminalFailure;}}
 /// <summary>
 /// Runs the caller's budget check and requires a currently valid permit; it is called before and
 /// after each slow step.
 /// </summary>
 static void Check(Budget budget,IControlPermit permit){budget.Check();if(permit==null||!permit.Valid())throw new InvalidOperationException("PERMIT_REQUIRED");}
 public IngestReceipt Send(DataEnvelope value,Budget budget,IControlPermit permit){
  // Revocation is checked before anything else, so a revoked runtime never signs or sends again.
  lock(gate){issued=null;terminalFailure=null;if(revoked){terminalFailure=new SourceDataRevokedException("revoked");throw terminalFailure;}Check(budget,permit);
   // The envelope must belong to this runtime's binding, and the signer must still report the key
   // id captured at construction.
   if(value==null||value.Binding!=binding||signer.KeyId!=kid)throw new FormatException("S1_BINDING");
   byte[] nonce=new byte[32];using(var rng=System.Security.Cryptography.RandomNumberGenerator.Create())rng.GetBytes(nonce);
   // The signed purpose carries a fresh 32-byte random nonce and the UTC time to the second. Its
   // Target and Body become the request, so the bytes sent are exactly the ones signed.
   var purpose=new SourceDataPurpose(origin,device,generation,DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture),PopCodec.Encode(nonce),kid,value.CopyBytes());
   var signature=signer.SignSourceData(purpose,permit);Check(budget,permit);
   // 256 bytes is the length of an RS256 signature made with a 2048-bit RSA key.
   if(signature==null||signature.Length!=256)throw new FormatException("RS256_SIGNATURE_SHAPE");
   var headers=new Dictionary<string,string>();headers.Add("Bridge-Contract-Version","bridge-control/1");headers.Add("Bridge-Key-Generation",generation.ToString(CultureInfo.InvariantCulture));headers.Add("Bridge-Device-Id",device);headers.Add("Bridge-Date",purpose.Date);headers.Add("Bridge-Nonce",purpose.Nonce);headers.Add("Bridge-Signature","alg=RS256; kid="+kid+"; sig="+PopCodec.Encode(signature));
   var request=new Request(origin+purpose.Target,"POST",headers,purpose.Body);IngestReceipt receipt;
   // The transport budget starts fresh at TotalMs, but its guard reruns the caller's budget and
   // permit checks on every Remaining call, so either can stop the exchange mid-flight.
   using(var bounded=new ControlTransport.Budget(CancellationToken.None,Policy.TotalMs,new OperationGuard(()=>Check(budget,permit)))){
   Check(budget,permit);using(var response=http.Open(request,bounded)){
    // The permit is checked again after the body is read. A 401, a 403, or a 200 whose JSON object
    // has a revoked key marks the runtime revoked for good, with the parsed reason.
    var raw=Read(response,request,bounded);if(!permit.Valid())throw new InvalidOperationException("PERMIT_REQUIRED");if(response.Status==401||response.Status==403||response.Status==200&&IsRevokedTombstone(raw)){var rv=SourceDataCodec.ParseRevoked(raw);revoked=true;terminalFailure=new SourceDataRevokedException(rv.Reason);throw terminalFailure;}
    // A 409 counts as a changed body only if its problem document passes ParseChangedBody;
    // otherwise that FormatException propagates instead.
    if(response.Status==409){ParseChangedBody(raw);terminalFailure=new SourceDataChangedBodyException();throw terminalFailure;}
    if(response.Status!=200)throw new InvalidOperationException("S1_RECONCILE");
    // ParseAck receives the exact bytes sent, along with the envelope's id, cursor and row count
    // and this device and generation.
    var ack=SourceDataCodec.ParseAck(raw,request.Body,value.Id,device,generation,value.Cursor.ToString(CultureInfo.InvariantCulture),value.Rows);
    receipt=new IngestReceipt(ack.BatchId,binding,value.Cursor,ack.PayloadHash,null);
   }}
   // The receipt is published to issued only after a final permit and budget check, so a late
   // failure leaves nothing for Verify to accept.
   Check(budget,permit);issued=receipt;return receipt;
  }
 }
 /// <summary>
 /// Any JSON object containing a revoked key counts, whatever the key's value.
 /// </summary>
 static bool IsRevokedTombstone(byte[] bytes){var o=StrictJson.Parse(bytes,false)as Dictionary<string,object>;return o!=null&&o.ContainsKey("revoked");}
 /// <summary>
 /// Accepts only a closed problem object. It may have no keys beyond the eight listed, and must
 /// have six strings of up to 512 characters each, an integer status of 409, the reuse-mismatch
 /// code and retry_class terminal. retry_after is optional and must be between 0 and 120.
 /// </summary>
 static void ParseChangedBody(byte[] bytes){
  var o=StrictJson.Parse(bytes,false)as Dictionary<string,object>;if(o==null)throw new FormatException("PROBLEM_OBJECT");
  foreach(var key in o.Keys)if(Array.IndexOf(new string[]{"type","title","status","code","detail","instance","retry_class","retry_after"},key)<0)throw new FormatException("PROBLEM_CLOSED");
  foreach(var key in new string[]{"type","title","code","detail","instance","retry_class"}){object v;if(!o.TryGetValue(key,out v)||!(v is string)||((string)v).Length>512)throw new FormatException("PROBLEM_TEXT");}
  object s;long n;if(!o.TryGetValue("status",out s)||!(s is long)||(long)s!=409||(string)o["code"]!="IDEMPOTENCY_KEY_REUSE_MISMATCH"||(string)o["retry_class"]!="terminal")throw new FormatException("PROBLEM_MISMATCH");
  if(o.TryGetValue("retry_after",out s)&&(!(s is long)||(n=(long)s)<0||n>120))throw new FormatException("PROBLEM_RETRY");
 }
 /// <summary>
 /// Reference equality ties a receipt to the latest successful Send on this instance. A copy with
 /// equal fields, or a receipt from before the last Send began, is refused.
 /// </summary>
 public bool Verify(IngestReceipt receipt,DataEnvelope value,IControlPermit permit){lock(gate)return !revoked&&permit!=null&&permit.Valid()&&object.ReferenceEquals(issued,receipt)&&receipt!=null&&value!=null&&receipt.Id==value.Id&&receipt.Binding==value.Binding&&receipt.Cursor==value.Cursor&&receipt.PayloadHash==value.PayloadHash;}
 /// <summary>
 /// Bounds the response before any parsing: at most 64 header entries, no CR or LF in values, and a
 /// running size of name plus value plus 4 per entry, capped at HeaderBytes. A repeated header name
 /// fails, except Server, for which the first value is kept.
 /// </summary>
 static byte[] Read(WireResponse r,Request request,ControlTransport.Budget budget){
  if(!r.AuthenticatedTls||r.Url!=request.Url)throw new FormatException("TLS_ORIGIN");
  var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);int total=0;
  if(r.Headers.Count>64)throw new FormatException("HEADERS");
  foreach(var header in r.Headers){if(header.Key==null||header.Value==null||header.Value.IndexOf('\r')>=0||header.Value.IndexOf('\n')>=0)throw new FormatException("HEADER");total+=header.Key.Length+header.Value.Length+4;if(total>Policy.HeaderBytes)throw new FormatException("HEADER_CAP");if(headers.ContainsKey(header.Key)){if(string.Equals(header.Key,"Server",StringComparison.OrdinalIgnoreCase))continue;throw new FormatException("HEADER_CAP");}headers.Add(header.Key,header.Value);}
  // Plain JSON is always accepted; problem+json is accepted only on a 409.
  string contentType;if(!headers.TryGetValue("Content-Type",out contentType)||(contentType!="application/json"&&contentType!="application/json; charset=utf-8"&&(r.Status!=409||(contentType!="application/problem+json"&&contentType!="application/problem+json; charset=utf-8"))))throw new FormatException("S1_CONTENT_TYPE");
  // Compressed bodies are refused, as is a response that carries both Transfer-Encoding and
  // Content-Length.
  if(headers.ContainsKey("Content-Encoding")||headers.ContainsKey("Transfer-Encoding")&&headers.ContainsKey("Content-Length"))throw new FormatException("ENCODING");
  // NumberStyles.None accepts digits only, so a sign, spaces or a value over ResponseBytes fails.
  long declared=-1;string raw;if(headers.TryGetValue("Content-Length",out raw)&&(!long.TryParse(raw,NumberStyles.None,CultureInfo.InvariantCulture,out declared)||declared>Policy.ResponseBytes))throw new FormatException("LENGTH");
  // Each read asks for at most one byte past the cap, so an oversized body is detected without
  // buffering more. After 16384 bytes want is 1, and one more byte makes the length 16385 and
  // throws. Each read is waited on for up to ReadMs, and the response is aborted on timeout or
  // cancellation.
  using(var stream=new System.IO.MemoryStream()){var chunk=new byte[2048];while(true){int want=Math.Min(chunk.Length,Policy.ResponseBytes+1-(int)stream.Length);budget.Remaining(Policy.ReadMs);var handle=r.Body.BeginRead(chunk,0,want,null,null);budget.Wait(handle,Policy.ReadMs,r.Abort);int n=r.Body.EndRead(handle);if(n==0)break;stream.Write(chunk,0,n);if(stream.Length>Policy.ResponseBytes)throw new FormatException("BODY_CAP");}
  // A declared Content-Length must match the number of bytes actually received.
  if(declared>=0&&declared!=stream.Length)throw new FormatException("TRUNCATED");return stream.ToArray();}
 }
}
/// <summary>
/// Uses DPAPI in machine scope with fixed entropy, so the bytes unprotect on the same machine with
/// the same entropy and fail anywhere else.
/// </summary>
internal sealed class MachineDataProtector : IDataProtector {
 static readonly byte[] Entropy=Encoding.ASCII.GetBytes("Selnevan.SourceData.Checkpoint.v1");
 public byte[] Protect(byte[] b){return System.Security.Cryptography.ProtectedData.Protect(b,Entropy,System.Security.Cryptography.DataProtectionScope.LocalMachine);}
 public byte[] Unprotect(byte[] b){return System.Security.Cryptography.ProtectedData.Unprotect(b,Entropy,System.Security.Cryptography.DataProtectionScope.LocalMachine);}
}
internal abstract class ValidatedDataRootLease : IDisposable {
 int claimed;
 internal abstract void Validate();internal abstract void ValidateContext(string origin,string device,int generation,string binding);internal abstract byte[] Read(Budget budget,IControlPermit permit);internal abstract void Replace(byte[] encrypted,bool initialize,Budget budget,IControlPermit permit);public abstract void Dispose();
 /// <summary>
 /// Only one checkpoint can claim a lease; a second Claim throws.
 /// </summary>
 internal void Claim(){if(Interlocked.CompareExchange(ref claimed,1,0)!=0)throw new System.IO.IOException("ROOT_LEASE_REUSED");}
}
internal sealed class DurableDataCheckpoint : IAckCheckpoint, ITerminalDataCheckpoint, IDisposable {
 /// <summary>
 /// FrameSize is the version 2 frame: 4+4 header, 512 origin, 36 device, 4 generation, 64 binding,
 /// 8 cursor, 1+32 terminal, 1+36 id, 8 batch cursor, 4 rows, 4 length, 16384 body, 43 hash and a
 /// 32-byte SHA-256, totalling 17177. Version 3 adds a 64-byte scope.
 /// </summary>
 const int FrameSize=17177;readonly string root,path;readonly string origin,device,binding;readonly int generation;readonly IDataProtector protector;readonly string authorizationScope;readonly ValidatedDataRootLease rootLease;
 /// <summary>
 /// poison is set by any failed save or storage check. Together with closed, it makes every later
 /// call throw CHECKPOINT_HOLD.
 /// </summary>
 System.IO.FileStream lease;long cursor;DataEnvelope pending;string terminalReason=string.Empty;bool poison,closed;
 readonly object gate=new object();
 /// <summary>
 /// The lease is claimed before the try, and any later failure disposes this object and the lease
 /// with it. Opening loads and validates the stored frame; initializing writes an empty frame at
 /// cursor 0.
 /// </summary>
 DurableDataCheckpoint(ValidatedDataRootLease retained,string origin,string device,int generation,string binding,IDataProtector protector,IControlPermit permit,bool initialize,string scope){
  authorizationScope=scope;
  if(retained==null||permit==null||protector==null)throw new InvalidOperationException("VALIDATED_ROOT_AND_PERMIT_REQUIRED");
  retained.Claim();rootLease=retained;
  this.protector=protector;
  this.device=device;this.generation=generation;this.binding=binding;
  try{this.origin=new Policy(origin).Origin;
   if(device==null||new Guid(device).ToString("D")!=device||generation<1||string.IsNullOrEmpty(binding)||binding.Length>64)throw new FormatException("CHECKPOINT_CONTEXT");
   var budget=Budget.DataCycle();Live();Check(budget,permit);if(initialize)Save(0,null,string.Empty,budget,permit,true);else Load(budget,permit);
  }catch{Dispose();throw;}
 }
 /// <summary>
 /// In directory mode, the root and every ancestor must not be reparse points. checkpoint.lock is
 /// held open with FileShare.None for this object's lifetime, so a second instance cannot open the
 /// same root.
 /// </summary>
 DurableDataCheckpoint(string root,string origin,string device,int generation,string binding,IDataProtector protector,bool initialize){
  this.root=System.IO.Path.GetFullPath(root);path=System.IO.Path.Combine(this.root,"checkpoint.bin");
  this.origin=new Policy(origin).Origin;if(device==null||new Guid(device).ToString("D")!=device||generation<1||string.IsNullOrEmpty(binding)||binding.Length>64||protector==null)throw new FormatException("CHECKPOINT_CONTEXT");
  this.device=device;this.generation=generation;this.binding=binding;this.protector=protector;
  try{ValidatePaths();var lockPath=System.IO.Path.Combine(this.root,"checkpoint.lock");NoReparse(lockPath,false);lease=new System.IO.FileStream(lockPath,System.IO.FileMode.OpenOrCreate,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None);
   // Initializing refuses if a checkpoint or a leftover .tmp already exists. Opening refuses a
   // leftover .tmp rather than guess which copy is current.
   if(initialize){if(System.IO.File.Exists(path)||System.IO.File.Exists(path+".tmp"))throw new System.IO.IOException("ALREADY_INITIALIZED_OR_UNCERTAIN");Save(0,null,string.Empty,null,null,true);}
   else{if(System.IO.File.Exists(path+".tmp"))throw new System.IO.IOException("UNCERTAIN_TEMP_HOLD");Load(null,null);}
  }catch{Dispose();throw;}
 }
 /// <summary>
 /// Overloads without a permit or a source scope always throw. Only the full overload opens a
 /// checkpoint, using machine-scoped protection and a scope derived from mapping, consent and
 /// epoch.
 /// </summary>
 internal static DurableDataCheckpoint OpenProduction(ValidatedDataRootLease rootLease,string origin,string device,int generation,string binding){throw new InvalidOperationException("SOURCE_PERMIT_REQUIRED");}
 internal static DurableDataCheckpoint OpenProduction(ValidatedDataRootLease rootLease,string origin,string device,int generation,string binding,IControlPermit permit,bool initialize){throw new InvalidOperationException("SOURCE_SCOPE_REQUIRED");}
 internal static DurableDataCheckpoint OpenProduction(ValidatedDataRootLease rootLease,string origin,string device,int generation,string binding,IControlPermit permit,bool initialize,string mapping,long consent,long epoch){return new DurableDataCheckpoint(rootLease,origin,device,generation,binding,new MachineDataProtector(),permit,initialize,Scope(origin,device,generation,binding,mapping,consent,epoch));}
 /// <summary>
 /// BinaryWriter length-prefixes each string, so adjacent fields cannot run together, and the
 /// strict UTF-8 encoder throws on invalid surrogates. The hash is later written into a 64-byte
 /// ASCII field, so it must fit there.
 /// </summary>
 internal static string Scope(string origin,string device,int generation,string binding,string mapping,long consent,long epoch){if(string.IsNullOrEmpty(mapping)||mapping.Length>128||consent<1||epoch<1)throw new FormatException("CHECKPOINT_SOURCE_SCOPE");using(var ms=new System.IO.MemoryStream())using(var w=new System.IO.BinaryWriter(ms,new UTF8Encoding(false,true))){w.Write("Selnevan.SourceData.Authorization.1");w.Write(origin);w.Write(device);w.Write(generation);w.Write(binding);w.Write(mapping);w.Write(consent);w.Write(epoch);w.Flush();return Product.Hash(ms.ToArray());}}
 /// <summary>
 /// Recomputes the scope from the arguments and refuses if it differs from the scope this
 /// checkpoint was opened with, or if it was opened without one.
 /// </summary>
 internal void RequireScope(string mapping,long consent,long epoch){lock(gate){Live();if(authorizationScope==null||authorizationScope!=Scope(origin,device,generation,binding,mapping,consent,epoch))throw new System.IO.IOException("CHECKPOINT_SCOPE_HOLD");}}
 /// <summary>
 /// A missing path passes unless required is true; an existing reparse point always fails.
 /// </summary>
 static void NoReparse(string p,bool required){try{if((System.IO.File.GetAttributes(p)&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.IO.IOException("REPARSE_REFUSED");}catch(System.IO.FileNotFoundException){if(required)throw;}catch(System.IO.DirectoryNotFoundException){if(required)throw;}}
 /// <summary>
 /// Walks from the root up to the volume root, where GetDirectoryName returns null. Each path must
 /// exist and must not be a reparse point.
 /// </summary>
 void ValidatePaths(){for(var p=root;p!=null;p=System.IO.Path.GetDirectoryName(p))NoReparse(p,true);if(!System.IO.Directory.Exists(root))throw new System.IO.IOException("ROOT_REQUIRED");NoReparse(path,false);NoReparse(path+".tmp",false);}
 /// <summary>
 /// Runs at the start of every public call. Lease mode revalidates the lease before and after the
 /// context check; directory mode rechecks the paths.
 /// </summary>
 void Live(){if(closed||poison)throw new System.IO.IOException("CHECKPOINT_HOLD");if(rootLease!=null){rootLease.Validate();rootLease.ValidateContext(origin,device,generation,binding);rootLease.Validate();}else ValidatePaths();}
 static void Check(Budget b,IControlPermit permit){if(b!=null)b.Check();if(permit!=null&&!permit.Valid())throw new System.IO.IOException("PERMIT_REQUIRED");}
 public long Cursor{get{lock(gate){Live();return cursor;}}}
 public DataEnvelope Pending{get{lock(gate){Live();return pending;}}}
 /// <summary>
 /// Writes text zero-padded to a fixed width. The ASCII round trip rejects non-ASCII characters,
 /// which the encoder would otherwise turn into question marks. NUL is refused because it marks the
 /// end of the field on reading.
 /// </summary>
 static void Field(System.IO.BinaryWriter w,string text,int width){var b=Encoding.ASCII.GetBytes(text);if(b.Length>width||Encoding.ASCII.GetString(b)!=text||text.IndexOf('\0')>=0)throw new System.IO.IOException("FIELD");w.Write(b);w.Write(new byte[width-b.Length]);}
 /// <summary>
 /// Reads up to the first NUL. Every byte after it must be zero, and every byte before it must be
 /// printable non-space ASCII. "abc" in width 5 is 61 62 63 00 00; an empty field is all zeros.
 /// </summary>
 static string Field(System.IO.BinaryReader r,int width){var raw=r.ReadBytes(width);if(raw.Length!=width)throw new System.IO.IOException("TRUNCATED");int len=Array.IndexOf(raw,(byte)0);if(len<0)len=width;for(int i=len;i<width;i++)if(raw[i]!=0)throw new System.IO.IOException("PADDING");for(int i=0;i<len;i++)if(raw[i]<33||raw[i]>126)throw new System.IO.IOException("ASCII");return Encoding.ASCII.GetString(raw,0,len);}
 public bool IsTerminal{get{lock(gate){Live();return terminalReason!=string.Empty;}}}
 public string TerminalReason{get{lock(gate){Live();return terminalReason;}}}
 /// <summary>
 /// These are the only reasons a terminal frame may carry; Load rejects any other.
 /// </summary>
 static bool ClosedReason(string reason){return reason=="revoked"||reason=="consent_revoked"||reason=="health_required"||reason=="lease_expired"||reason=="IDEMPOTENCY_KEY_REUSE_MISMATCH";}
 byte[] Encode(long next,DataEnvelope value,string reason){
  using(var ms=new System.IO.MemoryStream())using(var w=new System.IO.BinaryWriter(ms)){
   // Version 2 frames have no scope field; version 3 frames carry the 64-byte authorization scope
   // first.
   w.Write(0x31444353);w.Write(authorizationScope==null?2:3);if(authorizationScope!=null)Field(w,authorizationScope,64);Field(w,origin,512);Field(w,device,36);w.Write(generation);Field(w,binding,64);w.Write(next);w.Write((byte)(reason==string.Empty?0:1));Field(w,reason,32);
   // The body is padded to 16384 bytes so the frame size never depends on the payload. A SHA-256
   // of everything written so far is then appended.
   w.Write((byte)(value==null?0:1));Field(w,value==null?string.Empty:value.Id,36);w.Write(value==null?0L:value.Cursor);w.Write(value==null?0:value.Rows);var body=value==null?new byte[0]:value.CopyBytes();w.Write(body.Length);w.Write(body);w.Write(new byte[16384-body.Length]);Field(w,value==null?string.Empty:value.PayloadHash,43);w.Flush();var unsigned=ms.ToArray();using(var h=System.Security.Cryptography.SHA256.Create())w.Write(h.ComputeHash(unsigned));w.Flush();return ms.ToArray();
  }
 }
 /// <summary>
 /// Compares every byte without stopping at the first difference; only the lengths are compared
 /// early.
 /// </summary>
 static bool Equal(byte[] a,byte[] b){if(a.Length!=b.Length)return false;int d=0;for(int i=0;i<a.Length;i++)d|=a[i]^b[i];return d==0;}
 byte[] Load(Budget budget,IControlPermit permit){
  Live();Check(budget,permit);byte[] raw;
  // In either storage mode the protected bytes must be between 1 and 65536 long. The file is read
  // in a loop because one Read may return fewer bytes than asked.
  if(rootLease!=null){Live();Check(budget,permit);raw=rootLease.Read(budget,permit);Live();Check(budget,permit);if(raw==null||raw.Length<1||raw.Length>65536)throw new System.IO.IOException("CHECKPOINT_CAP");}
  else{using(var f=new System.IO.FileStream(path,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.None)){if(f.Length<1||f.Length>65536)throw new System.IO.IOException("CHECKPOINT_CAP");raw=new byte[(int)f.Length];int off=0;while(off<raw.Length){Check(budget,permit);int n=f.Read(raw,off,raw.Length-off);Check(budget,permit);if(n==0)throw new System.IO.IOException("TRUNCATED");off+=n;}}}
  var plain=protector.Unprotect(raw);if(plain==null||plain.Length!=FrameSize+(authorizationScope==null?0:64))throw new System.IO.IOException("FRAME_SIZE");
  // Checks every decoded field: the context must match, and a terminal flag is allowed only with a
  // permitted reason and a pending envelope. A pending envelope's cursor must equal the committed
  // cursor plus its rows (next 100 with 20 rows requires 120), and its payload hash must match.
  using(var ms=new System.IO.MemoryStream(plain))using(var r=new System.IO.BinaryReader(ms)){if(r.ReadInt32()!=0x31444353||r.ReadInt32()!=(authorizationScope==null?2:3)||(authorizationScope!=null&&Field(r,64)!=authorizationScope||Field(r,512)!=origin||Field(r,36)!=device||r.ReadInt32()!=generation||Field(r,64)!=binding))throw new System.IO.IOException("CONTEXT_MISMATCH");var next=r.ReadInt64();var flag=r.ReadByte();var reason=Field(r,32);if(flag>1||(flag==0?reason!=string.Empty:!ClosedReason(reason)))throw new System.IO.IOException("TERMINAL_FRAME");var has=r.ReadByte();var id=Field(r,36);var batchCursor=r.ReadInt64();var rows=r.ReadInt32();var length=r.ReadInt32();if(next<0||has>1||(flag==1&&has!=1)||length<0||length>16384)throw new System.IO.IOException("FRAME");var padded=r.ReadBytes(16384);var hashText=Field(r,43);DataEnvelope candidate=null;if(has==1){var body=new byte[length];Buffer.BlockCopy(padded,0,body,0,length);candidate=new DataEnvelope(id,binding,batchCursor,rows,body);if(batchCursor!=next+rows||hashText!=candidate.PayloadHash)throw new System.IO.IOException("PENDING_MISMATCH");}else if(length!=0||batchCursor!=0||rows!=0||id!=string.Empty||hashText!=string.Empty)throw new System.IO.IOException("EMPTY_PENDING");
   // Re-encoding the decoded values and comparing whole frames catches anything the field checks
   // miss, including nonzero body padding and a wrong trailing SHA-256. In-memory state changes
   // only after this check passes.
   var canonical=Encode(next,candidate,reason);if(!Equal(plain,canonical))throw new System.IO.IOException("CORRUPT");Check(budget,permit);cursor=next;pending=candidate;terminalReason=reason;return plain;
  }
 }
 /// <summary>
 /// Save never sets cursor, pending or terminalReason itself; they change only when the readback
 /// Load succeeds. Any failure poisons the checkpoint.
 /// </summary>
 void Save(long next,DataEnvelope value,string reason,Budget budget,IControlPermit permit,bool initialize){
  try{Live();Check(budget,permit);var plain=Encode(next,value,reason);var wrapped=protector.Protect(plain);if(wrapped==null||wrapped.Length<1||wrapped.Length>65536)throw new System.IO.IOException("PROTECT_CAP");
   if(rootLease!=null){Live();Check(budget,permit);rootLease.Replace(wrapped,initialize,budget,permit);Live();Check(budget,permit);}
   else{using(var f=new System.IO.FileStream(path+".tmp",System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){Check(budget,permit);f.Write(wrapped,0,wrapped.Length);Check(budget,permit);f.Flush(true);}Live();Check(budget,permit);if(initialize)System.IO.File.Move(path+".tmp",path);else System.IO.File.Replace(path+".tmp",path,null);}
   if(!Equal(plain,Load(budget,permit)))throw new System.IO.IOException("READBACK");
  }catch{poison=true;throw;}
 }
 /// <summary>
 /// Before any change, the stored frame must still encode exactly the in-memory state; a difference
 /// poisons the checkpoint.
 /// </summary>
 void ValidateCurrent(Budget budget,IControlPermit permit){try{var expected=Encode(cursor,pending,terminalReason);if(!Equal(expected,Load(budget,permit)))throw new System.IO.IOException("CHECKPOINT_CHANGED");}catch{poison=true;throw;}}
 /// <summary>
 /// Stages one envelope while none is pending and nothing is terminal, leaving the committed cursor
 /// unchanged. The envelope's cursor must equal the committed cursor plus its rows: 100 plus 20
 /// rows needs 120.
 /// </summary>
 public void Stage(DataEnvelope value,Budget budget,IControlPermit permit){
  lock(gate){Live();if(permit==null)throw new System.IO.IOException("PERMIT_REQUIRED");ValidateCurrent(budget,permit);if(terminalReason!=string.Empty)throw new System.IO.IOException("TERMINAL_HOLD");if(value==null||pending!=null||value.Binding!=binding||value.Cursor!=cursor+value.Rows)throw new System.IO.IOException("STAGE_SCOPE");Save(cursor,value,string.Empty,budget,permit,false);}
 }
 /// <summary>
 /// The envelope must match the pending one by id, cursor and payload hash. The cursor then
 /// advances to the envelope's cursor and pending is cleared.
 /// </summary>
 public void Commit(DataEnvelope value,Budget budget,IControlPermit permit){
  lock(gate){Live();if(permit==null)throw new System.IO.IOException("PERMIT_REQUIRED");ValidateCurrent(budget,permit);if(terminalReason!=string.Empty)throw new System.IO.IOException("TERMINAL_HOLD");if(pending==null||value==null||value.Binding!=binding||value.Id!=pending.Id||value.Cursor!=pending.Cursor||value.PayloadHash!=pending.PayloadHash)throw new System.IO.IOException("COMMIT_SCOPE");Save(value.Cursor,null,string.Empty,budget,permit,false);}
 }
 /// <summary>
 /// Records a terminal reason and keeps the pending envelope. Repeating the same reason does
 /// nothing, a different reason throws, and holding with nothing pending is refused.
 /// </summary>
 public void HoldTerminal(string reason,Budget budget,IControlPermit permit){
  lock(gate){Live();if(budget==null||permit==null)throw new System.IO.IOException("PERMIT_AND_BUDGET_REQUIRED");Check(budget,permit);if(!ClosedReason(reason))throw new System.IO.IOException("TERMINAL_REASON");ValidateCurrent(budget,permit);if(terminalReason!=string.Empty){if(terminalReason!=reason)throw new System.IO.IOException("TERMINAL_IMMUTABLE");return;}if(pending==null)throw new System.IO.IOException("TERMINAL_PENDING_REQUIRED");Save(cursor,pending,reason,budget,permit,false);}
 }
 /// <summary>
 /// A second call does nothing. Releases the root lease or the lock file, after which every call
 /// fails in Live.
 /// </summary>
 public void Dispose(){lock(gate){if(closed)return;closed=true;if(rootLease!=null)rootLease.Dispose();if(lease!=null){lease.Dispose();lease=null;}}}
}
}
