/*
 * Runs two parallel local servers, one for drain requests and one for health requests, each made
 * of a Windows acceptor, a dispatcher and a polling host. A host's Tick asks its acceptor for one
 * connection, hands it to the dispatcher and records the outcome in a volatile state that readers
 * can poll. The host is also the operation guard passed to UpdateStorage.Admit between steps, so a
 * stop request or a failed admission check aborts the work in progress. HealthProtocol fixes the
 * binary request and reply layout, and JournalPolicy carries a time-bounded grant that callers
 * validate and compare.
 */
using System;
using System.IO;
using System.Threading;
using Selnevan.Bridge.Updates;
namespace Selnevan.Bridge.Activation { internal sealed class WindowsDrainAcceptor:IDrainServerAcceptor {
 private readonly IHealthClientAuthority clients;
 internal WindowsDrainAcceptor(IHealthClientAuthority authority){clients=authority;}
 /// <summary>
 /// Refuses a connection unless a client authority is configured and the current pipe peer has the
 /// worker identity, re-admitting the guard before and after that identity check.
 /// </summary>
 public IDrainServerConnection Accept(IOperationGuard guard){if(clients==null)throw new IOException("DRAIN_CLIENT_AUTHORITY_REQUIRED");UpdateStorage.Admit(guard);if(!StageIdentity.Worker(WindowsStagePipe.CurrentPeer()))throw new IOException("DRAIN_WORKER_IDENTITY_REQUIRED");UpdateStorage.Admit(guard);return WindowsDrainServer.Accept(clients,guard);}}
internal sealed class DrainServerHost:IOperationGuard,IDisposable {
 private readonly IDrainServerAcceptor acceptor; private readonly DrainServerDispatcher dispatcher; private readonly IOperationGuard admission;
 /// <summary>
 /// stopped and busy are 0/1 flags changed only through Interlocked; busy keeps Tick and Dispose
 /// from running at the same time.
 /// </summary>
 private int stopped; private int busy; private volatile HealthHostState state; private volatile string lastFault=string.Empty;
 /// <summary>
 /// If any dependency is null the host starts in Stopped, so Check is false from the start and Tick
 /// returns without doing anything.
 /// </summary>
 internal DrainServerHost(IDrainServerAcceptor transport,IWorkerDrainSource source,IOperationGuard permit){acceptor=transport;admission=permit;dispatcher=source==null?null:new DrainServerDispatcher(new WorkerDrainPublisher(source));state=transport==null||source==null||permit==null?HealthHostState.Stopped:HealthHostState.Idle;}
 internal string LastFault{get{return lastFault;}} private static string Token(Exception e){return DiagnosticCode.Token(e);}
 internal HealthHostState State{get{return state;}}
 /// <summary>
 /// stopped is read both first and last, so a stop requested while admission.Check() runs still
 /// makes the result false; any exception also yields false.
 /// </summary>
 public bool Check(){try{return Interlocked.CompareExchange(ref stopped,0,0)==0&&state!=HealthHostState.Hold&&state!=HealthHostState.Stopped&&admission!=null&&admission.Check()&&Interlocked.CompareExchange(ref stopped,0,0)==0;}catch{return false;}}
 internal void RequestStop(){Interlocked.Exchange(ref stopped,1);}
 private bool Stopping(){return Interlocked.CompareExchange(ref stopped,0,0)!=0;}
 /// <summary>
 /// A Tick that overlaps another returns at once. Hold and Stopped are terminal, since nothing here
 /// sets another state after them. Once the dispatcher receives the connection, it owns it:
 /// clearing the local variable first means the finally block disposes it only if something between
 /// Accept and the hand-off threw. An exception while stopping counts as a normal stop, not as a
 /// fault.
 /// </summary>
 internal void Tick(){if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;IDrainServerConnection connection=null;try{if(state==HealthHostState.Hold||state==HealthHostState.Stopped)return;if(Stopping()){state=HealthHostState.Stopped;return;}UpdateStorage.Admit(this);state=HealthHostState.Serving;connection=acceptor.Accept(this);UpdateStorage.Admit(this);if(connection==null){state=HealthHostState.Idle;return;}IDrainServerConnection accepted=connection;connection=null;bool served=dispatcher.Serve(accepted,this);state=served?HealthHostState.Served:HealthHostState.Refused;if(!served)lastFault="DRAIN_SERVE_REFUSED_"+(Stopping()?"STOPPING":"LIVE");}catch(Exception e){if(Stopping())state=HealthHostState.Stopped;else{state=HealthHostState.Hold;lastFault=Token(e);}}finally{if(connection!=null){try{connection.Dispose();}catch(Exception e){if(!Stopping()){state=HealthHostState.Hold;lastFault=Token(e);}}}Interlocked.Exchange(ref busy,0);}}
 /// <summary>
 /// Polls about once a second until Check fails, cancellation fires or a Tick ends in Hold. The
 /// finally block requests a stop, so Check is false afterwards.
 /// </summary>
 internal void Run(CancellationToken cancellation){using(cancellation.Register(RequestStop)){try{while(Check()&&!cancellation.IsCancellationRequested){Tick();if(state==HealthHostState.Hold)break;cancellation.WaitHandle.WaitOne(1000);}}finally{RequestStop();}}}
 /// <summary>
 /// Throws if a Tick holds busy rather than waiting for it. A Hold state is kept so that the fault
 /// stays visible.
 /// </summary>
 public void Dispose(){RequestStop();if(Interlocked.CompareExchange(ref busy,1,0)!=0)throw new IOException("DRAIN_HOST_BUSY_DRAIN");try{if(state!=HealthHostState.Hold&&state!=HealthHostState.Stopped)state=HealthHostState.Stopped;}finally{Interlocked.Exchange(ref busy,0);}}}
/// <summary>
/// Both the constructor and the getter clone the 32-byte challenge, so the caller and this object
/// never share the array.
/// </summary>
internal sealed class HealthRequest { internal readonly Image Image; private readonly byte[] nonce; internal HealthRequest(Image image,byte[] challenge){ if (image==null || challenge==null || challenge.Length!=32) throw new IOException("HEALTH_REQUEST"); Image=image; nonce=(byte[])challenge.Clone(); } internal byte[] Challenge { get { return (byte[])nonce.Clone(); } } }
internal static class HealthProtocol {
 /// <summary>
 /// The request has three 4-byte ints, a 32-byte hash, two 8-byte values and a 32-byte challenge:
 /// 12+32+16+32 = 92. The reply adds a 4-byte status, giving 96.
 /// </summary>
 internal const int RequestSize=92; internal const int ReplySize=96; private const int RequestMagic=0x31485142; private const int ReplyMagic=0x31485242;
 /// <summary>
 /// Format number 1 follows the magic. Image.Hash must hold at least 64 hex characters; each pair
 /// becomes one byte, so "0a" is written as 10.
 /// </summary>
 private static void Write(BinaryWriter w,int magic,Image image,byte[] challenge){ w.Write(magic); w.Write(1); w.Write((int)image.Slot); for(int index=0;index<32;index++)w.Write(Convert.ToByte(image.Hash.Substring(index*2,2),16)); w.Write(image.Version); w.Write(image.Security); w.Write(challenge);} 
 /// <summary>
 /// The hash bytes are turned back into lowercase hex without dashes, so a hash that went through
 /// Write comes back as the same lowercase string.
 /// </summary>
 private static HealthRequest Read(BinaryReader r,int magic){ if(r.ReadInt32()!=magic||r.ReadInt32()!=1)throw new IOException("HEALTH_PROFILE"); Slot slot=(Slot)r.ReadInt32(); byte[] hash=r.ReadBytes(32); if(hash.Length!=32)throw new IOException("HEALTH_SHORT"); long version=r.ReadInt64(),security=r.ReadInt64(); byte[] challenge=r.ReadBytes(32); return new HealthRequest(new Image(slot,BitConverter.ToString(hash).Replace("-",string.Empty).ToLowerInvariant(),version,security),challenge); }
 internal static byte[] EncodeRequest(HealthRequest request){if(request==null)throw new IOException("HEALTH_REQUEST");using(MemoryStream body=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(body)){Write(w,RequestMagic,request.Image,request.Challenge);w.Flush();return body.ToArray();}}}
 /// <summary>
 /// Only exact 92-byte input is accepted, so the fixed-size reads after the length check cannot run
 /// past the end.
 /// </summary>
 internal static HealthRequest DecodeRequest(byte[] bytes){if(bytes==null||bytes.Length!=RequestSize)throw new IOException("HEALTH_SIZE");using(BinaryReader r=new BinaryReader(new MemoryStream(bytes,false)))return Read(r,RequestMagic);}
 /// <summary>
 /// The reply repeats the request's image and challenge ahead of the status, so the reply body
 /// starts with the same fields as the request, under the reply magic.
 /// </summary>
 internal static byte[] EncodeReply(HealthRequest request,Health result){if(request==null||(result!=Health.Healthy&&result!=Health.Failed&&result!=Health.Unknown))throw new IOException("HEALTH_STATUS");using(MemoryStream body=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(body)){Write(w,ReplyMagic,request.Image,request.Challenge);w.Write((int)result);w.Flush();return body.ToArray();}}}
 /// <summary>
 /// The status is checked against the same three values that EncodeReply allows, and anything else
 /// is rejected.
 /// </summary>
 internal static HealthReply DecodeReply(byte[] bytes){if(bytes==null||bytes.Length!=ReplySize)throw new IOException("HEALTH_SIZE");using(BinaryReader r=new BinaryReader(new MemoryStream(bytes,false))){HealthRequest request=Read(r,ReplyMagic);Health result=(Health)r.ReadInt32();if(result!=Health.Healthy&&result!=Health.Failed&&result!=Health.Unknown)throw new IOException("HEALTH_STATUS");return new HealthReply(request.Image,request.Challenge,result);}}
}
internal sealed class WorkerHealthObservation { internal readonly Image Image; internal readonly Health Result; internal WorkerHealthObservation(Image image,Health result){ if(image==null||(result!=Health.Healthy&&result!=Health.Failed&&result!=Health.Unknown))throw new IOException("HEALTH_OBSERVATION"); Image=image; Result=result; } }
/// <summary>
/// Decodes the request, reads the worker's observation, requires the same image and a current
/// observation, encodes, then checks the observation is still current, because it may change while
/// encoding. Every failure throws, with guard admission between the steps.
/// </summary>
internal sealed class WorkerHealthPublisher { private readonly IWorkerHealthSource source; internal WorkerHealthPublisher(IWorkerHealthSource value){source=value;} internal byte[] Reply(byte[] bytes,IOperationGuard guard){ HealthRequest request=HealthProtocol.DecodeRequest(bytes); UpdateStorage.Admit(guard); if(source==null)throw new IOException("HEALTH_SOURCE_MISSING"); WorkerHealthObservation observed=source.Read(); UpdateStorage.Admit(guard); if(observed==null||!observed.Image.Same(request.Image)||!source.Current(observed))throw new IOException("HEALTH_CUSTODY"); UpdateStorage.Admit(guard); byte[] reply=HealthProtocol.EncodeReply(request,observed.Result); if(!source.Current(observed))throw new IOException("HEALTH_CHANGED"); UpdateStorage.Admit(guard); return reply; } }
internal sealed class HealthServerDispatcher {
 private readonly WorkerHealthPublisher publisher; private int busy;
 internal HealthServerDispatcher(WorkerHealthPublisher source){publisher=source;}
 internal bool Serve(IHealthServerConnection connection,IOperationGuard guard){
  // A concurrent Serve throws here instead of waiting, and the host counts that throw as a fault.
  if(Interlocked.CompareExchange(ref busy,1,0)!=0)throw new IOException("HEALTH_SERVER_BUSY");
  bool result=false;
  try{
   if(connection==null||publisher==null)throw new IOException("HEALTH_SERVER_UNCONFIGURED");
   UpdateStorage.Admit(guard);
   // The connection is checked for currency around each read, publish and write step, so a client
   // change at any point aborts the exchange.
   if(!connection.Current(guard))throw new IOException("HEALTH_CLIENT");
   byte[] request=connection.ReadRequest(guard);
   UpdateStorage.Admit(guard);
   if(!connection.Current(guard))throw new IOException("HEALTH_CLIENT_CHANGED");
   byte[] reply=publisher.Reply(request,guard);
   if(!connection.Current(guard))throw new IOException("HEALTH_CLIENT_CHANGED");
   UpdateStorage.Admit(guard);
   connection.WriteReply(reply,guard);
   UpdateStorage.Admit(guard);
   // Success means the write finished and the connection is still current afterwards.
   result=connection.Current(guard);
  }catch{
   result=false;
  }finally{
   // The dispatcher always disposes the connection, and a dispose failure turns a success into
   // false.
   try{if(connection!=null)connection.Dispose();}catch{result=false;}
   Interlocked.Exchange(ref busy,0);
  }
  return result;
 }
}
internal sealed class WindowsHealthAcceptor:IHealthServerAcceptor {
 private readonly IHealthClientAuthority clients;
 internal WindowsHealthAcceptor(IHealthClientAuthority authority){clients=authority;}
 /// <summary>
 /// Works like the drain acceptor, with health-specific error codes and server.
 /// </summary>
 public IHealthServerConnection Accept(IOperationGuard guard){if(clients==null)throw new IOException("HEALTH_CLIENT_AUTHORITY_REQUIRED");UpdateStorage.Admit(guard);if(!StageIdentity.Worker(WindowsStagePipe.CurrentPeer()))throw new IOException("HEALTH_WORKER_IDENTITY_REQUIRED");UpdateStorage.Admit(guard);return WindowsHealthServer.Accept(clients,guard);}}
