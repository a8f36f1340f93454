using System;
using System.IO;
using System.Text;
using Selnevan.Bridge.Updates;

namespace Selnevan.Bridge.Activation {
 /// <summary>
 /// A held permission that is given back by disposing it.
 /// </summary>
 internal interface IOperationLease:IOperationGuard,IDisposable{}

 /// <summary>
 /// The durable activation state. The file holds two 4096-byte frames and revision r lives in
 /// frame r%2, so a commit never overwrites the state it replaces: a write torn by a crash leaves
 /// the previous revision readable and the journal resumes from it. Each frame is a 4-byte cipher
 /// length, the cipher and zero padding, and its plaintext names this root, file, installation and
 /// frame, so frames cannot be moved between journals.
 /// </summary>
 internal sealed class ActivationJournal:ITransactionStore,IDisposable {
  internal const int Frame=4096;
  private const string Profile="Selnevan.ActivationJournal.1";
  private readonly IJournalOs os;
  private readonly IJournalSource source;
  private readonly IOperationGuard live;
  private IOperationGuard operation;
  private IStorageFile file;
  private string rootId,fileId,installation;
  private State head;
  private byte[] verified;
  private string verifiedVersion;
  private bool held,closed,busy,closeFailed;
  /// <summary>
  /// A new journal must start empty and is seeded from the source at revision 0; an opened one
  /// must load. Any failure holds and closes the partly built instance.
  /// </summary>
  private ActivationJournal(IJournalOs os,IJournalSource source,IOperationGuard live,bool create){
   this.os=os;this.source=source;this.live=live;
   try{
    if(os==null||source==null||live==null)throw new IOException("JOURNAL_INPUT");
    UpdateStorage.Admit(live);
    var policy=source.Read();if(policy==null)throw new IOException("JOURNAL_POLICY_UNAVAILABLE");
    policy=policy.Copy();policy.Validate();installation=policy.Installation;
    os.Acquire(create,live);rootId=os.Identity;file=os.Open(create,live);fileId=file.Identity;Check();
    if(create){
     var seed=source.InstalledSeed();if(seed==null)throw new IOException("JOURNAL_SEED_UNAVAILABLE");
     seed=State.Decode(seed.Encode());
     if(file.Length!=0||seed.Revision!=0||!seed.Terminal||os.FreeBytes<1052672L)throw new IOException("JOURNAL_NOT_FRESH");
     var empty=new byte[Frame];
     if(file.Write(0,Encode(seed,0),0,Frame,new EffectGuard(this))!=Frame||file.Write(Frame,empty,0,Frame,new EffectGuard(this))!=Frame)throw new IOException("JOURNAL_WRITE");
     file.Flush(new EffectGuard(this));
     Load();if(!head.Same(seed))throw new IOException("JOURNAL_SEED_READBACK");
    }
    else Load();
    Check();
   }catch{held=true;CloseOnly.Try(this);throw;}
  }
  internal static ActivationJournal Open(IJournalOs os,IJournalSource source,IOperationGuard live){return new ActivationJournal(os,source,live,false);}
  internal static ActivationJournal Create(IJournalOs os,IJournalSource source,IOperationGuard live){return new ActivationJournal(os,source,live,true);}
  internal bool CloseFailed{get{return closeFailed;}}
  private void Check(){
   if(held||closed)throw new IOException("JOURNAL_HOLD");
   UpdateStorage.Admit(live);if(operation!=null)UpdateStorage.Admit(operation);
   os.Validate();file.Validate();if(os.Identity!=rootId||file.Identity!=fileId)throw new IOException("JOURNAL_CUSTODY");
   UpdateStorage.Admit(live);if(held||closed)throw new IOException("JOURNAL_REENTRANT_HOLD");
  }
  private byte[] Encode(State value,int index){
   byte[] state=value.Encode(),plain;
   using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Encoding.UTF8)){w.Write(Profile);w.Write(rootId);w.Write(fileId);w.Write(installation);w.Write(index);w.Write(state.Length);w.Write(state);w.Flush();plain=m.ToArray();}}
   var cipher=os.Protect(plain);if(cipher==null||cipher.Length<1||cipher.Length>Frame-4)throw new IOException("JOURNAL_CIPHER");
   var frame=new byte[Frame];Buffer.BlockCopy(BitConverter.GetBytes(cipher.Length),0,frame,0,4);Buffer.BlockCopy(cipher,0,frame,4,cipher.Length);return frame;
  }
  /// <summary>
  /// A frame never written (length 0) or one that does not decode, such as a torn write, gives
  /// null; Load decides whether that can be tolerated.
  /// </summary>
  private State Decode(byte[] bytes,int index){
   int length=BitConverter.ToInt32(bytes,index*Frame);
      try{
    if(length<1||length>Frame-4)return null;
    for(int i=index*Frame+4+length;i<(index+1)*Frame;i++)if(bytes[i]!=0)return null;
    var cipher=new byte[length];Buffer.BlockCopy(bytes,index*Frame+4,cipher,0,length);
    var plain=os.Unprotect(cipher);if(plain==null||plain.Length>2048)return null;
    using(var m=new MemoryStream(plain,false)){using(var r=new BinaryReader(m,Encoding.UTF8)){
     if(r.ReadString()!=Profile||r.ReadString()!=rootId||r.ReadString()!=fileId||r.ReadString()!=installation||r.ReadInt32()!=index)return null;
     int count=r.ReadInt32();if(count<1||count>400)return null;
     var s=State.Decode(r.ReadBytes(count));if(m.Position!=m.Length||s.Revision%2!=index)return null;return s;
    }}
   }catch(Exception){return null;}
  }
  private string Version(){var v=file as IStorageContentVersion;return v==null?null:v.ContentVersion;}
  private byte[] Bytes(){
   if(file.Length!=2*Frame)throw new IOException("JOURNAL_LENGTH");
   var b=new byte[2*Frame];UpdateStorage.ReadExact(file,0,b);
   if(file.Length!=b.Length)throw new IOException("JOURNAL_CHANGED");return b;
  }
  /// <summary>
  /// The head is the newer decodable frame. The other frame must then be empty, torn or exactly
  /// one revision older; a journal with no decodable frame cannot be read.
  /// </summary>
  private void Load(){
   Check();var before=Version();var bytes=Bytes();
   State first=Decode(bytes,0),second=Decode(bytes,1);
   State newer=first==null?second:second==null?first:first.Revision>second.Revision?first:second;
   State older=object.ReferenceEquals(newer,first)?second:first;
   if(newer==null)throw new IOException("JOURNAL_UNREADABLE");
   if(older!=null&&older.Revision!=newer.Revision-1)throw new IOException("JOURNAL_ORDER");
   if(!AuthorityProtocol.Equal(bytes,Bytes()))throw new IOException("JOURNAL_READBACK_CHANGED");
   Check();if(before!=Version())throw new IOException("JOURNAL_CONTENT_VERSION_CHANGED");
   head=newer;verified=bytes;verifiedVersion=before;
  }
  /// <summary>
  /// A reentrant call, or any failure, holds the journal and returns null from then on. An
  /// unchanged content version reuses the last verified head.
  /// </summary>
  public State Read(){
   lock(this){
    if(busy){held=true;return null;}busy=true;
    try{var v=Version();if(verified!=null&&v!=null&&v==verifiedVersion){Check();if(Version()!=v)throw new IOException("JOURNAL_CONTENT_VERSION_CHANGED");}else Load();return head.Copy();}
    catch{held=true;return null;}finally{busy=false;}
   }
  }
  /// <summary>
  /// Compare-and-commit: a stale revision returns false without writing. The next state goes to
  /// the frame its revision names, is flushed, and counts only once a full Load reads it back as
  /// the head. Any other failure holds the journal and returns false.
  /// </summary>
  public bool Commit(long revision,State next,IOperationGuard guard){
   lock(this){
    if(busy){held=true;return false;}busy=true;operation=guard;
    try{
     if(guard==null||next==null)throw new IOException("JOURNAL_COMMIT_INPUT");
     Load();if(head.Revision!=revision)return false;
     next=State.Decode(next.Encode());
     if(revision==long.MaxValue||next.Revision!=revision+1)throw new IOException("JOURNAL_REVISION");
     int index=(int)(next.Revision%2);var frame=Encode(next,index);Check();
     if(file.Write((long)index*Frame,frame,0,Frame,new EffectGuard(this))!=Frame)throw new IOException("JOURNAL_WRITE");
     file.Flush(new EffectGuard(this));
     Load();if(!head.Same(next))throw new IOException("JOURNAL_ACK");
     return true;
    }catch{held=true;return false;}finally{operation=null;busy=false;}
   }
  }
  internal Transaction NewTransaction(IAuthority authority,SlotStager.SealedSlot slot,IWorker worker,IApplicationHealth health){
   if(held||closed||authority==null||slot==null||worker==null||health==null)throw new IOException("JOURNAL_TRANSACTION_INPUT");
   return new Transaction(authority,this,slot,worker,health);
  }
  /// <summary>
  /// The file and the lease are both closed even if one fails; a failure is remembered in
  /// CloseFailed and thrown.
  /// </summary>
  public void Dispose(){
   lock(this){
    if(closed)return;closed=held=true;var f=file;file=null;
    var first=CloseOnly.Try(f);var second=CloseOnly.Try(os);closeFailed=!first||!second;
    if(closeFailed)throw new IOException("JOURNAL_CLOSE_HOLD");
   }
  }
  /// <summary>
  /// Passed to the storage write and flush so they stop on anything that would fail Check.
  /// </summary>
  private sealed class EffectGuard:IOperationGuard{private readonly ActivationJournal owner;internal EffectGuard(ActivationJournal value){owner=value;}public bool Check(){try{owner.Check();return true;}catch{return false;}}}
 }

 /// <summary>
 /// The current journal policy from the installation bootstrap, the local anchor head and the
 /// update authority: the anchor fixes binding, consent, epoch, floor and the sequence floor, the
 /// authority gives the time window and is allowed only while it agrees with the anchor. It has
 /// no installed seed. Any failure reads as null.
 /// </summary>
 internal sealed class BootstrapJournalSource:IJournalSource {
  private readonly InstallationBootstrapLease bootstrap;
  private readonly LocalAnchorJournal anchor;
  private readonly IAuthority authority;
  private readonly long minimumRevision;
  private readonly IOperationGuard live;
  internal BootstrapJournalSource(InstallationBootstrapLease bootstrap,LocalAnchorJournal anchor,IAuthority authority,long minimumRevision,IOperationGuard live){
   if(bootstrap==null||anchor==null||authority==null||minimumRevision<0||live==null)throw new IOException("JOURNAL_SOURCE_INPUT");
   this.bootstrap=bootstrap;this.anchor=anchor;this.authority=authority;this.minimumRevision=minimumRevision;this.live=live;
  }
  public JournalPolicy Read(){
   try{
    UpdateStorage.Admit(live);
    if(!bootstrap.Current())return null;
    var head=anchor.Read();var a=authority.Read();
    if(head==null||a==null)return null;
    var p=new JournalPolicy{Installation=bootstrap.Facts.Installation,Binding=head.Binding,Revision=head.Revision,Consent=head.Consent,Epoch=head.Epoch,Floor=head.Floor,MinimumSequence=head.Sequence,MinimumRevision=minimumRevision,Now=a.Now,ValidUntil=a.ValidUntil,
     Allowed=a.UpdateAllowed&&!a.ReleaseRevoked&&a.Binding==head.Binding&&a.Consent==head.Consent&&a.Epoch==head.Epoch&&a.Floor==head.Floor};
    UpdateStorage.Admit(live);
    return bootstrap.Current()?p:null;
   }catch(Exception){return null;}
  }
  public State InstalledSeed(){return null;}
 }
}
