/*
 * Writes a signed update package into the next free slot, checking before nearly every step that
 * the policy, authority grant, slot root and journal state still match what was admitted. Stage
 * runs once per instance. It pins a decoded copy of the journal state, reads the whole input into
 * memory and writes it in 64 KiB chunks. It then hashes the file after flushing, sealing,
 * signature verification and publishing. Any failure sets a poison flag that blocks further use,
 * and SealedSlot and ReceiptPin share the stager's lock, busy flag and file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Activation {
 /// <summary>
 /// Stage, SealedSlot.Open, ReceiptPin.Validate and Dispose lock on the instance; the first three
 /// also set busy so nested entry is refused while one is running.
 /// </summary>
 internal sealed class SlotStager:IDisposable {
  private readonly IAuthority source;
  private readonly ActivationJournal store;
  private readonly IJournalSource current;
  private readonly ISlotOs os;
  /// <summary>
  /// admitted and grant are pinned by the first full Check and every later Check must match them;
  /// clock holds the last accepted authority time so it never moves backwards.
  /// </summary>
  private JournalPolicy admitted;
  private State before;
  private Manifest manifest;
  private byte[] signature;
  private Authority grant;
  private long clock;
  private string rootId;
  /// <summary>
  /// rootId is the slot root identity at acquisition and sealedId the created file's identity;
  /// Custody and Hash fail if either changes.
  /// </summary>
  private string sealedId;
  private ISlotFile file;
  private Image target;
  private bool attempted,busy,closeFailed;
  /// <summary>
  /// poison and closed together make Held, which makes Live false and so stops every later check.
  /// </summary>
  private volatile bool poison,closed,sealedBytes;
  private int stopped;
  /// <summary>
  /// elapsed starts at construction, so Live's 260000 ms limit bounds the whole life of the stager,
  /// not one call; lastFull of -1 forces the first Check to run in full.
  /// </summary>
  private readonly Stopwatch elapsed=Stopwatch.StartNew();
  private long lastFull=-1;
  /// <summary>
  /// Within this many milliseconds of the last full check, Check only tests Live; a full check at
  /// 5000 ms lets a call at 6500 ms return early, while one at 7000 ms re-reads everything.
  /// </summary>
  internal static long CheckReuseMs=2000;
  internal SlotStager(IAuthority a,ActivationJournal s,IJournalSource policy,ISlotOs o) { source=a; store=s; current=policy; os=o; }
  internal bool Held { get { return poison || closed; } }
  internal bool CloseFailed { get { return closeFailed; } }
  internal void Stop(){ Interlocked.Exchange(ref stopped,1); }
  private bool Live(){ return !Held && Interlocked.CompareExchange(ref stopped,0,0)==0 && elapsed.ElapsedMilliseconds<260000; }
  /// <summary>
  /// Copies the authority's fields into a new object so the stored grant keeps the values seen at
  /// this read; Release is shared by reference.
  /// </summary>
  private static Authority Capture(Authority a){
   if(a==null) return null;
   return new Authority{Now=a.Now,ValidUntil=a.ValidUntil,Epoch=a.Epoch,Floor=a.Floor,Consent=a.Consent,Binding=a.Binding,OS=a.OS,Arch=a.Arch,Channel=a.Channel,UpdateAllowed=a.UpdateAllowed,ReleaseRevoked=a.ReleaseRevoked,Release=a.Release};
  }
  /// <summary>
  /// Signals every mismatch by throwing; Guard and Stage turn the exception into poison.
  /// </summary>
  private void Check(){
   if(!Live()) throw new IOException("STAGE_HOLD");
   long now=elapsed.ElapsedMilliseconds;
   if(lastFull>=0 && now-lastFull<CheckReuseMs) return;
   var p=current==null?null:current.Read();
   if(p==null) throw new IOException("CURRENT_POLICY_UNAVAILABLE");
   p=p.Copy(); p.Validate();
   if(admitted!=null && !admitted.SameGrant(p)) throw new IOException("STAGE_POLICY_CHANGED");
   // The policy time may not fall behind the last accepted authority time, and the state captured
   // at Stage must meet the policy's minimum sequence and revision.
   if(p.Now<clock || before.Sequence<p.MinimumSequence || before.Revision<p.MinimumRevision) throw new IOException("STAGE_RECEIPT_FLOOR");
   var g=Capture(source==null?null:source.Read());
   // The authority must allow updates, not revoke the release, agree with the policy on binding,
   // consent, epoch and floor, agree with the manifest on binding, consent, OS, architecture and
   // channel, keep its floor at most the manifest's, verify the signature, have Now inside the
   // manifest's issue-to-expiry window and not older than clock or state time, end its validity
   // within 86400 of Now and no later than the policy's, and the good image's security must reach
   // the higher floor.
   if(g==null||g.Release==null||manifest==null||!g.UpdateAllowed||g.ReleaseRevoked||g.Now<clock||g.Now<p.Now||g.Binding!=p.Binding||g.Consent!=p.Consent||g.Epoch!=p.Epoch||g.Floor!=p.Floor||g.ValidUntil>p.ValidUntil||g.Now<before.Time||g.Now<manifest.Issued||g.Now>=manifest.Expires||g.Now>=g.ValidUntil||g.ValidUntil-g.Now>86400||g.Epoch<1||g.Epoch<before.Epoch||g.Floor<1||g.Floor>manifest.Floor||g.Binding!=manifest.Binding||g.Consent!=manifest.Consent||g.OS!=manifest.OS||g.Arch!=manifest.Arch||g.Channel!=manifest.Channel||!g.Release.Verify(manifest,signature)||before.Good.Security<Math.Max(before.Floor,g.Floor)) throw new IOException("STAGE_AUTHORITY");
   // A later authority may advance its time but not change epoch, floor, consent, validity end or
   // release id.
   if(grant!=null&&(g.Epoch!=grant.Epoch||g.Floor!=grant.Floor||g.Consent!=grant.Consent||g.ValidUntil!=grant.ValidUntil||g.Release.Id!=grant.Release.Id)) throw new IOException("STAGE_GRANT_CHANGED");
   if(!Live()) throw new IOException("STAGE_STOP");
   // Before sealing, the journal must still equal the state captured at Stage; once sealedBytes is
   // set this test is skipped.
   if(!sealedBytes && !before.Same(store.Read())) throw new IOException("STAGE_STATE_CHANGED");
   if(grant==null) grant=g;
   if(admitted==null) admitted=p;
   clock=g.Now; lastFull=now;
  }
  /// <summary>
  /// The root is validated and compared before the policy and authority checks, so each chunk read
  /// or written is preceded by all three.
  /// </summary>
  private void Custody(){ os.Validate(); if(os.Identity!=rootId) throw new IOException("STAGE_ROOT_CHANGED"); Check(); }
  /// <summary>
  /// Computes SHA-256 of the first length bytes in 64 KiB reads, running Custody and admitting the
  /// guard before each read, then compares the lowercase hex digest with image.Hash.
  /// </summary>
  private void Hash(ISlotFile f,Image image,long length,IOperationGuard g){
   long t=Stopwatch.GetTimestamp(); UpdateDiag.Add(ref UpdateDiag.StageHashes);
   string id=f.Identity;
   // Once a file is created, any file hashed here must carry that file's identity.
   if(sealedId!=null&&id!=sealedId) throw new IOException("SEALED_IDENTITY_CHANGED");
   if(length<1||length>Manifest.MaxPackage||f.Length!=length) throw new IOException("STAGE_LENGTH");
   var buffer=new byte[65536];
   long o=0;
   using(var h=SHA256.Create()){
    while(o<length){
     Custody();
     f.Validate();
     UpdateStorage.Admit(g);
     int n=f.ReadGuarded(o,buffer,0,(int)Math.Min(buffer.Length,length-o),g);
     if(n<1||n>Math.Min(buffer.Length,length-o)) throw new IOException("STAGE_SHORT_READ");
     h.TransformBlock(buffer,0,n,buffer,0); o+=n;
    }
    h.TransformFinalBlock(new byte[0],0,0);
    if(BitConverter.ToString(h.Hash).Replace("-",string.Empty).ToLowerInvariant()!=image.Hash) throw new IOException("STAGE_HASH");
   }
   // Identity and length are checked again after hashing so a swap during the read loop is caught.
   f.Validate(); if(f.Identity!=id||f.Length!=length) throw new IOException("STAGE_REPLACED");
   UpdateStorage.Admit(g);
   UpdateDiag.Time(ref UpdateDiag.StageHashMs,(Stopwatch.GetTimestamp()-t)*1000/Stopwatch.Frequency);
  }
  /// <summary>
  /// Returns null rather than throwing on every failure, including a second call; a SealedSlot
  /// comes back only when all writes and the four hash passes succeed.
  /// </summary>
  internal SealedSlot Stage(byte[] wire,byte[] sig,Stream input,IOperationGuard outer){
   lock(this){
    // attempted stays true after a failure, so an instance never retries.
    if(attempted||busy||Held) return null;
    attempted=busy=true;
    try{
     if(sig==null||sig.Length!=256||input==null||outer==null) throw new IOException("STAGE_INPUT");
     manifest=Manifest.Parse(wire); signature=(byte[])sig.Clone();
     var s=store.Read(); if(s==null) throw new IOException("STATE_UNAVAILABLE");
     // Encoding then decoding gives an independent, validated copy of the journal state; Check
     // reads both before and manifest, so it runs only after both are set.
     before=State.Decode(s.Encode()); Check();
     // The journal must be in Ready, Complete or RolledBack, and the manifest must raise sequence
     // and version, not lower the floor, and name the current good image exactly as its rollback
     // target.
     if(!before.Terminal || manifest.Sequence<=before.Sequence || manifest.Version<=before.Current.Version || manifest.Floor<before.Floor || manifest.RollbackHash!=before.Good.Hash || manifest.RollbackVersion!=before.Good.Version || manifest.RollbackSecurity!=before.Good.Security) throw new IOException("STAGE_STATE");
     // Bit 0 is always the Installed slot, so the search starts at bit 1 and takes the first free slot. Used
     // is always 1, 3, 7 or 15, so Used=3 gives slot 2 and Used=15 means no slot is left.
     int slot=1; for(;slot<4&&(before.Used&(1<<slot))!=0;slot++){}
     if(slot>3) throw new IOException("STAGE_EXHAUSTED");
     target=new Image((Slot)slot,manifest.Hash,manifest.Version,manifest.Security);
     using(var g=new Guard(this,outer)){
      UpdateStorage.Admit(g);
      os.Acquire(g);
      rootId=os.Identity; Custody();
      // One mebibyte beyond the package size must be free before creation; each chunk later
      // repeats this test for its own size.
      if(os.FreeBytes<manifest.Size+1048576) throw new IOException("STAGE_RESERVE");
      if(!before.Same(store.Read())) throw new IOException("STAGE_STATE_CONFLICT");
      UpdateStorage.Admit(g);
      file=os.Create(target.Slot,g); string fileId=file.Identity; sealedId=fileId;
      if(file.Length!=0) throw new IOException("STAGE_NOT_FRESH");
      long readStarted=Stopwatch.GetTimestamp();
      // The whole input is read into memory before the first byte reaches the file.
      var authenticated=new byte[(int)manifest.Size];
      long offset=0;
      while(offset<manifest.Size){
       UpdateStorage.Admit(g);
       // A read returning zero before manifest.Size bytes arrive throws, so a truncated stream
       // fails the stage.
       int n=input.Read(authenticated,(int)offset,(int)(manifest.Size-offset));
       if(n<1||n>manifest.Size-offset) throw new IOException("INPUT_SHORT");
       offset+=n;
      }
      UpdateDiag.Time(ref UpdateDiag.StageReadMs,(Stopwatch.GetTimestamp()-readStarted)*1000/Stopwatch.Frequency);
      var buffer=new byte[65536];
      offset=0;
      while(offset<manifest.Size){
       long drainStarted=Stopwatch.GetTimestamp();
       int n=(int)Math.Min(65536L,manifest.Size-offset);
       Custody(); file.Validate();
       // Before each chunk the file length must equal the bytes already written, so a file grown
       // or shrunk by anything else fails, and the journal must be unchanged.
       if(file.Identity!=fileId||file.Length!=offset||os.FreeBytes<n+1048576||!before.Same(store.Read())) throw new IOException("STAGE_CUSTODY_OR_STATE");
       UpdateStorage.Admit(g);
       if(file.Write(offset,authenticated,(int)offset,n,g)!=n) throw new IOException("STAGE_SHORT_WRITE");
       offset+=n;
       UpdateDiag.Time(ref UpdateDiag.StageDrainMs,(Stopwatch.GetTimestamp()-drainStarted)*1000/Stopwatch.Frequency);
      }
      UpdateStorage.Admit(g);
      // One extra byte read must hit end of stream, so input longer than manifest.Size is
      // rejected.
      if(input.Read(buffer,0,1)!=0) throw new IOException("INPUT_TRAILING");
      UpdateStorage.Admit(g);
      file.Flush(g);
      // The file is hashed four times: after flush, after seal and reopen, after signature
      // verification and after publishing, each tied to the same file identity.
      Hash(file,target,manifest.Size,g);
      // file is replaced by the reopened handle; the identity check below rejects a null or
      // different file.
      long sealStarted=Stopwatch.GetTimestamp(); var reopened=os.SealAndReopen(file,target,g); UpdateDiag.Time(ref UpdateDiag.StageSealMs,(Stopwatch.GetTimestamp()-sealStarted)*1000/Stopwatch.Frequency); file=reopened;
      if(file==null||file.Identity!=fileId) throw new IOException("SEAL_REOPEN_IDENTITY");
      Hash(file,target,manifest.Size,g);
      long verifyStarted=Stopwatch.GetTimestamp(); os.VerifySigned(file,target,g); UpdateDiag.Time(ref UpdateDiag.StageVerifyMs,(Stopwatch.GetTimestamp()-verifyStarted)*1000/Stopwatch.Frequency);
      Hash(file,target,manifest.Size,g);
      // Last journal comparison before Publish.
      if(!before.Same(store.Read())) throw new IOException("FINAL_STATE_CONFLICT");
      UpdateStorage.Admit(g);
      long publishStarted=Stopwatch.GetTimestamp(); os.Publish(file,g); UpdateDiag.Time(ref UpdateDiag.StagePublishMs,(Stopwatch.GetTimestamp()-publishStarted)*1000/Stopwatch.Frequency);
      Hash(file,target,manifest.Size,g);
      UpdateStorage.Admit(g);
      // Setting sealedBytes enables SealedSlot operations and stops Check comparing the journal
      // with before.
      sealedBytes=true;
      return new SealedSlot(this);
     }
    }catch(Exception ex){
     poison=true;
     AutomaticUpdate.Report("slot-stage",ex.GetType().Name+" "+ex.Message+" "+UpdateDiag.Snapshot());
     return null;
    }finally{ busy=false; }
   }
  }
  /// <summary>
  /// Each Check runs the stager check, then the outer guard, then both again, and finally returns
  /// Live.
  /// </summary>
  private sealed class Guard:IOperationGuard,IDisposable {
   private SlotStager owner;
   private readonly IOperationGuard outer;
   internal Guard(SlotStager s,IOperationGuard g){ owner=s; outer=g; }
   public bool Check(){
    var s=owner; if(s==null) return false;
    // Any exception from either check poisons the stager and yields false instead of propagating.
    try { s.Check(); if(outer!=null&&!outer.Check()) throw new IOException("OUTER_STOP"); s.Check(); if(outer!=null&&!outer.Check()) throw new IOException("OUTER_CHANGED"); return s.Live(); }
    catch { s.poison=true; return false; }
   }
   /// <summary>
   /// Dropping the owner makes Check return false for anyone still holding the guard after its
   /// using block.
   /// </summary>
   public void Dispose(){ owner=null; }
  }
  /// <summary>
  /// It can open only the staged target or the state's good image, and disposing it disposes the
  /// whole stager.
  /// </summary>
  internal sealed class SealedSlot:IImages,IImageLifetime,IDisposable {
   private readonly SlotStager owner;
   internal SealedSlot(SlotStager s){ owner=s; }
   internal Image Image { get { return owner.target; } }
   public bool CheckLifetime(){ return owner.sealedBytes && owner.Live(); }
   public IImagePin Open(Image image){
    lock(owner){
     try {
      if(!owner.sealedBytes||owner.busy) throw new IOException("RECEIPT_UNAVAILABLE");
      owner.busy=true;
      using(var g=new Guard(owner,null)){
       owner.Custody(); UpdateStorage.Admit(g);
       // Hash, verify, hash again, so the bytes are checked on both sides of the signature check
       // before a pin is returned.
       if(image.Same(owner.target)){
        owner.Hash(owner.file,image,owner.manifest.Size,g);
        owner.os.VerifySigned(owner.file,image,g);
        owner.Hash(owner.file,image,owner.manifest.Size,g);
        UpdateStorage.Admit(g);
        return new ReceiptPin(owner,image);
       }
       // Any image other than the target or the recorded good image is refused.
       if(!image.Same(owner.before.Good)) throw new IOException("RECEIPT_SCOPE");
       var rollback=owner.os.OpenKnown(image,g);
       // A rollback file that fails validation is closed before the exception is rethrown.
       try { rollback.Validate(); UpdateStorage.Admit(g); return rollback; }
       catch { CloseOnly.Try(rollback); throw; }
      }
     }catch{ owner.poison=true; throw; }finally{ owner.busy=false; }
    }
   }
   public void Dispose(){ owner.Dispose(); }
  }
  /// <summary>
  /// Validate re-checks the staged file, but the pin does not own it: Dispose only marks the pin
  /// closed, and the stager's Dispose closes the file.
  /// </summary>
  private sealed class ReceiptPin:IImagePin,IDisposable {
   private readonly SlotStager owner;
   private readonly Image image;
   private bool closed;
   internal ReceiptPin(SlotStager s,Image i){ owner=s; image=i; }
   public Image Image { get { return image; } }
   public void Validate(){
    lock(owner){
     try {
      if(closed||owner.busy) throw new IOException("PIN_CLOSED_REENTRY");
      owner.busy=true;
      using(var g=new Guard(owner,null)){
       owner.Custody();
       owner.Hash(owner.file,image,owner.manifest.Size,g);
       owner.os.VerifySigned(owner.file,image,g);
       owner.Hash(owner.file,image,owner.manifest.Size,g);
       UpdateStorage.Admit(g);
      }
     }catch{ owner.poison=true; throw; }finally{ owner.busy=false; }
    }
   }
   public void Dispose(){ closed=true; }
  }
  /// <summary>
  /// Closes the file and the OS handle once; closeFailed records either close failing, and poison
  /// keeps later calls refused.
  /// </summary>
  public void Dispose(){
   lock(this){
    if(closed) return;
    closed=poison=true;
    var s=file; file=null; if(!CloseOnly.Try(s)) closeFailed=true;
    if(!CloseOnly.Try(os)) closeFailed=true;
   }
  }
 }
 /// <summary>
 /// The constructor rejects undefined slots, non-hex hashes and a version or security below 1.
 /// </summary>
 internal sealed class Image {
  internal readonly Slot Slot;
  internal readonly string Hash;
  internal readonly long Version,Security;
  internal Image(Slot s,string h,long v,long security){
   if(!Enum.IsDefined(typeof(Slot),s)||!Manifest.Hex(h)||v<1||security<1) throw new IOException("IMAGE_IDENTITY");
   Slot=s;Hash=h;Version=v;Security=security;
  }
  internal bool Same(Image b){ return b!=null && Slot==b.Slot && Hash==b.Hash && Version==b.Version && Security==b.Security; }
 }
 internal sealed class State {
  internal long Revision,Sequence,Floor,Epoch,Time;
  internal int Used;
  internal Step Step;
  internal Image Current,Good,Candidate;
  /// <summary>
  /// Shallow copy: Image references are shared, which works because Image fields are read-only.
  /// </summary>
  internal State Copy(){ return (State)MemberwiseClone(); }
  internal bool Terminal { get { return Step==Step.Ready || Step==Step.Complete || Step==Step.RolledBack; } }
  internal void Validate(){
   // Used must be 1, 3, 7 or 15, meaning slots are filled in order starting from Installed. For example, a
   // candidate in slot 2 requires Used = (1<<3)-1 = 7.
   if(Revision<0||Sequence<0||Floor<1||Epoch<0||Time<0||Used<1||Used>15||(Used&1)==0||!Enum.IsDefined(typeof(Step),Step)||Current==null||Good==null||Current.Security<Floor||Good.Security<Floor||!Current.Same(Good)||(Used&(1<<(int)Current.Slot))==0) throw new IOException("STATE_INVALID");
   if(Used!=1&&Used!=3&&Used!=7&&Used!=15) throw new IOException("SLOT_HISTORY_INVALID");
   // The Ready seed state holds only the Installed slot and has no candidate.
   if(Step==Step.Ready){ if(Candidate!=null||Used!=1||Current.Slot!=Slot.Installed) throw new IOException("SEED_INVALID"); }
   else { if(Candidate==null||(Used&(1<<(int)Candidate.Slot))==0||Candidate.Security<Floor||Candidate.Slot==Slot.Installed||Used!=((1<<((int)Candidate.Slot+1))-1)) throw new IOException("CANDIDATE_INVALID");
    // In Complete the candidate has become current; a pending step needs a newer candidate in a
    // slot other than current's.
    if(Step==Step.Complete){ if(!Current.Same(Candidate)) throw new IOException("COMPLETE_IDENTITY"); }
    else if(Candidate.Slot==Current.Slot || Candidate.Version<=Current.Version) throw new IOException("PENDING_IDENTITY");
   }
  }
  internal byte[] Encode(){ Validate();
   // Validates first, so an invalid state is never written; writes a marker, the numeric fields,
   // current and good images, then a flag and the candidate if present.
   using(var ms=new MemoryStream()) using(var w=new BinaryWriter(ms,System.Text.Encoding.UTF8)) { w.Write(0x31414342); w.Write(Revision);w.Write(Sequence);w.Write(Floor);w.Write(Epoch);w.Write(Time);w.Write(Used);w.Write((int)Step);Put(w,Current);Put(w,Good);w.Write(Candidate!=null);if(Candidate!=null)Put(w,Candidate); w.Flush(); return ms.ToArray(); }
  }
  /// <summary>
  /// The hash is written as raw ASCII bytes without a length prefix, so Get reads exactly 64 bytes
  /// back.
  /// </summary>
  private static void Put(BinaryWriter w,Image x){ w.Write((int)x.Slot); w.Write(System.Text.Encoding.ASCII.GetBytes(x.Hash)); w.Write(x.Version); w.Write(x.Security); }
  private static Image Get(BinaryReader r){ Slot s=(Slot)r.ReadInt32(); var h=r.ReadBytes(64); if(h.Length!=64) throw new IOException("SHORT_IDENTITY"); return new Image(s,System.Text.Encoding.ASCII.GetString(h),r.ReadInt64(),r.ReadInt64()); }
  internal static State Decode(byte[] b){
   if(b==null||b.Length>400) throw new IOException("STATE_BOUNDS");
   // The marker must match, the candidate flag must be 0 or 1, no bytes may follow the last field,
   // and the result must pass Validate.
   using(var ms=new MemoryStream(b,false)) using(var r=new BinaryReader(ms,System.Text.Encoding.UTF8)) { if(r.ReadInt32()!=0x31414342) throw new IOException("STATE_PROFILE"); var s=new State(); s.Revision=r.ReadInt64();s.Sequence=r.ReadInt64();s.Floor=r.ReadInt64();s.Epoch=r.ReadInt64();s.Time=r.ReadInt64();s.Used=r.ReadInt32();s.Step=(Step)r.ReadInt32();s.Current=Get(r);s.Good=Get(r);byte flag=r.ReadByte();if(flag>1)throw new IOException("STATE_BOOL");if(flag==1)s.Candidate=Get(r);if(ms.Position!=ms.Length)throw new IOException("STATE_TRAILING");s.Validate();return s; }
  }
  /// <summary>
  /// Compares encodings byte by byte; because Encode validates, an invalid state on either side
  /// throws rather than returning false.
  /// </summary>
  internal bool Same(State b){ if(b==null) return false; var a=Encode(); var c=b.Encode(); if(a.Length!=c.Length) return false; for(int i=0;i<a.Length;i++) if(a[i]!=c[i]) return false; return true; }
 }
}
