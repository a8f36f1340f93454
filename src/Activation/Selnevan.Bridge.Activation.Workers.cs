/*
 * Keeps an append-only, chained journal of evidence anchors in fixed 4096-byte frames, checking
 * custody of the OS handle and file before and after each step. A compare-and-swap Replace can
 * also drive an attached publication. LocalEvidenceLease checks a decoded local receipt against
 * the journal head, the two app evidence files and a clock that never goes backwards.
 * LocalReceiptPublisher hashes both app files, builds a receipt, signs and verifies it, and
 * re-reads the journal head between steps. RestrictedWorker moves a service between slots through
 * IScm and checks service facts after each call. Any failure in the journal, lease or worker marks
 * it held or poisoned, so later calls fail.
 */
using System;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
namespace Selnevan.Bridge.Activation {
/// <summary>
/// A file is one or more whole frames, up to MaxFrames, so at most 4,194,304 bytes.
/// </summary>
internal sealed class LocalAnchorJournal:IDisposable{internal const int Frame=4096;internal const int MaxFrames=1024;
/// <summary>
/// `live` guards every call for the journal's whole life. `operation` is the guard for the current
/// Replace only. `publishing` holds the anchor whose publication has begun but not yet completed.
/// </summary>
private readonly IJournalOs os;private readonly Selnevan.Bridge.Updates.IOperationGuard live;private Selnevan.Bridge.Updates.IOperationGuard operation;private IAnchorPublication publication;private Selnevan.Bridge.Updates.EvidenceAnchor publishing;
/// <summary>
/// `prefix` is the last verified file content and `head` is the anchor decoded from its last frame.
/// `held` and `closed` make every later Check throw. `busy` marks a Read or Replace already in
/// progress.
/// </summary>
private Selnevan.Bridge.Updates.IStorageFile file;private string rootId,fileId;private byte[] prefix;private string verifiedVersion;private Selnevan.Bridge.Updates.EvidenceAnchor head;private bool held,closed,busy;internal bool CloseFailed;
/// <summary>
/// Create needs a first anchor with revision 1 and an empty file, then writes it as frame 0. Open
/// loads and verifies the existing chain and requires its last anchor to match the expected one.
/// Any failure sets held and disposes before rethrowing, so the handles are closed and no
/// half-built journal can be used.
/// </summary>
private LocalAnchorJournal(IJournalOs os,Selnevan.Bridge.Updates.EvidenceAnchor expected,Selnevan.Bridge.Updates.IOperationGuard live,bool create){this.os=os;this.live=live;try{if(os==null||live==null||expected==null||!expected.Valid())throw new System.IO.IOException("ANCHOR_INPUT");expected=expected.Copy();if(create&&expected.Revision!=1)throw new System.IO.IOException("ANCHOR_SEED");Selnevan.Bridge.Updates.UpdateStorage.Admit(live);os.Acquire(create,live);rootId=os.Identity;file=os.Open(create,live);fileId=file.Identity;Check();if(create){if(file.Length!=0)throw new System.IO.IOException("ANCHOR_NOT_FRESH");prefix=new byte[0];Append(expected);}else{Load();if(!head.Same(expected))throw new System.IO.IOException("ANCHOR_EXPECTED_HEAD");}Check();}catch{held=true;Dispose();throw;}}
internal static LocalAnchorJournal Create(IJournalOs os,Selnevan.Bridge.Updates.EvidenceAnchor seed,Selnevan.Bridge.Updates.IOperationGuard live)=>new LocalAnchorJournal(os,seed,live,true);
internal static LocalAnchorJournal Open(IJournalOs os,Selnevan.Bridge.Updates.EvidenceAnchor expectedHead,Selnevan.Bridge.Updates.IOperationGuard live)=>new LocalAnchorJournal(os,expectedHead,live,false);
/// <summary>
/// The publication's Ready anchor must equal the freshly loaded head. Once attached, each Check
/// compares the two again, so a publication that drifts from the file stops the journal.
/// </summary>
internal void AttachPublication(IAnchorPublication value){lock(this){if(value==null||publication!=null||busy)throw new System.IO.IOException("ANCHOR_PUBLICATION_ATTACH");Load();var ready=value.Ready();if(ready==null||!ready.Same(head))throw new System.IO.IOException("ANCHOR_PUBLICATION_HEAD");publication=value;Check();}}
/// <summary>
/// While a Replace is between Begin and Complete, the publication must report that anchor as
/// pending. Otherwise its Ready anchor must match head. The guards and hold flags are checked both
/// before and after OS and file validation, so a hold or cancellation raised during validation is
/// still caught.
/// </summary>
private void Check(){if(publication!=null){if(publishing!=null){if(!publication.Pending(publishing))throw new System.IO.IOException("ANCHOR_PUBLICATION_INTENT");}else{var ready=publication.Ready();if(ready==null||head==null||!ready.Same(head))throw new System.IO.IOException("ANCHOR_PUBLICATION_CHANGED");}}
if(operation!=null)Selnevan.Bridge.Updates.UpdateStorage.Admit(operation);if(held||closed)throw new System.IO.IOException("ANCHOR_HOLD");
Selnevan.Bridge.Updates.UpdateStorage.Admit(live);os.Validate();file.Validate();if(os.Identity!=rootId||file.Identity!=fileId)throw new System.IO.IOException("ANCHOR_CUSTODY");
Selnevan.Bridge.Updates.UpdateStorage.Admit(live);if(operation!=null)Selnevan.Bridge.Updates.UpdateStorage.Admit(operation);if(held||closed)throw new System.IO.IOException("ANCHOR_REENTRANT_HOLD");}
/// <summary>
/// Each step must raise Revision by exactly one and change Nonce. Owner, Binding, Config, Policy,
/// Epoch and Consent must stay equal, and Floor, Sequence and TimeFloor may not decrease. For
/// example, revision 7 can only be followed by 8, and never from long.MaxValue.
/// </summary>
internal static void Transition(Selnevan.Bridge.Updates.EvidenceAnchor before,Selnevan.Bridge.Updates.EvidenceAnchor next){if(next==null||!next.Valid())throw new System.IO.IOException("ANCHOR_INVALID");if(before==null){if(next.Revision!=1)throw new System.IO.IOException("ANCHOR_FIRST");return;}if(before.Revision==long.MaxValue||next.Revision!=before.Revision+1||next.Nonce==before.Nonce||next.Owner!=before.Owner||next.Binding!=before.Binding||next.Config!=before.Config||next.Policy!=before.Policy||next.Epoch!=before.Epoch||next.Consent!=before.Consent||next.Floor<before.Floor||next.Sequence<before.Sequence||next.TimeFloor<before.TimeFloor)throw new System.IO.IOException("ANCHOR_CONTINUITY");}
private static bool Equal(byte[] a,byte[] b){return AuthorityProtocol.Equal(a,b);}
/// <summary>
/// Gives the chain link for the frame at offset, the digest of that whole 4096-byte frame. An empty
/// byte array gives the digest of no bytes, the same seed Load uses before frame 0.
/// </summary>
private static string Link(byte[] bytes,int offset){if(bytes.Length==0)return Selnevan.Bridge.Updates.Manifest.Digest(new byte[0]);var f=new byte[Frame];Buffer.BlockCopy(bytes,offset,f,0,Frame);return Selnevan.Bridge.Updates.Manifest.Digest(f);}
/// <summary>
/// The plaintext binds the anchor to the directory identity, the file identity and the previous
/// frame's link. A frame copied into another file or position will then fail the scope check in
/// Decode.
/// </summary>
private byte[] Encode(Selnevan.Bridge.Updates.EvidenceAnchor value,string previous){using(var m=new System.IO.MemoryStream()){using(var w=new System.IO.BinaryWriter(m,Encoding.UTF8)){w.Write("Selnevan.LocalAnchor.1");w.Write(rootId);w.Write(fileId);w.Write(previous);value.Encode(w);w.Flush();return m.ToArray();}}}
/// <summary>
/// The plaintext must be at most 2048 bytes. Its four leading strings must match this journal's
/// identities and the expected previous link before the anchor fields are read.
/// </summary>
private Selnevan.Bridge.Updates.EvidenceAnchor Decode(byte[] cipher,string previous){var p=os.Unprotect(cipher);if(p==null||p.Length>2048)throw new System.IO.IOException("ANCHOR_PLAIN");using(var m=new System.IO.MemoryStream(p,false)){using(var r=new System.IO.BinaryReader(m,Encoding.UTF8)){if(r.ReadString()!="Selnevan.LocalAnchor.1"||r.ReadString()!=rootId||r.ReadString()!=fileId||r.ReadString()!=previous)throw new System.IO.IOException("ANCHOR_SCOPE");
// The fields are read in the order EvidenceAnchor.Encode is expected to write them. Any trailing
// byte, or an anchor that fails Valid, rejects the frame.
var a=new Selnevan.Bridge.Updates.EvidenceAnchor();a.Owner=r.ReadString();a.Binding=r.ReadString();a.Config=r.ReadString();a.Nonce=r.ReadString();a.Policy=r.ReadString();a.Revision=r.ReadInt64();a.Epoch=r.ReadInt64();a.Consent=r.ReadInt64();a.Floor=r.ReadInt64();a.Sequence=r.ReadInt64();a.TimeFloor=r.ReadInt64();if(m.Position!=m.Length||!a.Valid())throw new System.IO.IOException("ANCHOR_ENCODING");return a;}}}
/// <summary>
/// Reads the whole file in chunks of at most 64 KiB, running Check before each chunk. A 12288-byte
/// file (three frames) takes one full read if the file returns everything. The length must be a
/// non-zero multiple of Frame within the cap, and must be the same after reading.
/// </summary>
private byte[] Bytes(){long n=file.Length;if(n<Frame||n>Frame*MaxFrames||n%Frame!=0)throw new System.IO.IOException("ANCHOR_LENGTH");var b=new byte[(int)n];int o=0;while(o<b.Length){Check();int c=Math.Min(65536,b.Length-o);int r=file.Read(o,b,o,c);if(r<1||r>c)throw new System.IO.IOException("ANCHOR_SHORT");o+=r;}if(file.Length!=n)throw new System.IO.IOException("ANCHOR_CHANGED");return b;}
/// <summary>
/// Returns null when the file exposes no content version. In that case Read always does a full
/// Load.
/// </summary>
private string Version(){var v=file as Selnevan.Bridge.Updates.IStorageContentVersion;return v==null?null:v.ContentVersion;}
/// <summary>
/// Recording the content version before reading lets a change during the load be detected at the
/// end.
/// </summary>
private void Load(){Check();var before=Version();var bytes=Bytes();Selnevan.Bridge.Updates.EvidenceAnchor last=null;string previous=Selnevan.Bridge.Updates.Manifest.Digest(new byte[0]);
// Each frame starts with a 4-byte payload length, from 1 to 4092.
for(int offset=0;offset<bytes.Length;offset+=Frame){int length=BitConverter.ToInt32(bytes,offset);if(length<1||length>Frame-4)throw new System.IO.IOException("ANCHOR_FRAME");
// Bytes after the payload must be zero. Each decoded anchor must be a legal Transition from the
// one before, and the link to the next frame is the digest of this frame.
for(int i=offset+4+length;i<offset+Frame;i++)if(bytes[i]!=0)throw new System.IO.IOException("ANCHOR_PADDING");var payload=new byte[length];Buffer.BlockCopy(bytes,offset+4,payload,0,length);var value=Decode(payload,previous);Transition(last,value);last=value;previous=Link(bytes,offset);}
// A second full read must match the first. When a verified prefix already exists, the file must
// match it exactly. This also rejects growth, so callers that expect new frames set prefix to null
// first.
if(prefix!=null&&!Equal(prefix,bytes))throw new System.IO.IOException("ANCHOR_PREFIX_CHANGED");if(!Equal(bytes,Bytes()))throw new System.IO.IOException("ANCHOR_READBACK_CHANGED");prefix=bytes;head=last;Check();if(before!=Version())throw new System.IO.IOException("ANCHOR_CONTENT_VERSION_CHANGED");verifiedVersion=before;}
/// <summary>
/// Append writes only at the end of the verified prefix. It requires room for another frame, a file
/// no longer than the prefix, and enough free space on the OS.
/// </summary>
private void Append(Selnevan.Bridge.Updates.EvidenceAnchor next){Check();Transition(head,next);if(prefix.Length>=MaxFrames*Frame||file.Length!=prefix.Length||os.FreeBytes<1052672L)throw new System.IO.IOException("ANCHOR_QUOTA");
// The frame holds the cipher length, then the cipher, then zero padding. After the write and
// flush, both guarded by a full Check through EffectGuard, the file is read back and compared with
// prefix plus frame. A full reload must then give next as head.
var cipher=os.Protect(Encode(next,Link(prefix,Math.Max(0,prefix.Length-Frame))));if(cipher==null||cipher.Length<1||cipher.Length>Frame-4)throw new System.IO.IOException("ANCHOR_CIPHER");var frame=new byte[Frame];Buffer.BlockCopy(BitConverter.GetBytes(cipher.Length),0,frame,0,4);Buffer.BlockCopy(cipher,0,frame,4,cipher.Length);Check();if(file.Length!=prefix.Length)throw new System.IO.IOException("ANCHOR_PREWRITE_CHANGED");if(file.Write(prefix.Length,frame,0,Frame,new EffectGuard(this))!=Frame)throw new System.IO.IOException("ANCHOR_WRITE");Check();file.Flush(new EffectGuard(this));Check();var expected=new byte[prefix.Length+Frame];Buffer.BlockCopy(prefix,0,expected,0,prefix.Length);Buffer.BlockCopy(frame,0,expected,prefix.Length,Frame);if(!Equal(Bytes(),expected))throw new System.IO.IOException("ANCHOR_APPEND_READBACK");prefix=null;Load();if(!head.Same(next)||!Equal(prefix,expected))throw new System.IO.IOException("ANCHOR_ACK");Check();}
/// <summary>
/// A reentrant call sets held and returns null, which stops the journal for good, as does any
/// failure. If the content version equals the last verified one, only Check runs and the cached
/// head is returned. Otherwise the chain is reloaded.
/// </summary>
internal Selnevan.Bridge.Updates.EvidenceAnchor Read(){lock(this){if(busy){held=true;return null;}busy=true;try{var v=Version();if(prefix!=null&&v!=null&&v==verifiedVersion){Check();if(Version()!=v)throw new System.IO.IOException("ANCHOR_CONTENT_VERSION_CHANGED");}else Load();return head.Copy();}catch{held=true;return null;}finally{busy=false;}}}
internal bool Replace(Selnevan.Bridge.Updates.EvidenceAnchor previous,Selnevan.Bridge.Updates.EvidenceAnchor next)=>Replace(previous,next,null);
/// <summary>
/// Works as a compare-and-swap: head must equal previous and next must be a legal transition. With
/// a publication, Begin is called and publishing is set before the append, then Complete runs and
/// publishing is cleared after it. A failure sets held and returns false; operation and busy are
/// reset in every case.
/// </summary>
internal bool Replace(Selnevan.Bridge.Updates.EvidenceAnchor previous,Selnevan.Bridge.Updates.EvidenceAnchor next,Selnevan.Bridge.Updates.IOperationGuard cancellation){lock(this){if(busy){held=true;return false;}busy=true;operation=cancellation;try{if(previous==null||next==null)throw new System.IO.IOException("ANCHOR_CAS_INPUT");previous=previous.Copy();next=next.Copy();Load();if(!head.Same(previous))throw new System.IO.IOException("ANCHOR_CAS");Transition(head,next);if(publication!=null){publication.Begin(previous,next,new PublicationGuard(this));publishing=next.Copy();}Append(next);if(publication!=null){publication.Complete(next,new PublicationGuard(this));publishing=null;Check();}return true;}catch{held=true;return false;}finally{operation=null;busy=false;}}}
/// <summary>
/// The file is closed before the OS handle. CloseFailed is true if either close fails, and no
/// exception is thrown.
/// </summary>
public void Dispose(){lock(this){if(closed)return;closed=held=true;var f=file;file=null;var first=Selnevan.Bridge.Updates.CloseOnly.Try(f);var second=Selnevan.Bridge.Updates.CloseOnly.Try(os);CloseFailed=!first||!second;}}
/// <summary>
/// Checks only the hold flags and the two guards, without validating the file or OS handle. Any
/// exception counts as a failed check.
/// </summary>
private sealed class PublicationGuard:Selnevan.Bridge.Updates.IOperationGuard{private readonly LocalAnchorJournal owner;internal PublicationGuard(LocalAnchorJournal value){owner=value;}public bool Check(){try{return !owner.closed&&!owner.held&&owner.live.Check()&&(owner.operation==null||owner.operation.Check())&&!owner.closed&&!owner.held;}catch{return false;}}}
/// <summary>
/// Runs the journal's full Check, including custody, and turns an exception into false.
/// </summary>
private sealed class EffectGuard:Selnevan.Bridge.Updates.IOperationGuard{private readonly LocalAnchorJournal owner;internal EffectGuard(LocalAnchorJournal value){owner=value;}public bool Check(){try{owner.Check();return true;}catch{return false;}}}
}
/// <summary>
/// `watermark` is the last accepted time, so time reported through Now never goes backwards.
/// `poison` is set by any failed Check and stops the lease for good.
/// </summary>
internal sealed class LocalEvidenceLease:Selnevan.Bridge.Updates.EvidenceLease{private readonly LocalAnchorJournal journal;private readonly Selnevan.Bridge.Updates.LocalReceipt receipt;private readonly Func<long> time;private readonly Selnevan.Bridge.Updates.IOperationGuard live;private Selnevan.Bridge.Updates.IReadOnlyAppEvidence current,good;private bool closed,poison;private long watermark;
/// <summary>
/// current and good must be different objects. The receipt is decoded against the issuer and
/// release authority, then checked once before the lease is returned.
/// </summary>
internal LocalEvidenceLease(LocalAnchorJournal journal,byte[] wire,Selnevan.Bridge.Updates.ProvisioningTrust issuer,Selnevan.Bridge.Updates.ReleaseAuthority release,Selnevan.Bridge.Updates.IReadOnlyAppEvidence current,Selnevan.Bridge.Updates.IReadOnlyAppEvidence good,Func<long> time,Selnevan.Bridge.Updates.IOperationGuard live){this.journal=journal;this.current=current;this.good=good;this.time=time;this.live=live;try{if(journal==null||current==null||good==null||ReferenceEquals(current,good)||time==null||live==null)throw new System.IO.IOException("LOCAL_LEASE_INPUT");receipt=Selnevan.Bridge.Updates.LocalReceiptWire.Decode(wire,issuer,release);Check();}catch{Dispose();throw;}}
/// <summary>
/// The journal head must equal the receipt anchor both before and after the custody and time
/// checks. The app files must still match the receipt's identity and size. Time must be at least
/// watermark, Issued and the anchor's TimeFloor, and below Expires.
/// </summary>
private void Check(){try{if(closed||poison)throw new System.IO.IOException("LOCAL_LEASE_CLOSED");Selnevan.Bridge.Updates.UpdateStorage.Admit(live);var a=journal.Read();if(a==null||!a.Same(receipt.Anchor))throw new System.IO.IOException("LOCAL_HEAD_CHANGED");current.Validate();good.Validate();if(current.Identity!=receipt.Current.Identity||good.Identity!=receipt.Good.Identity||current.Length!=receipt.Current.Size||good.Length!=receipt.Good.Size)throw new System.IO.IOException("LOCAL_APP_CUSTODY");var t=time();if(t<watermark||t<receipt.Issued||t<a.TimeFloor||t>=receipt.Expires)throw new System.IO.IOException("LOCAL_TIME");watermark=t;a=journal.Read();if(a==null||!a.Same(receipt.Anchor))throw new System.IO.IOException("LOCAL_HEAD_CHANGED");Selnevan.Bridge.Updates.UpdateStorage.Admit(live);if(closed||poison)throw new System.IO.IOException("LOCAL_LEASE_CLOSED");}catch{poison=true;throw;}}
/// <summary>
/// Each accessor runs the full Check first and returns copies of the anchor and receipt.
/// </summary>
internal override Selnevan.Bridge.Updates.EvidenceAnchor ReadAnchor(){Check();return receipt.Anchor.Copy();}internal override Selnevan.Bridge.Updates.LocalReceipt ReadReceipt(){Check();return receipt.Copy();}internal override long Now{get{Check();return watermark;}}internal override Selnevan.Bridge.Updates.IReadOnlyAppEvidence Current{get{Check();return current;}}internal override Selnevan.Bridge.Updates.IReadOnlyAppEvidence Good{get{Check();return good;}}
/// <summary>
/// The lease owns both app evidence objects and closes them. It throws only after trying both.
/// </summary>
public override void Dispose(){if(closed)return;closed=true;var c=current;var g=good;current=null;good=null;var first=Selnevan.Bridge.Updates.CloseOnly.Try(c);var second=ReferenceEquals(c,g)||Selnevan.Bridge.Updates.CloseOnly.Try(g);if(!first||!second)throw new System.IO.IOException("LOCAL_LEASE_CLOSE_HOLD");}}
/// <summary>
/// Ties app evidence to BridgeService.exe in the directory of the image's slot, while the image
/// stays pinned.
/// </summary>
internal sealed class WindowsAppEvidence:Selnevan.Bridge.Updates.IReadOnlyAppEvidence,IDisposable{private readonly Image image;private readonly string id,identity;private readonly long length;private IImagePin pin;private WindowsRootAccess root;private bool closed;
/// <summary>
/// identity is a digest over the directory identity and the file identity of BridgeService.exe.
/// length is taken from one full read.
/// </summary>
internal WindowsAppEvidence(Image expected){image=expected;try{if(expected==null)throw new System.IO.IOException("APP_IMAGE_REQUIRED");pin=new WindowsImages().Open(expected);var live=FixedImages.PathFor(PermanentRoot.Resolve(),expected.Slot);root=new WindowsRootAccess(System.IO.Path.GetDirectoryName(live),false);id=root.FileIdentity("BridgeService.exe");identity=Selnevan.Bridge.Updates.Manifest.Digest(Encoding.UTF8.GetBytes("Selnevan.AppEvidence.1\n"+root.Identity+"\n"+id));length=root.Read("BridgeService.exe").Length;Validate();}catch{Dispose();throw;}}
public string Identity{get{Validate();return identity;}}public long Length{get{Validate();return length;}}
/// <summary>
/// Fails if the pin or directory no longer validates, or if BridgeService.exe now has a different
/// file identity.
/// </summary>
public void Validate(){if(closed||pin==null||root==null)throw new System.IO.IOException("APP_EVIDENCE_CLOSED");pin.Validate();root.Validate();if(root.FileIdentity("BridgeService.exe")!=id)throw new System.IO.IOException("APP_REPLACED");}
/// <summary>
/// Each call reads the whole file again and requires its digest to equal image.Hash before copying
/// up to count bytes from at. Reading at the end returns 0.
/// </summary>
public int Read(long at,byte[] buffer,int count){if(buffer==null||at<0||count<0||count>buffer.Length||count>65536)throw new System.IO.IOException("APP_READ_BOUNDS");Validate();var bytes=root.Read("BridgeService.exe");if(Selnevan.Bridge.Updates.Manifest.Digest(bytes)!=image.Hash||at>bytes.Length)throw new System.IO.IOException("APP_BYTES");var n=(int)Math.Min(count,bytes.Length-at);Buffer.BlockCopy(bytes,(int)at,buffer,0,n);Validate();return n;}
public void Dispose(){if(closed)return;closed=true;var r=root;var p=pin;root=null;pin=null;var first=Selnevan.Bridge.Updates.CloseOnly.Try(r);var second=Selnevan.Bridge.Updates.CloseOnly.Try(p);if(!first||!second)throw new System.IO.IOException("APP_EVIDENCE_CLOSE_HOLD");}}
/// <summary>
/// Holds the receipt transcript taken when it is built. The getter returns a clone, so the signer
/// cannot change the stored bytes.
/// </summary>
internal sealed class LocalReceiptPurpose { internal readonly string IssuerId; private readonly byte[] transcript;
internal LocalReceiptPurpose(Selnevan.Bridge.Updates.LocalReceipt receipt) { transcript = receipt.Transcript(); IssuerId = receipt.Origin; }
internal byte[] Transcript => (byte[])transcript.Clone(); }
/// <summary>
/// Fails unless the journal head still equals the admitted anchor. Checking the guard before and
/// after brackets the read.
/// </summary>
internal static class LocalReceiptPublisher { static void Current(LocalAnchorJournal journal, Selnevan.Bridge.Updates.EvidenceAnchor admitted, Selnevan.Bridge.Updates.IOperationGuard guard) {
Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); var head = journal.Read(); if (head == null || !head.Same(admitted)) throw new System.IO.IOException("ISSUER_HEAD_CHANGED"); Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); }
static Selnevan.Bridge.Updates.AppEvidence App(Selnevan.Bridge.Updates.IReadOnlyAppEvidence file, Image image, Selnevan.Bridge.Updates.IOperationGuard guard) {
if (file == null || image == null) throw new System.IO.IOException("ISSUER_APP_REQUIRED"); Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); file.Validate(); var identity = file.Identity; var size = file.Length;
// The file size must be from 1 to 8,388,608 bytes.
if (!Selnevan.Bridge.Updates.EvidenceAnchor.Token(identity) || size < 1 || size > 8388608L) throw new System.IO.IOException("ISSUER_APP_BOUNDS"); var buffer = new byte[65536]; long at = 0; string digest;
// Hashes with SHA-256 in 64 KiB reads, checking custody before each read. A 100,000-byte file
// takes reads of 65,536 and 34,464 bytes.
using (var hash = SHA256.Create()) { while (at < size) { Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); file.Validate(); if (file.Identity != identity || file.Length != size) throw new System.IO.IOException("ISSUER_APP_CHANGED"); var wanted = (int)Math.Min(buffer.Length, size - at); var read = file.Read(at, buffer, wanted); if (read < 1 || read > wanted) throw new System.IO.IOException("ISSUER_APP_SHORT"); hash.TransformBlock(buffer, 0, read, buffer, 0); at += read; }
// The digest is lowercase hex with no separators, the form compared with image.Hash.
hash.TransformFinalBlock(new byte[0], 0, 0); digest = BitConverter.ToString(hash.Hash).Replace("-", string.Empty).ToLowerInvariant(); }
Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); file.Validate(); if (file.Identity != identity || file.Length != size || digest != image.Hash) throw new System.IO.IOException("ISSUER_IMAGE_MISMATCH");
return new Selnevan.Bridge.Updates.AppEvidence { Identity = identity, Hash = digest, Size = size, Version = image.Version, Security = image.Security }; }
internal static byte[] Issue(LocalAnchorJournal journal, Selnevan.Bridge.Updates.IReadOnlyAppEvidence current, Selnevan.Bridge.Updates.IReadOnlyAppEvidence good, Image currentImage, Image goodImage, string os, string arch, string channel, Func<long> clock, ILocalReceiptSigner signer, Selnevan.Bridge.Updates.ProvisioningTrust issuer, Selnevan.Bridge.Updates.ReleaseAuthority release, Selnevan.Bridge.Updates.IOperationGuard guard) {
// The signer's key id must equal the issuer id, and the journal anchor's Policy must equal the
// release id.
if (journal == null || clock == null || signer == null || issuer == null || issuer.Id == string.Empty || release == null || signer.KeyId != issuer.Id) throw new System.IO.IOException("ISSUER_CONFIG_REQUIRED"); Selnevan.Bridge.Updates.UpdateStorage.Admit(guard); var anchor = journal.Read(); if (anchor == null || anchor.Policy != release.Id) throw new System.IO.IOException("ISSUER_POLICY"); anchor = anchor.Copy(); Current(journal, anchor, guard);
// The upper bound on now keeps now + 300 within long range. Expires is Issued plus 300 clock
// units.
var receipt = new Selnevan.Bridge.Updates.LocalReceipt { Anchor = anchor, Origin = issuer.Id, Release = release, OS = os, Arch = arch, Channel = channel, Current = App(current, currentImage, guard), Good = App(good, goodImage, guard) }; var now = clock(); if (now < anchor.TimeFloor || now > 9223372036854775507L) throw new System.IO.IOException("ISSUER_TIME"); receipt.Issued = now; receipt.Expires = now + 300; Current(journal, anchor, guard);
// After signing, the clock must still fall inside the receipt window and the issuer must verify
// the signature.
receipt.Signature = signer.Sign(new LocalReceiptPurpose(receipt), guard); Current(journal, anchor, guard); current.Validate(); good.Validate(); now = clock(); if (now < receipt.Issued || now >= receipt.Expires || signer.KeyId != issuer.Id || !issuer.Verify(receipt)) throw new System.IO.IOException("ISSUER_RESULT");
// The wire bytes are returned only after a final head check confirms the anchor did not change
// during encoding.
if (current.Identity != receipt.Current.Identity || good.Identity != receipt.Good.Identity || current.Length != receipt.Current.Size || good.Length != receipt.Good.Size) throw new System.IO.IOException("ISSUER_CUSTODY_CHANGED"); var wire = Selnevan.Bridge.Updates.LocalReceiptWire.Encode(receipt); Current(journal, anchor, guard); return wire; } }
internal sealed class ServiceFacts{internal Slot Slot;internal uint Type,State;internal string Account,Ownership,Sid;internal bool Policy;}
/// <summary>
/// Any failure in Pointer, Stop, Switch or Start sets poison, and then every later Inspect throws.
/// </summary>
internal sealed class RestrictedWorker:IWorker,IDisposable{private readonly IScm scm;private readonly string ownership;private bool closed,poison;
/// <summary>
/// The ownership token must be exactly 32 hex characters.
/// </summary>
internal RestrictedWorker(IScm s,string token){if(s==null||token==null||token.Length!=32)throw new System.IO.IOException("OWNERSHIP_REQUIRED");foreach(char c in token)if(!System.Uri.IsHexDigit(c))throw new System.IO.IOException("OWNERSHIP_FORMAT");scm=s;ownership=token;}
/// <summary>
/// Accepts the service only if it is own-process, runs as LocalService, and carries this ownership
/// token, the worker SID and the policy flag. Its state must be from 1 to 7.
/// </summary>
private ServiceFacts Inspect(){if(closed||poison)throw new System.IO.IOException("SCM_HOLD");var f=scm.Inspect();if(f==null||!Enum.IsDefined(typeof(Slot),f.Slot)||f.Type!=ServiceRoleProof.OwnProcess||f.Account!="NT AUTHORITY\\LocalService"||f.Ownership!=ownership||f.Sid!=Selnevan.Bridge.Updates.StageIdentity.WorkerSid||!f.Policy||f.State<1||f.State>7)throw new System.IO.IOException("FOREIGN_SERVICE");return f;}
private static void Admit(Selnevan.Bridge.Updates.IOperationGuard g){Selnevan.Bridge.Updates.UpdateStorage.Admit(g);}
private ServiceFacts Expected(Slot slot,Selnevan.Bridge.Updates.IOperationGuard g){var f=Inspect();if(f.Slot!=slot)throw new System.IO.IOException("POINTER_MISMATCH");Admit(g);return f;}
public Slot Pointer(){try{return Inspect().Slot;}catch{poison=true;throw;}}
/// <summary>
/// Returns at once in state 1 and only issues a stop from state 4. It then polls at most 100 times
/// within about 10 seconds, allowing states 3 and 4 until state 1 is seen.
/// </summary>
public void Stop(Slot expected,Selnevan.Bridge.Updates.IOperationGuard g){try{var f=Expected(expected,g);if(f.State==1)return;if(f.State!=4)throw new System.IO.IOException("WORKER_STATE_UNCERTAIN");Admit(g);scm.Stop(expected,g);var timer=System.Diagnostics.Stopwatch.StartNew();for(int i=0;i<100&&timer.ElapsedMilliseconds<10000;i++){f=Expected(expected,g);if(f.State==1)return;if(f.State!=3&&f.State!=4)throw new System.IO.IOException("STOP_STATE_UNKNOWN");scm.Pause();}throw new System.IO.IOException("STOP_TIMEOUT");}catch{poison=true;throw;}}
/// <summary>
/// The service must be in state 1 on the from slot before switching. It must read back as the to
/// slot, still in state 1, afterwards.
/// </summary>
public void Switch(Slot from,Slot to,Selnevan.Bridge.Updates.IOperationGuard g){try{if(from==to||!Enum.IsDefined(typeof(Slot),to))throw new System.IO.IOException("SWITCH_SLOT");if(Expected(from,g).State!=1)throw new System.IO.IOException("NOT_QUIESCENT");Admit(g);scm.Switch(from,to,g);if(Expected(to,g).State!=1)throw new System.IO.IOException("SWITCH_READBACK");}catch{poison=true;throw;}}
/// <summary>
/// Starts only from state 1. Afterwards it checks that the pointer still names the expected slot,
/// but not the new state.
/// </summary>
public void Start(Slot expected,Selnevan.Bridge.Updates.IOperationGuard g){try{if(Expected(expected,g).State!=1)throw new System.IO.IOException("START_STATE");Admit(g);scm.Start(expected,g);Expected(expected,g);}catch{poison=true;throw;}}
public void Dispose(){if(closed)return;closed=true;scm.Dispose();}
}
}
