/*
 * Runs a background loop that reads validated summary batches after a checkpoint cursor and sends
 * them through a signed transport while the permission allows. Each cycle, Run gets a position
 * from Cursor, reads through the reader and sends through the transport. On a fault it backs off
 * and rebuilds the signer and transport with Recompose. After a start or a fault, the first read
 * resumes from the previous checkpoint, which re-reads the last advanced batch. Dispose sets the
 * stopped flag that PermissionPermit checks, wakes the loop and stops signing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Selnevan.Bridge.Control;
using Selnevan.Bridge.ControlClient;
using Selnevan.Bridge.ControlLifecycle;

namespace Selnevan.Bridge {
internal sealed class NarPosControlSourceAdapter : IDisposable {
 /// <summary>
 /// Wait used when the permit refused, no batch came back, or the loop has just started.
 /// </summary>
 private const int IdleMs=5000;
 private const int HoldMaxMs=300000;
 private readonly SourcePermission permission;
 private readonly Func<long> clock;
 private readonly ValidatedSummaryAdapter reader;
 private readonly SourceSigningAuthority authority;
 private readonly KeyGrant keyGrant;
 private readonly SourceGrant sourceGrant;
 private SourceDataRuntime transport;
 private WindowsSourceDataSigner signer;
 private readonly SourceContext scope;
 private readonly INarPosCheckpointStore checkpoints;
 private Thread thread;
 private int stopped;
 /// <summary>
 /// Current back-off in milliseconds; reset to 0 after a successful send.
 /// </summary>
 private int faultMs;
 /// <summary>
 /// While false, Cursor returns the previous checkpoint instead of the newest.
 /// </summary>
 private bool replayed;
 private readonly ManualResetEvent stop=new ManualResetEvent(false);

 private NarPosControlSourceAdapter(SourcePermission permission,Func<long> clock,ValidatedSummaryAdapter reader,
 SourceSigningAuthority authority,KeyGrant keyGrant,SourceGrant sourceGrant,SourceContext scope,INarPosCheckpointStore checkpoints){
  this.permission=permission;this.clock=clock;this.reader=reader;this.authority=authority;this.keyGrant=keyGrant;
  this.sourceGrant=sourceGrant;this.scope=scope;this.checkpoints=checkpoints;Recompose();}
 /// <summary>
 /// Builds a new signer and transport for the same grant, then stops the prior signer and swallows
 /// any error from that stop.
 /// </summary>
 private void Recompose(){
  WindowsSourceDataSigner prior=signer;
  signer=new WindowsSourceDataSigner(authority,keyGrant,authority,sourceGrant);
  transport=new SourceDataRuntime(sourceGrant.Origin,sourceGrant.Device,sourceGrant.Generation,sourceGrant.Binding,signer);
  if (prior!=null){
   try{prior.RequestStop();
   }catch{
   }
  }
 }
 /// <summary>
 /// SHA-256 of the UTF-8 record, written as 64 lowercase hex characters, high nibble first for each
 /// byte.
 /// </summary>
 internal static string BindingToken(string bindingRecord){
  byte[] h;
  using (SHA256 sha=SHA256.Create()) h=sha.ComputeHash(Encoding.UTF8.GetBytes(bindingRecord));
  char[] b=new char[64];
  for (int i=0;i<32;i++){
   b[i*2]="0123456789abcdef"[(h[i]>>4)&0x0f];
   b[i*2+1]="0123456789abcdef"[h[i]&0x0f];
  }
  return new string(b);
 }
 internal static NarPosControlSourceAdapter Open(KeyGrant key,string bindingRecord,long consent,
 ControlClient.SourcePermission permission,Func<long> clock,string connection,string statePath){
  // A null argument, an empty record or consent below 1 throws ArgumentNullException.
  if (key==null || string.IsNullOrEmpty(bindingRecord) || consent<1 || permission==null || clock==null) throw new ArgumentNullException();
  SourceGrant grant=new SourceGrant(key.Origin,key.Device,key.Generation,BindingToken(bindingRecord),NarPosSummaryReader.MappingId,consent,1);
  SourceSigningAuthority sourceAuthority=new SourceSigningAuthority(key,grant);
  // The same store feeds both the summary reader and Cursor, so both see the same newest and
  // previous entries.
  DurableNarPosCheckpoints store=new DurableNarPosCheckpoints(statePath);
  NarPosSummaryReader query=new NarPosSummaryReader(new SqlNarPosQuery(connection),store);
  ValidatedSummaryAdapter adapter=new ValidatedSummaryAdapter(grant,sourceAuthority,query);
  SourceContext scope=new SourceContext(key.Device,key.Generation,checked((int)consent));
  return new NarPosControlSourceAdapter(permission,clock,adapter,sourceAuthority,key,grant,scope,store);
 }
 internal void Start(){thread=new Thread(Run);thread.IsBackground=true;thread.Start();}
 private void Run(){
  PermissionPermit permit=new PermissionPermit(this);
  int wait=0;
  // wait is reset every cycle, so a refused permit or an empty batch waits IdleMs, a sent batch
  // waits 2000 ms, and a fault waits the back-off.
  while (!stop.WaitOne(wait>0?wait:IdleMs)){
   wait=0;
   if (!permit.Valid()) continue;
   try{
    long cursor=Cursor();
    DataEnvelope batch=reader.ReadAfter(cursor,Budget.DataCycle(),permit);
    if (batch==null) continue;
    transport.Send(batch,Budget.DataCycle(),permit);
    WorkerDiagnostic.Write(WorkerDiagnostic.SourceState,4,"source","SENT","S1_BATCH_OK","cursor="+batch.Cursor+"+rows="+batch.Rows);
    replayed=true;faultMs=0;wait=2000;
   }catch (SourceDataRevokedException){
    WorkerDiagnostic.Write(WorkerDiagnostic.SourceHold,2,"source","STOPPED","S1_REVOKED",null);
    return;
   }catch (Exception fault){
    // Clearing replayed makes the next cycle resume from the previous checkpoint.
    replayed=false;
    // Back-off starts at 15000 ms and doubles with each consecutive fault: 15000, 30000, 60000,
    // 120000, 240000, then a cap of 300000.
    faultMs=Math.Min(HoldMaxMs,faultMs<15000?15000:faultMs*2);
    wait=faultMs;
    WorkerDiagnostic.Write(WorkerDiagnostic.SourceHold,2,"source","HOLD","S1_CYCLE_FAULT",DiagnosticCode.Of(fault)+"+retry_ms="+wait);
    try{Recompose();
    }catch (Exception e){
     WorkerDiagnostic.Write(WorkerDiagnostic.SourceHold,2,"source","HOLD","S1_RECOMPOSE_FAIL",DiagnosticCode.Of(e));
    }
   }
  }
 }
 /// <summary>
 /// Returns 0 with no checkpoint. Otherwise the first call after a start or fault returns the
 /// previous count if one exists, and later calls return the newest count. For example, with
 /// previous 5 and newest 9 the first call gives 5 and later calls give 9.
 /// </summary>
 private long Cursor(){
  NarPosCheckpoint newest=checkpoints.ReadNewest();
  NarPosCheckpoint previous=checkpoints.ReadPrevious();
  if (newest==null) return 0;
  bool first=!replayed && previous!=null;
  replayed=true;
  return first?previous.Count:newest.Count;
 }
 /// <summary>
 /// Sets the stopped flag before waking the loop, so the permit fails at once. Stop and revoke
 /// errors are swallowed, and the join waits at most 2000 ms.
 /// </summary>
 public void Dispose(){
  Interlocked.Exchange(ref stopped,1);
  stop.Set();
  try{signer.RequestStop();
  }catch{
  }
  try{authority.Revoke();
  }catch{
  }
  Thread joined=thread;
  if (joined!=null){
   try{joined.Join(2000);
   }catch{
   }
  }
 }
 private sealed class PermissionPermit : IControlPermit {
  private readonly NarPosControlSourceAdapter owner;
  internal PermissionPermit(NarPosControlSourceAdapter value){owner=value;}
  /// <summary>
  /// Fails once Dispose has run, and otherwise only when the permission refuses the current clock
  /// time for this adapter's scope.
  /// </summary>
  public bool Valid(){
   return Interlocked.CompareExchange(ref owner.stopped,0,0)==0 &&
    owner.permission.Allows(owner.clock(),true,owner.scope);
  }
 }
}
}
