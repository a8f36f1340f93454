using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Selnevan.Bridge.Activation;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge {
/// <summary>
/// The worker's client of the helper authority broker. It connects once, on first use, and only to
/// a server in session 0 whose process runs the pinned helper image under the helper service
/// identity; every Current and Exchange re-proves that same server. Off Windows it refuses.
/// </summary>
internal sealed class WindowsAuthorityChannel : IAuthorityBrokerChannel {
 [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe,out uint processId);
 [DllImport("kernel32.dll",SetLastError=true)] private static extern bool GetNamedPipeServerSessionId(SafePipeHandle pipe,out uint sessionId);
 private readonly Image helper;
 private readonly IControlPermit permit;
 private NamedPipeClientStream pipe;
 private WindowsPeerProcess process;
 private IImagePin pin;
 private uint pid;
 private bool held,closed;
 internal WindowsAuthorityChannel(Image helper,IControlPermit permit){
  if (!WindowsAcl.IsWindows) throw new IOException("AUTHORITY_WINDOWS_REQUIRED");
  if (helper==null || permit==null) throw new IOException("AUTHORITY_CHANNEL_INPUT");
  this.helper=helper;this.permit=permit;
 }
 private void Admit(IOperationGuard guard){
  if (held || closed || !permit.Valid()) throw new IOException("AUTHORITY_CHANNEL_HOLD");
  UpdateStorage.Admit(guard);
 }
 /// <summary>
 /// Connects within 3000 ms, then proves the server before any request byte is sent.
 /// </summary>
 private void Connect(IOperationGuard guard){
  if (pipe!=null) return;
  bool connected=false;
  try{
   // Anonymous impersonation keeps the server from acting as the worker. The explicit rights
   // 0x12019B are those the server's rule grants; InOut would also ask FILE_APPEND_DATA.
   pipe=new NamedPipeClientStream(".","Selnevan.Bridge.Authority.v1",(PipeAccessRights)0x12019B,PipeOptions.None,TokenImpersonationLevel.Anonymous,HandleInheritability.None);
   pipe.Connect(3000);
   connected=true;
   pipe.ReadMode=PipeTransmissionMode.Message;
   Admit(guard);
   uint session;
   if (!GetNamedPipeServerSessionId(pipe.SafePipeHandle,out session) || session!=0) throw new IOException("AUTHORITY_SERVER_SESSION");
   if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle,out pid) || pid==0) throw new IOException("AUTHORITY_SERVER_PID");
   // The process is held open by handle, so its id cannot be reused while the channel lasts.
   process=new WindowsPeerProcess(pid,PermanentRoot.Resolve()+@"\BridgeStage.exe","AUTHORITY_SERVER");
   pin=WindowsImages.OpenHelper(helper);
   if (!StageIdentity.Helper(process.Peer())) throw new IOException("AUTHORITY_SERVER_IDENTITY");
   Same();
  }catch{
   // A helper that is not (yet) serving leaves the channel unconnected, so a later use may try
   // again; a server that fails its proof holds the channel.
   CloseOnly.Try(pin);CloseOnly.Try(process);CloseOnly.Try(pipe);pin=null;process=null;pipe=null;
   if (connected) held=true;
   throw;
  }
 }
 private void Same(){
  uint now;
  if (!pipe.IsConnected || !GetNamedPipeServerProcessId(pipe.SafePipeHandle,out now) || now!=pid || !process.Running()) throw new IOException("AUTHORITY_SERVER_CHANGED");
  pin.Validate();
 }
 public bool Current(IOperationGuard guard){
  try{Admit(guard);Connect(guard);Same();Admit(guard);return true;}
  catch{return false;}
 }
 /// <summary>
 /// One request message, one reply message of at most AuthorityWire.Maximum bytes. Any failure
 /// holds the channel.
 /// </summary>
 public byte[] Exchange(byte[] request,IOperationGuard guard){
  try{
   if (request==null || request.Length<1 || request.Length>AuthorityWire.Maximum) throw new IOException("AUTHORITY_REQUEST");
   Admit(guard);Connect(guard);Same();
   byte[] buffer=new byte[AuthorityWire.Maximum];int total=0;
   // A helper that stalls mid-exchange gets its pipe closed after 30 s, which holds the channel.
   using (new PipeDeadline(pipe,30000)){
    pipe.Write(request,0,request.Length);pipe.Flush();
    do{
     if (total==buffer.Length) throw new IOException("AUTHORITY_REPLY_CAP");
     int n=pipe.Read(buffer,total,buffer.Length-total);
     if (n<1) throw new IOException("AUTHORITY_REPLY_SHORT");
     total+=n;
    }while(!pipe.IsMessageComplete);
   }
   Same();Admit(guard);
   byte[] reply=new byte[total];Buffer.BlockCopy(buffer,0,reply,0,total);return reply;
  }catch{held=true;throw;}
 }
 public void Dispose(){
  if (closed) return;closed=held=true;
  bool a=CloseOnly.Try(pin),b=CloseOnly.Try(process),c=CloseOnly.Try(pipe);pin=null;process=null;pipe=null;
  if (!a || !b || !c) throw new IOException("AUTHORITY_CHANNEL_CLOSE");
 }
}