/// <summary>
/// Mirrors DrainServerHost for health connections. The only difference is that a refused serve
/// records one fixed fault code with no stopping or live suffix.
/// </summary>
internal sealed class HealthServerHost:IOperationGuard,IDisposable {
 private readonly IHealthServerAcceptor acceptor;
 private readonly HealthServerDispatcher dispatcher;
 private readonly IOperationGuard admission;
 private int stopped; private int busy; private volatile HealthHostState state; private volatile string lastFault=string.Empty;
 internal HealthServerHost(IHealthServerAcceptor transport,IWorkerHealthSource source,IOperationGuard permit){acceptor=transport;admission=permit;dispatcher=source==null?null:new HealthServerDispatcher(new WorkerHealthPublisher(source));state=transport==null||source==null||permit==null?HealthHostState.Stopped:HealthHostState.Idle;}
 internal string LastFault{get{return lastFault;}}
 private static string Token(Exception e){return DiagnosticCode.Token(e);}
 internal HealthHostState State{get{return state;}}
 public bool Check(){try{return Interlocked.CompareExchange(ref stopped,0,0)==0&&state!=HealthHostState.Hold&&state!=HealthHostState.Stopped&&admission!=null&&admission.Check()&&Interlocked.CompareExchange(ref stopped,0,0)==0;}catch{return false;}}
 internal void RequestStop(){Interlocked.Exchange(ref stopped,1);}
 private bool Stopping(){return Interlocked.CompareExchange(ref stopped,0,0)!=0;}
 /// <summary>
 /// Tick rules here are the same as in the drain host: overlap returns at once, and the connection
 /// is disposed here only if the hand-off to the dispatcher was never reached.
 /// </summary>
 internal void Tick(){if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;IHealthServerConnection connection=null;try{if(state==HealthHostState.Hold||state==HealthHostState.Stopped)return;if(Stopping()){state=HealthHostState.Stopped;return;}UpdateStorage.Admit(this);state=HealthHostState.Serving;connection=acceptor.Accept(this);UpdateStorage.Admit(this);if(connection==null){state=HealthHostState.Idle;return;}IHealthServerConnection accepted=connection;connection=null;bool served=dispatcher.Serve(accepted,this);state=served?HealthHostState.Served:HealthHostState.Refused;if(!served)lastFault="HEALTH_SERVE_REFUSED";}catch(Exception e){if(Stopping())state=HealthHostState.Stopped;else{state=HealthHostState.Hold;lastFault=Token(e);}}finally{if(connection!=null){try{connection.Dispose();}catch(Exception e){if(!Stopping()){state=HealthHostState.Hold;lastFault=Token(e);}}}Interlocked.Exchange(ref busy,0);}}
 internal void Run(CancellationToken cancellation){using(cancellation.Register(RequestStop)){try{while(Check()&&!cancellation.IsCancellationRequested){Tick();if(state==HealthHostState.Hold)break;cancellation.WaitHandle.WaitOne(1000);}}finally{RequestStop();}}}
 public void Dispose(){RequestStop();if(Interlocked.CompareExchange(ref busy,1,0)!=0)throw new IOException("HEALTH_HOST_BUSY_DRAIN");try{if(state!=HealthHostState.Hold&&state!=HealthHostState.Stopped)state=HealthHostState.Stopped;}finally{Interlocked.Exchange(ref busy,0);}}
}
/// <summary>
/// Mutable grant fields that callers fill in before calling Validate.
/// </summary>
internal sealed class JournalPolicy { internal string Installation; internal string Binding; internal long Revision; internal long Consent; internal long Epoch; internal long Floor; internal long MinimumSequence; internal long MinimumRevision; internal long Now; internal long ValidUntil; internal bool Allowed;
 /// <summary>
 /// A shallow clone; every field is a value or an immutable string, so changing the copy's fields
 /// leaves the source unchanged.
 /// </summary>
 internal JournalPolicy Copy(){ return (JournalPolicy)MemberwiseClone(); }
 /// <summary>
 /// The validity window must be positive and at most 86400 units: with Now=1000, ValidUntil=87400
 /// passes and 87401 fails. Allowed must be true.
 /// </summary>
 internal void Validate(){ if(!EvidenceAnchor.Token(Installation)||!EvidenceAnchor.Token(Binding)||Revision<1||Consent<1||Epoch<1||Floor<1||MinimumSequence<0||MinimumRevision<0||Now<1||ValidUntil<=Now||ValidUntil-Now>86400||!Allowed)throw new IOException("JOURNAL_CURRENT_UNAVAILABLE"); }
 /// <summary>
 /// Now is left out, so the same grant read at two moments still matches. Only the argument's
 /// Allowed flag is checked.
 /// </summary>
 internal bool SameGrant(JournalPolicy p){ return p!=null && Installation==p.Installation && Binding==p.Binding && Revision==p.Revision && Consent==p.Consent && Epoch==p.Epoch && Floor==p.Floor && MinimumSequence==p.MinimumSequence && MinimumRevision==p.MinimumRevision && ValidUntil==p.ValidUntil && p.Allowed; }
}
/// <summary>
/// A source that returns null for both the policy and the installed seed.
/// </summary>
internal sealed class UnconfiguredJournalSource:IJournalSource { public JournalPolicy Read(){return null;} public State InstalledSeed(){return null;} }
}