/// <summary>
/// The worker's lifecycle source over the helper broker. The helper issues and signs; the worker
/// trusts a lease only after decoding the receipt under its own issuer and release pins, matching it
/// to its own current and known-good images and opening their evidence itself. A lease re-proves
/// the helper's head, the app custody and the clock on every read. At most one lease is out at a
/// time; any failure after the channel is reached holds the source.
/// </summary>
internal sealed class BrokerBindingLifecycleSource : IBindingLifecycleSource, IStartupContextSource, IDisposable {
 private readonly IAuthorityBrokerChannel channel;
 private readonly IAppEvidenceSource files;
 private readonly Image current,good;
 private readonly ProvisioningTrust issuer;
 private readonly ReleaseAuthority release;
 private readonly IControlPermit permit;
 private readonly Func<long> clock;
 private readonly object gate=new object();
 private Lease active;
 private bool enrolled,held,closed;
 internal BrokerBindingLifecycleSource(IAuthorityBrokerChannel channel,IAppEvidenceSource files,Image current,Image good,
 ProvisioningTrust issuer,ReleaseAuthority release,IControlPermit permit,Func<long> clock){
  if (channel==null || files==null || current==null || good==null || issuer==null || issuer.Id==string.Empty ||
  release==null || permit==null || clock==null) throw new IOException("BROKER_SOURCE_CONFIG");
  this.channel=channel;this.files=files;this.current=current;this.good=good;this.issuer=issuer;this.release=release;
  this.permit=permit;this.clock=clock;
 }
 private byte Exchange(AuthorityVerb verb,EvidenceAnchor previous,IOperationGuard guard,out byte[] body){
  byte[] request=AuthorityWire.Request(verb,previous);
  UpdateStorage.Admit(guard);
  return AuthorityWire.Reply(channel.Exchange(request,guard),verb,out body);
 }
 /// <summary>
 /// Enroll succeeds once. An unreachable helper returns null and may be tried again; a failure
 /// after the helper was reached holds the source.
 /// </summary>
 public EvidenceLease Enroll(){
  lock (gate){
   if (closed || held || enrolled || active!=null) return null;
   Guard guard=new Guard(this,null);
   if (!channel.Current(guard)) return null;
   enrolled=true;
   try{
    byte[] body;
    if (Exchange(AuthorityVerb.Enroll,null,guard,out body)!=AuthorityWire.Present) return null;
    return Take(body,guard);
   }catch{held=true;return null;}
  }
 }
 /// <summary>
 /// The previous lease must have been disposed (released at the helper) first.
 /// </summary>
 public BindingReplacement Replace(EvidenceAnchor previous,IControlPermit cancellation){
  lock (gate){
   if (closed || held || !enrolled || active!=null || previous==null || cancellation==null) return new BindingReplacement(ReplacementStatus.Unknown,null);
   try{
    Guard guard=new Guard(this,cancellation);
    byte[] body;
    byte status=Exchange(AuthorityVerb.Replace,previous.Copy(),guard,out body);
    if (status==AuthorityWire.Revoked) return new BindingReplacement(ReplacementStatus.Revoked,null);
    if (status!=AuthorityWire.Present) return new BindingReplacement(ReplacementStatus.Unknown,null);
    return new BindingReplacement(ReplacementStatus.Replaced,Take(body,guard));
   }catch{held=true;return new BindingReplacement(ReplacementStatus.Unknown,null);}
  }
 }
 public byte[] ReadStartupBytes(){
  lock (gate){
   if (closed || held) throw new IOException("BROKER_SOURCE_HOLD");
   try{
    byte[] body;
    if (Exchange(AuthorityVerb.Startup,null,new Guard(this,null),out body)!=AuthorityWire.Present) throw new IOException("BROKER_STARTUP_ABSENT");
    return body;
   }catch{held=true;throw;}
  }
 }
 /// <summary>
 /// The receipt must verify under the worker's pins and name exactly the worker's current and
 /// known-good images.
 /// </summary>
 private Lease Take(byte[] wire,IOperationGuard guard){
  IReadOnlyAppEvidence c=null,g=null;
  try{
   LocalReceipt receipt=LocalReceiptWire.Decode(wire,issuer,release);
   if (!Matches(receipt.Current,current) || !Matches(receipt.Good,good)) throw new IOException("BROKER_RECEIPT_IMAGES");
   UpdateStorage.Admit(guard);c=files.Open(current);
   UpdateStorage.Admit(guard);g=files.Open(good);
   IReadOnlyAppEvidence ownedCurrent=c,ownedGood=g;c=null;g=null;
   // The lease owns both images from here, and closes them itself if its first check fails.
   Lease lease=new Lease(this,receipt,ownedCurrent,ownedGood);
   active=lease;return lease;
  }finally{
   bool a=CloseOnly.Try(c),b=ReferenceEquals(c,g) || CloseOnly.Try(g);
   if (!a || !b) throw new IOException("BROKER_EVIDENCE_CLOSE_HOLD");
  }
 }
 private static bool Matches(AppEvidence evidence,Image image){
  return evidence.Hash==image.Hash && evidence.Version==image.Version && evidence.Security==image.Security;
 }
 private EvidenceAnchor Observe(){
  lock (gate){
   if (closed || held) throw new IOException("BROKER_SOURCE_HOLD");
   try{
    Guard guard=new Guard(this,null);
    if (!channel.Current(guard)) throw new IOException("BROKER_CHANNEL_CHANGED");
    byte[] body;
    if (Exchange(AuthorityVerb.Observe,null,guard,out body)!=AuthorityWire.Present) throw new IOException("BROKER_LEASE_ABSENT");
    return AuthorityWire.Anchor(body);
   }catch{held=true;throw;}
  }
 }
 private void Release(Lease lease){
  lock (gate){
   if (!ReferenceEquals(active,lease)) return;
   active=null;
   if (closed || held) return;
   try{
    byte[] body;
    if (Exchange(AuthorityVerb.Release,null,new Guard(this,null),out body)!=AuthorityWire.Present) throw new IOException("BROKER_RELEASE");
   }catch{held=true;throw;}
  }
 }
 public void Dispose(){
  lock (gate){
   if (closed) return;
   bool lease=CloseOnly.Try(active);
   closed=held=true;active=null;
   bool link=CloseOnly.Try(channel);
   if (!lease || !link) throw new IOException("BROKER_SOURCE_CLOSE");
  }
 }
 private sealed class Guard : IOperationGuard {
  private readonly BrokerBindingLifecycleSource owner;private readonly IControlPermit cancellation;
  internal Guard(BrokerBindingLifecycleSource owner,IControlPermit cancellation){this.owner=owner;this.cancellation=cancellation;}
  public bool Check(){
   try{return !owner.closed && !owner.held && owner.permit.Valid() && (cancellation==null || cancellation.Valid()) && !owner.closed && !owner.held;}
   catch{return false;}
  }
 }
 /// <summary>
 /// Any failed check poisons the lease for good. The clock may not go back against the watermark
 /// and must lie in [Issued, Expires) and not below the anchor's TimeFloor.
 /// </summary>
 private sealed class Lease : EvidenceLease {
  private readonly BrokerBindingLifecycleSource owner;
  private readonly LocalReceipt receipt;
  private IReadOnlyAppEvidence current,good;
  private long watermark;
  private bool closed,poison;
  internal Lease(BrokerBindingLifecycleSource owner,LocalReceipt receipt,IReadOnlyAppEvidence current,IReadOnlyAppEvidence good){
   this.owner=owner;this.receipt=receipt;this.current=current;this.good=good;
   try{Check();}catch{Dispose();throw;}
  }
  private void Check(){
   try{
    if (closed || poison) throw new IOException("BROKER_LEASE_CLOSED");
    EvidenceAnchor a=owner.Observe();
    if (!a.Same(receipt.Anchor)) throw new IOException("BROKER_HEAD_CHANGED");
    current.Validate();good.Validate();
    if (current.Identity!=receipt.Current.Identity || good.Identity!=receipt.Good.Identity ||
    current.Length!=receipt.Current.Size || good.Length!=receipt.Good.Size) throw new IOException("BROKER_APP_CUSTODY");
    long t=owner.clock();
    if (t<watermark || t<receipt.Issued || t<a.TimeFloor || t>=receipt.Expires) throw new IOException("BROKER_TIME");
    watermark=t;
   }catch{poison=true;throw;}
  }
  internal override EvidenceAnchor ReadAnchor(){Check();return receipt.Anchor.Copy();}
  internal override LocalReceipt ReadReceipt(){Check();return receipt.Copy();}
  internal override long Now{get{Check();return watermark;}}
  internal override IReadOnlyAppEvidence Current{get{Check();return current;}}
  internal override IReadOnlyAppEvidence Good{get{Check();return good;}}
  /// <summary>
  /// The helper is told to release first; both images are closed even if that fails.
  /// </summary>
  public override void Dispose(){
   if (closed) return;closed=true;
   IReadOnlyAppEvidence c=current,g=good;current=null;good=null;
   bool released=true;
   try{owner.Release(this);}catch{released=false;}
   bool a=CloseOnly.Try(c),b=ReferenceEquals(c,g) || CloseOnly.Try(g);
   if (!released || !a || !b) throw new IOException("BROKER_LEASE_CLOSE_HOLD");
  }
 }
}
}
